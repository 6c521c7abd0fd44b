/*
 * Starts a single-instance messaging client that periodically asks a web service for a message for
 * the last logged-in user and hands any result to a WebMessageForm. Main sets up proxy, logging,
 * database and web access. It returns early when messaging is turned off, the app is silent or
 * another instance already runs. Otherwise it starts a background check that may exit the app and
 * a timer that drives CheckForMessages. CheckForMessages pauses the timer, calls GetMessage with
 * the shown-message history and account statistics, and rearms the timer with a period the server
 * may change. MarkMessageShown records each shown message so later requests report it.
 */
using VALSAFENOnlineBackup.Client.Library.Repositories;
using System.Collections.Generic;
using VALSAFENOnlineBackup.Common;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Client.Core.Helpers;
using VALSAFEN.Client.Core.Web;
using ClientMessaging = VALSAFEN.Contracts.Infiniscale.ClientMessaging;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext.Logging;
using VALSAFENOnlineBackup.Client.Library;
using VALSAFENOnlineBackup.Client.Library.Core.User;
using VALSAFENOnlineBackup.Client.Library.Tools.Diagnostics;
using VALSAFENOnlineBackup.Client.Library.Windows;

namespace VALSAFEN.Messaging
{
	static class Program
	{
		/// <summary>
		/// Starts as a file log so static code has a logger before Main runs SetupLogger; Main then
		/// replaces it with the configured log.
		/// </summary>
		private static ILog _log = Context.I.LogManager.GetFileLog(typeof(Program).Name);
		private static bool _ignoreLastMessages; //if true the shown messages are not sent to the server
		/// <summary>
		/// Set from a case-insensitive "backup" command-line argument; it turns on the log window
		/// and the already-running message box.
		/// </summary>
		private static bool _isMessagesBackup;
		/// <summary>
		/// Milliseconds between checks, 7,200,000 at start; a server reply with
		/// CheckFrequencyInHours above zero replaces it, so 4 gives 14,400,000.
		/// </summary>
		private static long messageCheckFrequency = 2 * 60 * 60 * 1000L; //2 hours
		private static System.Threading.Timer checkMessageTimer;
		/// <summary>
		/// Held in a static field so the named mutex stays open for the life of the process and
		/// later starts can see it.
		/// </summary>
		private static System.Threading.Mutex runningMutex;
		/// <summary>
		/// Filled once in the static constructor; it maps message id to the time the message was
		/// shown.
		/// </summary>
		public static readonly ReceivedMessages receivedMessages;
		private static IAccountRepository accountRepository;

		static Program()
		{
			Design.Mode = false;
			receivedMessages = ReceivedMessages.Instance;
		}

		public static bool GetIgnoreLastMessages() => _ignoreLastMessages;

		public static void SetIgnoreLastMessages(bool value)
		{
			_ignoreLastMessages = value;
		}

		private static bool IsMessagesBackup() => _isMessagesBackup;

		private static void SetIsMessagesBackup(bool value)
		{
			_isMessagesBackup = value;
		}

		/// <summary>
		/// Set when the WinForms application exits, so other code can wait on it.
		/// </summary>
		public static readonly ManualResetEvent exitEvent = new ManualResetEvent(false);
		private static WebMessageForm _form;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Design.Mode = false;

			Operation.Formatter = new OperationMessageFormatter();

