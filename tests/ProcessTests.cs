/*
 * Starts the built program as its own mono process, each time from a fresh temporary folder with a
 * generated .exe.config. Each test then judges the run by the log text written after the offset it
 * read before the start.
 */
using System;
using System.Diagnostics;
using System.IO;
using VALSAFEN.Messaging;
using Xunit;
using static TestSupport;

/// <summary>
/// The program started as a user starts it, with its settings in its own .exe.config
/// </summary>
public class ProcessTests
{
	static Process Start(string serviceUrl, bool silentMode)
	{
		// A new folder for each start keeps one test's config from reaching another's process.
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		string exe = Path.Combine(folder, "VALSAFEN.Messaging.exe");
		File.Copy(typeof(Program).Assembly.Location, exe);
		File.WriteAllText(exe + ".config", $"<configuration><appSettings><add key='WebServiceUrl' value='{serviceUrl}'/><add key='SilentMode' value='{silentMode}'/></appSettings></configuration>");
		return Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false });
	}

	[Fact]
	public void Start_SilentMode_PublishesOperationAndExitsAtOnce()
	{
		// Only log lines written after this offset belong to this run.
		long start = LogLength;
		Process program = Start("http://127.0.0.1:8733/", true);
		Assert.True(program.WaitForExit(30000));
		Assert.Contains("working\" started", LogSince(start));
	}

	[Fact]
	public void Start_NoService_LogsFailureAndStaysUpWithoutBackupWindow()
	{
		long start = LogLength;
		Process program = Start("http://127.0.0.1:9/", false);
		try
		{
			Until(() => LogSince(start).Contains("Checking whether messaging is enabled failed, retrying in 60000 ms"), "the failure is logged");
			// False means the process is still running after two seconds.
			Assert.False(program.WaitForExit(2000));
			Assert.DoesNotContain("checkBoxVisible", LogSince(start));
		}
		finally
		{
			// The program does not exit on its own here, so it is killed even when an assertion
			// fails.
			program.Kill();
		}
	}

	[Fact]
	public void Start_MessagingDisabledForLastLogin_LogsAndExits()
	{
		WriteConfig("bob");
		long start = LogLength;
		using (StartServer(""))
			Assert.True(Start("http://127.0.0.1:8733/", false).WaitForExit(30000));
		Assert.Contains("Messaging is disabled for user bob", LogSince(start));
	}
}
