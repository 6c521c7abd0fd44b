/*
 * A class fixture writes alice's config and account row, clears message 1 from
 * Program.receivedMessages, starts a local messaging server, and runs the program's Main with
 * "backup" on its own thread. The tests then drive the backup log window and the message form
 * through Invoke, and read the server's last request and the log file. ByName orders the tests by
 * name: A to E, then the M_ message window tests, then Z. State carries from one test to the next,
 * so tests that change the config, server or checkbox put it back, and Z, which ends the program,
 * must run last.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VALSAFEN.Contracts.Infiniscale.ClientMessaging;
using VALSAFEN.Messaging;
using Xunit;
using static TestSupport;

/// <summary>
/// Program.Main started with "backup", as the scheduled backup starts it, for alice, whose message waits
/// </summary>
public sealed class ProgramFixture : IDisposable
{
	/// <summary>
	/// alice's message, and dave's pages for the message window's tests
	/// </summary>
	public static readonly string Messages = Message(1, "alice", "<p>Back up now</p>", "width='300' height='150' checkFrequencyInHours='3'")
		+ Message(11, "dave", "<p>Renew</p><a href='http://127.0.0.1:8734/renew'>Renew now</a>")
		+ Message(12, "dave", "") + Message(13, "dave", "<a href='ftp://127.0.0.1/file'>File</a>");

	/// <summary>
	/// Not readonly because test C disposes the server and puts a new one in its place.
	/// </summary>
	public MessagingServer Server;
	public readonly Thread Main;

	public ProgramFixture()
	{
		WriteConfig("alice");
		StoreAccounts("('alice', '2026-12-01 22:00:00')");
		// Message 1 must count as not yet shown, so that test B can see it arrive and be marked.
		Program.receivedMessages.Remove(1);
		Server = StartServer(Messages);
		// Main is non-public and static, so it is reached by reflection, and it runs on its own
		// thread because it keeps running the program's windows until exit.
		Main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "backup" } }));
		// Windows Forms windows and the WebBrowser control need a single-threaded apartment.
		Main.SetApartmentState(ApartmentState.STA);
		Main.Start();
		// The constructor returns only once the log window has a handle, so the tests can Invoke
		// onto it.
		Until(() => LogWindow.GetInstance()?.IsHandleCreated == true, "the backup window opens");
	}

	/// <summary>
	/// Read anew on each use, so it always gives the form the program currently holds.
	/// </summary>
	public WebMessageForm Form => (WebMessageForm)typeof(Program).GetField("_form", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

	/// <summary>
	/// Only the server is stopped here, because test Z ends the program.
	/// </summary>
	public void Dispose() => Server.Dispose();
}

[TestCaseOrderer("ByName", "VALSAFEN.Messaging.Tests")]
public partial class ProgramTests : IClassFixture<ProgramFixture>
{
	readonly ProgramFixture _program;
	/// <summary>
	/// xUnit builds the class fixture before this class, so the window already exists at this
	/// point.
	/// </summary>
	readonly LogWindow _window = LogWindow.GetInstance();

	public ProgramTests(ProgramFixture program)
	{
		_program = program;
	}

	T Control<T>(string name) where T : Control => Find<T>(_window, name);

	/// <summary>
	/// Returns null when the check sent no request, as when no login is configured.
	/// </summary>
	GetMessageRequest Check()
	{
		_program.Server.LastRequest = null;
		Program.CheckForMessages(null);
		return _program.Server.LastRequest as GetMessageRequest;
	}

	[Fact]
	public void A_Start_OpensBackupWindow_KeepsMessageFormHidden_StaysUpWhenEnabled()
	{
		Assert.Contains("Scheduled Backup started, next message check in 2h", On(_window, () => Control<TextBox>("textBoxBuffer").Text));
		Assert.True(On(_window, () => Control<CheckBox>("checkBoxVisible").Checked));
		Assert.True(Program.GetIgnoreLastMessages());
		Until(() => _program.Server.LastRequest?.UserName == "alice", "messaging is asked for alice");
		// The program, started for a scheduled backup, must still be running a second later.
		Thread.Sleep(1000);
		Assert.True(_program.Main.IsAlive);
		Assert.False(On(_program.Form, () => _program.Form.Visible));
	}

	[Fact]
	public void B_Check_SendsAccountState_ShowsMessage_TakesItsFrequency()
	{
		long start = LogLength;
		GetMessageRequest request = Check();
		// The date comes from the account row stored by the fixture.
		Assert.Equal(("alice", Environment.MachineName, new DateTime(2026, 12, 1, 22, 0, 0)), (request.UserName, request.SystemName, request.LastBackupDate));
		// These are the counts 1 to 6 that WriteConfig writes.
		Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, new[] { request.BackupSetFilesSize, request.BackupSetFilesCount, request.ScannedFilesSize,
			request.ScannedFilesCount, request.ProtectedFilesSize, request.ProtectedFilesCount });
		Assert.Null(request.LastMessages);
		Assert.Equal("alice", On(_window, () => Control<TextBox>("textBoxLog").Text));
		Until(() => Program.receivedMessages.ContainsKey(1) && On(_program.Form, () => _program.Form.Visible), "the message is shown");
		// checkFrequencyInHours='3' on alice's message sets the next check.
		Assert.Contains("Next check in: 3h", LogSince(start));
		// Hidden again, so that later tests start with the window hidden.
		_program.Form.SetShown(false);
	}

	[Fact]
	public void C_Check_LogsMissingLogin_NoMessage_UnreachableServer()
	{
		long start = LogLength;
		WriteConfig(null);
		Assert.Null(Check());
		Assert.Contains("MESSAGES: Login not configured", LogSince(start));

		WriteConfig("carol");
		// carol has no account row, so no last backup date is sent.
		Assert.Null(Check().LastBackupDate);
		Assert.Contains("No messages received for user carol!", LogSince(start));
		Assert.Equal("carol", On(_window, () => Control<TextBox>("textBoxLog").Text));

		// With the server gone, the check fails, but it still logs the error and schedules the
		// next check.
		_program.Server.Dispose();
		start = LogLength;
		Check();
		Assert.Contains("EndpointNotFoundException", LogSince(start));
		Assert.Contains("Next check in:", LogSince(start));
		_program.Server = StartServer(ProgramFixture.Messages);
		WriteConfig("alice");
	}

	[Fact]
	public void D_UncheckingKeepWindowVisible_SendsShownIds_SoTheMessageComesNotAgain()
	{
		// When unchecked, requests carry the ids already shown, so message 1, shown in test B, is
		// not returned again.
		On(_window, () => Control<CheckBox>("checkBoxVisible").Checked = false);
		long start = LogLength;
		Assert.Contains(1, Check().LastMessages.Keys);
		Assert.Contains("No messages received for user alice!", LogSince(start));
		On(_window, () => Control<CheckBox>("checkBoxVisible").Checked = true);
	}

	[Fact]
	public void E_ExitProgramButton_RunsMessageCheck_ThenAsksToExit()
	{
		_program.Server.LastRequest = null;
		Answer("No", Control<Button>("buttonExit").PerformClick);
		Assert.IsType<GetMessageRequest>(_program.Server.LastRequest);
		Assert.True(On(_window, () => _window.Visible) && _program.Main.IsAlive);
		Until(() => On(_program.Form, () => _program.Form.Visible), "alice's message is shown");
		_program.Form.SetShown(false);
	}

	[Fact]
	public void Z_ClosingWindow_AsksToExit_NoKeepsRunning_YesEndsProgram()
	{
		// With no action given, Answer closes the window.
		Answer("No");
		Assert.True(On(_window, () => _window.Visible) && _program.Main.IsAlive);
		Answer("Yes");
		// Application.Exit, called on the backup window's thread, closes the forms of both threads. Mono
		// does not always wake the main thread's loop after that (a race in its X11 driver), so the test
		// waits for the closed forms, and for Main's return only as long as it takes when it comes
		Until(() => Program.exitEvent.WaitOne(0) && Application.OpenForms.Count == 0 && _window.IsDisposed && _program.Form.IsDisposed, "the program ends");
		_program.Main.Join(5000);
	}

	void Answer(string button, Action ask = null)
	{
		// BeginInvoke is used because the confirmation box is modal, and an Invoke would block
		// until the box is answered.
		IAsyncResult asked = _window.BeginInvoke(ask ?? _window.Close);
		Form box = null;
		Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Confirm Exit")) != null, "the question is asked");
		// The click runs on the box's own thread.
		box.Invoke(new Action(() => box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
		// the close returns only after its closing handler, so the next close is not taken for this one
		Until(() => asked.IsCompleted, "the question is answered");
	}
}