			// The lambda reads the static _log each time it runs, so the operation picks up the
			// logger that replaces the file log below.
			using (var operation = new AppWorkingOperation(() => _log))
			{
				Application.ThreadException += Application_ThreadException;
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				Application.ApplicationExit += Application_ApplicationExit;

				// Proxy, logging, database and web setup come before the account repository and
				// any service call, which depend on them.
				InternetSettings.Instance.ApplyProxy();
				Bootstraper.SetupLogger(null, null);
				_log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
				operation.Publish();
				Bootstraper.SetupDatabase();
				Bootstraper.SetupWeb();

				// Returns before the instance mutex is taken, so a disabled or silent run does not
				// block a later instance.
				if (!BuildSettings.UseMessaging || Global.IsSilentMode)
				{
					return;
				}
				SetIsMessagesBackup(args.Count(s => s.Equals("backup", StringComparison.InvariantCultureIgnoreCase)) > 0);
				// Only a backup-mode start tells the user; an ordinary second start just ends
				// quietly.
				if (IsAnotherInstanceRunning())
				{
					if (IsMessagesBackup())
					{
						MessageBox.Show("Application is either running or another instance is starting");
					}
					return;
				}
				accountRepository = new AccountRepository(DB.Config());
				// A successful answer ends the loop whether or not messaging is enabled, and only
				// a disabled answer exits the app; any failure waits 60,000 ms and asks again with
				// no retry limit.
				Task.Factory.StartNew(async () =>
				{
					while (true)
					{
						int retryDelay = 0;
						try
						{
							if (!IsMessagingEnabled(VALSAFENOnlineBackup.Common.Config.Instance.LastLogin))
							{
								GetLog().Warn("-----Messaging is disabled for user " + VALSAFENOnlineBackup.Common.Config.Instance.LastLogin);
								Application.Exit();
							}
							return;
						}
						catch (Exception error)
						{
							retryDelay = 60 * 1000;
							GetLog().Error(error, "-----Checking whether messaging is enabled failed, retrying in {0} ms", retryDelay);
						}
						if (retryDelay > 0)
						{
							await Task.Delay(retryDelay);
						}
					}
				});
				// The first check comes after 60,000 ms, then every messageCheckFrequency;
				// CheckForMessages resets both values itself.
				checkMessageTimer = new System.Threading.Timer(CheckForMessages, null, 1000 * 60, messageCheckFrequency);//Give some time for initialization
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				// FormLoaded is attached before Run so it fires on the first load; Run blocks
				// until the application exits.
				_form = new WebMessageForm();
				_form.Load += FormLoaded;
				Application.Run(_form);
			}
		}

		/// <summary>
		/// Starts the log window only in backup mode, and only once the main form has loaded.
		/// </summary>
		private static void FormLoaded(object sender, EventArgs e)
		{
			if (IsMessagesBackup())
			{
				var t = new Thread(RunLogWindow)
				{
					IsBackground = true
				};
				t.Start();
			}
		}

		/// <summary>
		/// Runs its own message loop on the background thread, so the window does not block the
		/// main form and does not keep the process alive after exit.
		/// </summary>
		private static void RunLogWindow()
		{
			Application.Run(new LogWindow(string.Format("Scheduled Backup started, next message check in {0}", TimeSpanExtensions.ToReadableString(TimeSpan.FromMilliseconds(messageCheckFrequency)))));
		}

		private static void Application_ApplicationExit(object sender, EventArgs e)
		{
			exitEvent.Set();
		}

		/// <summary>
		/// Method called from timer
		/// Checks for unread message
		/// If found - displays message
		/// </summary>
		/// <param name="state"></param>
		public static void CheckForMessages(Object state)
		{
			GetLog().Debug("-----Checking for messages");

			// Type.GetType returns null when not on Mono, so a non-interactive session stops the
			// check only there; this return comes before the timer is paused, so the schedule is
			// unchanged.
			if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
			{
				GetLog().Warn("-----User is not interactive");
				return;
			}

			// Paused so a slow service call cannot overlap the next tick; the finally block rearms
			// it on every path past this line.
			checkMessageTimer.Change(Timeout.Infinite, Timeout.Infinite);//Disable timer until finishing operation

			try
			{
				if (VALSAFENOnlineBackup.Common.Config.Instance.Logins.Count == 0)
				{
					GetLog().Info("MESSAGES: Login not configured");
					return;
				}
				string login = VALSAFENOnlineBackup.Common.Config.Instance.LastLogin;
				// Skips the request while the form is already showing a message or no login is
				// stored; the else branch covers both cases.
				if (!_form.IsShown() && !string.IsNullOrEmpty(login))
				{
					LogWindow.SetValue(login);
					GetLog().Debug($"-----Checking for message for user {login}");
					ClientMessaging.GetMessageResult result = GetMessage(login);

					if (result == null)
					{
						GetLog().Info("-----No messages received for user {0}!", login);
					}
					else
					{
						GetLog().Info("-----User: {0}, received message id: {1}, with URL: {2}", login, result.MessageId, result.MessageUrl);
						if (result.CheckFrequencyInHours > 0)
						{
							GetLog().Debug(string.Format("-----Changing msg check frequency to {0} hours", result.CheckFrequencyInHours));
							// The new period takes effect when the finally block rearms the timer.
							messageCheckFrequency = result.CheckFrequencyInHours * 60 * 60 * 1000;
						}
						GetLog().Debug("-----Passing to bubble");
						_form.ShowMessage(result);
					}
				}
				else
				{
					GetLog().Debug("-----Messaging server is running");
				}
			}
			catch (Exception error)
			{
				GetLog().Error(error);
			}
			finally
			{
				// Uses the current frequency, so a change made above applies from this tick on,
				// and errors or early returns still rearm.
				checkMessageTimer.Change(messageCheckFrequency, messageCheckFrequency);//Return back frequency
				GetLog().Debug("-----Done. Next check in: {0}", TimeSpanExtensions.ToReadableString(TimeSpan.FromMilliseconds(messageCheckFrequency)));
			}
		}

