/*
 * Tests for the program's WebMessageForm, using pages 11, 12 and 13 from the fixture's messages.
 * They check that an empty address or an empty page leaves the form hidden and unmarked, and that
 * a show time is waited for. They also check the window's size and bottom-right placement, how
 * link clicks are handled, and that the close box hides the form for reuse.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VALSAFEN.Contracts.Infiniscale.ClientMessaging;
using VALSAFEN.Messaging;
using Xunit;
using static TestSupport;

/// <summary>
/// The program's message window, with pages from the stand-in server shown by the stand-in engine
/// </summary>
public partial class ProgramTests
{
	WebMessageForm Form => _program.Form;

	WebBrowser Browser => (WebBrowser)Form.Controls[0];

	bool Visible => On(Form, () => Form.Visible);

	void Show(int id, DateTime? showTime = null, Action whileWaiting = null)
	{
		// Without this removal, a mark from an earlier showing would end the wait at once.
		Program.receivedMessages.Remove(id);
		Form.ShowMessage(new GetMessageResult { MessageId = id, MessageUrl = "http://127.0.0.1:8734/message/" + id, ShowTime = showTime, WindowWidth = 320, WindowHeight = 160 });
		// This runs before the wait, while the showing may still be pending.
		whileWaiting?.Invoke();
		Until(() => Program.receivedMessages.ContainsKey(id) && Visible, "message " + id + " is shown");
	}

	/// <summary>
	/// OnClick is protected, so it is invoked by reflection on the form's thread.
	/// </summary>
	void Click() => On(Form, () => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Browser, new object[] { EventArgs.Empty }));

	[Fact]
	public void M_ShowMessage_NoAddressOrEmptyPage_StaysHiddenAndUnmarked()
	{
		long start = LogLength;
		// With an empty address nothing is navigated, so the log's single "Navigate http" comes
		// from the next call.
		Form.ShowMessage(new GetMessageResult { MessageId = 12, MessageUrl = "" });
		Program.receivedMessages.Remove(12);
		Form.ShowMessage(new GetMessageResult { MessageId = 12, MessageUrl = "http://127.0.0.1:8734/message/12" });
		// Message 12's body is empty.
		Until(() => LogSince(start).Contains("InnerHtml is null or empty"), "the empty page is loaded");
		Assert.Single(Regex.Matches(LogSince(start), "Navigate http"));
		Assert.False(Visible || Form.IsShown() || Program.receivedMessages.ContainsKey(12));
	}

	[Fact]
	public void M_ShowMessage_WaitsForShowTime_ShowsSizedAtBottomRight_AndMarksIt()
	{
		DateTime start = DateTime.Now;
		long log = LogLength;
		Show(11, start.AddSeconds(3), () =>
		{
			Until(() => LogSince(log).Contains("WebBrowser.Sleep"), "the show time is waited for");
			// the window's thread goes on handling its messages while it waits
			Assert.True(Form.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(1000));
		});
		// The show time is 3 s ahead, and 2.5 s leaves room for timing slack.
		Assert.True(DateTime.Now - start > TimeSpan.FromSeconds(2.5));
		Assert.True(Program.receivedMessages[11] >= start);
		Rectangle area = Screen.PrimaryScreen.WorkingArea;
		Assert.Equal(new Size(320, 160), On(Form, () => Form.ClientSize));
		// Bottom-right of the primary screen's working area.
		Assert.Equal(new Point(area.Width - Form.Width, area.Height - Form.Height), On(Form, () => Form.Location));
		Assert.Contains("Renew now", On(Form, () => Browser.Document.Body.InnerHtml));
		Form.SetShown(false);
	}

	[Fact]
	public void M_LinkClick_IsCancelled_WebAddressGoesToBrowser_OtherAddressHidesWindow()
	{
		bool cancelled = false;
		long start = LogLength;
		Show(11);
		WebBrowserNavigatingEventHandler record = (s, e) => cancelled = e.Cancel;
		Browser.Navigating += record;
		Click();
		Browser.Navigating -= record;
		Assert.True(cancelled);
		// mono 6.8 can't hand an address to the user's browser: Process.Start throws, and the program logs it
		Assert.Contains("Win32Exception", LogSince(start));

		Form.SetShown(false);
		// Message 13 links to an ftp address, which hides the window instead of opening it.
		Show(13);
		Click();
		Until(() => !Visible, "the window hides");
	}

	[Fact]
	public void M_CloseBox_HidesWindow_AndNextMessageShowsInItAgain()
	{
		Show(11);
		// Closing hides the form without disposing it, so the next message shows in the same form.
		On(Form, () => { Form.Close(); return 0; });
		Assert.False(Visible || Form.IsShown() || Form.IsDisposed);
		Show(11);
		Form.SetShown(false);
	}
}
