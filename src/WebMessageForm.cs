/*
 * Loads a web message chosen by the server, waits for its scheduled time of day, then shows it in
 * a topmost tool window at the bottom right of the primary screen. ShowMessage stores the result
 * and starts navigation. The DocumentCompleted handler checks the page, sets the shown flag,
 * waits, sizes, places and shows the form, then reports the message as shown. While the flag is
 * false, the Shown and VisibleChanged handlers hide the window whenever it appears. A user close,
 * a clicked link or an error clears the flag, which hides the window without disposing it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VALSAFEN.Contracts.Infiniscale.ClientMessaging;
using VALSAFEN.Messaging;
using DorbeVex.Client.Library.UI.Tools;
using DorbeVex.Client.Library.UI;
using DorbeVex.Common;

public sealed class WebMessageForm : VALSAFENForm
{
	/// <summary>
	/// True from a checked page load until a close, a clicked link or an error.
	/// </summary>
	bool m_shown;
	
	/// <summary>
	/// DocumentCompleted reads the show time, size and report target from here. A later ShowMessage
	/// replaces it.
	/// </summary>
	GetMessageResult m_getmessageresult;

	IContainer components;

	WebBrowser webbrowser;

	public WebMessageForm()
	{
		InitializeComponent();

		// Set Header
		Text = ApplicationSettings.ApplicationCaptionBranded;

		// Set icon
		Icon = ImageResource.ApplicationIcon;

		webbrowser.ScrollBarsEnabled = false;

		// Disable Maximize Control
		MinimizeBox = false;
		MaximizeBox = false;

		// Display the message once the document has loaded
		webbrowser.DocumentCompleted += async (s, e) =>
		{
			// Any exception, including one after the await, clears the flag and hides the window.
			try
			{
                Program.GetLog().Debug(string.Format(@"WebBrowser.DocumentCompleted {0}", e.Url));
				
				var browser = s as WebBrowser;
				if (browser == null)
				{
                    Program.GetLog().Error(@"WebBrowser.DocumentCompleted s is not WebBrowser");
					return;
				}
				// DocumentCompleted also fires for frames, whose e.Url differs from the top-level
				// Url. Those events are ignored.
				if (browser.Url != e.Url)
				{
                    Program.GetLog().Error(string.Format(@"WebBrowser.DocumentCompleted url mismatch {0} and {1}", browser.Url, e.Url));
					return;
				}
				if (browser.Url.AbsoluteUri == "about:blank")
				{
					Program.GetLog().Error(string.Format(@"WebBrowser.DocumentCompleted url mismatch {0} and {1}", browser.Url, e.Url));
					return;
				}
				if (browser.Document == null)
				{
                    Program.GetLog().Error(@"WebBrowser.DocumentCompleted browser.Document is null");
					return;
				}
				if (browser.Document.Body == null)
				{
                    Program.GetLog().Error(@"WebBrowser.DocumentCompleted browser.Document.Body is null");
					return;
				}
				if (String.IsNullOrEmpty(browser.Document.Body.InnerHtml))
				{
                    Program.GetLog().Error(@"WebBrowser.DocumentCompleted browser.Document.Body.InnerHtml is null or empty");
					return;
				}

                // Mark the message window as shown
                SetShown(true);

                // Sleep wait until ShowTime or shutdown event exit
                if (m_getmessageresult.ShowTime.HasValue)
                {
                    // Only the time of day counts. With a show time of 09:00 and now 10:30, the
                    // difference is -1h30m, plus 24h gives 22h30m, so the window waits until 09:00
                    // the next day.
                    var sleep = m_getmessageresult.ShowTime.Value.TimeOfDay - DateTime.Now.TimeOfDay;
                    if (DateTime.Now.TimeOfDay > m_getmessageresult.ShowTime.Value.TimeOfDay)
                        sleep = sleep.Add(new TimeSpan(24, 0, 0));
                    Program.GetLog().Info(@"WebBrowser.Sleep {0}", sleep.ToReadableString());
                    // The wait runs off the UI thread, which goes on to handle its messages until the
                    // show time or exit. Index 0 means the exit event fired, so the window is never shown.
                    int sleepResult = await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { Program.exitEvent }, sleep));
                    if (sleepResult == 0) return;
                }

                Program.GetLog().Debug(@"WebBrowser.DocumentCompleted SUCCESS - DISPLAY MESSAGE WINDOW");

                // Set webbrowser window size from settings
                if (m_getmessageresult.WindowWidth > 0 && m_getmessageresult.WindowHeight > 0)
                    SetClientSizeCore(m_getmessageresult.WindowWidth, m_getmessageresult.WindowHeight);

                // Dock window to primary screen
                Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - Width, Screen.PrimaryScreen.WorkingArea.Height - Height);

                // Redirect web navigation to external browser
                webbrowser.Navigating += webbrowser_Navigating;

                // Display message window to user if not previously closed
                Show();

                // Mark the message as shown
                try
                {
                    // A failure here is only logged, and the window stays shown.
                    Program.MarkMessageShown(m_getmessageresult);
                }
                catch (Exception error)
                {
                    Program.GetLog().Error(error);
                }
			}
			catch (Exception ex)
			{
				SetShown(false);
				Program.GetLog().Error(ex);
			}
		};
	}

	/// <summary>
	/// Navigate to web message from server getmessage response
	/// </summary>
	public void ShowMessage(GetMessageResult getmessageresult)
	{
		try
		{
			// Null or empty URLs leave the flag and stored result unchanged. A null argument
			// throws, is logged and clears the flag.
			if (String.IsNullOrEmpty(getmessageresult.MessageUrl))
			{
				return;
			}
			
			m_getmessageresult = getmessageresult;

			// RequestParameters goes as form-encoded post data.
			webbrowser.Navigate(getmessageresult.MessageUrl, null, getmessageresult.RequestParameters,
				"Content-Type: application/x-www-form-urlencoded");

			Program.GetLog().Debug(string.Format(@"WebBrowser.DocumentCompleted.Navigate {0}", getmessageresult.MessageUrl));
		}
		catch (Exception ex)
		{
			SetShown(false);
			Program.GetLog().Error(ex);
		}
	}
	
	void webbrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
	{
		try
		{
            Program.GetLog().Debug(string.Format(@"WebBrowser.Navigating {0}", e.Url));

			// Every navigation after display is cancelled, so the message stays in place. http,
			// https and mailto targets open in the system's default handler, others are dropped,
			// and either way the window hides.
			e.Cancel = true;

			if (e.Url.Scheme == Uri.UriSchemeHttp || e.Url.Scheme == Uri.UriSchemeHttps || e.Url.Scheme == Uri.UriSchemeMailto)
				Process.Start(e.Url.ToString());

			SetShown(false);
		}
		catch (Exception ex)
		{
			Program.GetLog().Error(ex);
		}
	}

	void HideWindow()
	{
		// Unhooking here lets the next ShowMessage navigation proceed. DocumentCompleted hooks the
		// handler again just before Show.
		webbrowser.Navigating -= webbrowser_Navigating;
		Hide();
	}

	void ControlBox_FormClosing(object sender, FormClosingEventArgs e)
	{
		if (e.CloseReason == CloseReason.UserClosing)
		{
			// Cancel, just hide it, else you will dispose of it
			e.Cancel = true;

			// Mark the message window as no longer shown
			SetShown(false);
		}
	}

	public bool IsShown()
	{
		return m_shown;
	}

	/// <summary>
	/// Sets the shown flag and hides the window when it is cleared
	/// </summary>
	public void SetShown(bool shown)
	{
		m_shown = shown;
		
		// Only clearing the flag hides the window; showing is left to DocumentCompleted.
		if (!m_shown)
			this.SafeInvoke(new Action(HideWindow));

		Program.GetLog().Debug(string.Format(@"MessagingForm.Enable {0}", shown));
	}

	#region UI Properties

	public override sealed string Text
	{
		get { return base.Text; }
		set { base.Text = value; }
	}
	
	#endregion
	
	#region UI Generated Code

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The manual start position at (-500, -500) keeps any early appearance off screen until
	/// DocumentCompleted sets the real location.
	/// </summary>
	private void InitializeComponent()
	{
		webbrowser = new WebBrowser();
		SuspendLayout();

		// webbrowser
		webbrowser.Dock = DockStyle.Fill;
		webbrowser.IsWebBrowserContextMenuEnabled = false;
		webbrowser.Location = new Point(0, 0);
		webbrowser.Margin = new Padding(0);
		webbrowser.MinimumSize = new Size(20, 20);
		webbrowser.Name = "webbrowser";
		webbrowser.ScriptErrorsSuppressed = true;
		webbrowser.ScrollBarsEnabled = false;
		webbrowser.Size = new Size(500, 350);
		webbrowser.TabIndex = 0;
		
		// form
		AutoScaleDimensions = new SizeF(6F, 13F);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(500, 350);
		Controls.Add(webbrowser);
		FormBorderStyle = FormBorderStyle.FixedToolWindow;
		Location = new Point(-500, -500);
		Name = "FormBackupMessage";
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		Text = "Backup Message";
		TopMost = true;
		FormClosing += ControlBox_FormClosing;
		FormClosed += (s, e) => { SetShown(false); Program.GetLog().Debug("MessagingForm.FormClosed.Invoke"); };
		Shown += (s, e) =>
		{
			if (!IsShown())
			{
				this.SafeInvoke(new Action(HideWindow));
				Program.GetLog().Debug(string.Format(@"MessagingForm.Shown.Invoke IsEnabled={0} {1}", IsShown(), Environment.NewLine + new StackTrace()));
			}
		};
		VisibleChanged += (s, e) =>
		{
			if (Visible && !IsShown())
			{
				this.SafeInvoke(new Action(HideWindow));
				Program.GetLog().Debug(string.Format(@"MessagingForm.Shown.Invoke IsEnabled={0} {1}", IsShown(), Environment.NewLine + new StackTrace()));
			}
        };
        ResumeLayout(false);
	}

	#endregion
}