		/// <summary>
		/// Any failure of the service call propagates to the retry loop in Main; the channel is
		/// disposed on return either way.
		/// </summary>
		private static bool IsMessagingEnabled(string login)
		{
			using (var channel = WS.Init<ClientMessaging.IClientMessagingService>())
			{
				ClientMessaging.IsMessagingEnabledResult response = channel.Channel.IsMessagingEnabled(new ClientMessaging.IsMessagingEnabledRequest
				{
					ClientTime = DateTime.Now,
					SystemName = Environment.MachineName,
					UserName = login,
					EncryptPassword = string.Empty
				});
				return response.IsEnabled;
			}
		}

		private static ClientMessaging.GetMessageResult GetMessage(string login)
		{
			using (var wsClient = WS.Init<ClientMessaging.IClientMessagingService>())
			{
				// Stays null when no settings are stored for the login, so the request carries no
				// last backup date.
				DateTime? lastBackupDate = null;
				var accountSettings = accountRepository.LoadSettings(login);
				if (accountSettings != null)
				{
					lastBackupDate = accountSettings.LastBackupTime;
				}
				// Sends the shown-message history unless the ignore flag is set, plus the backup
				// set, scanned and protected file totals from Config; a null reply means no
				// message.
				return wsClient.Channel.GetMessage(new ClientMessaging.GetMessageRequest
				{
					ClientTime = DateTime.Now,
					LastMessages = GetIgnoreLastMessages() ? null : receivedMessages,
					SystemName = Environment.MachineName,
					UserName = login,
					EncryptPassword = string.Empty,
					LastBackupDate = lastBackupDate,
					BackupSetFilesSize = VALSAFENOnlineBackup.Common.Config.Instance.BackupSetFilesSize,
					BackupSetFilesCount = VALSAFENOnlineBackup.Common.Config.Instance.BackupSetFilesCount,
					ScannedFilesSize = VALSAFENOnlineBackup.Common.Config.Instance.ScannedFilesSize,
					ScannedFilesCount = VALSAFENOnlineBackup.Common.Config.Instance.ScannedFilesCount,					
					ProtectedFilesSize = VALSAFENOnlineBackup.Common.Config.Instance.ProtectedFilesSize,
					ProtectedFilesCount = VALSAFENOnlineBackup.Common.Config.Instance.ProtectedFilesCount
				});
			}
		}

		/// <summary>
		/// The existing entry is removed first because Dictionary.Add throws on a duplicate key, so
		/// a re-shown message gets a fresh timestamp; the whole map is then written to disk.
		/// </summary>
		public static void MarkMessageShown(ClientMessaging.GetMessageResult message)
		{
			GetLog().Debug(string.Format("-----Marking message {0} as read", message.MessageId));
			if (receivedMessages.ContainsKey(message.MessageId))
			{
				receivedMessages.Remove(message.MessageId);
			}
			receivedMessages.Add(message.MessageId, DateTime.Now);
			receivedMessages.Save();
		}

		/// <summary>
		/// Logs the exception as fatal; the finally block exits the application even if logging
		/// throws.
		/// </summary>
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				_log.Fatal((Exception)e.ExceptionObject, "Thread Exception");
			}
			finally
			{
				Application.Exit();
			}
		}

		/// <summary>
		/// Same handling for exceptions on the UI thread: fatal log, then exit regardless of the
		/// log call.
		/// </summary>
		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			try
			{
				_log.Fatal(e.Exception, "Thread Exception");
			}
			finally
			{
				Application.Exit();
			}
		}

		internal static ILog GetLog()
		{
			return _log;
		}

		/// <summary>
		/// createdNew comes back false when another process already holds the named mutex, which is
		/// read as another running instance.
		/// </summary>
		private static bool IsAnotherInstanceRunning()
		{
			bool createdNew;
			runningMutex = new System.Threading.Mutex(false, "VALSAFEN_MSG_RUNNING_MUTEX", out createdNew);

			return !createdNew;
		}
	}

}
