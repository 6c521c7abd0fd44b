using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DorbeVex.Common;
using Mono.Data.Sqlite;
using VALSAFEN.Client.Core.DB;
using VALSAFENOnlineBackup.Client.Library;
using VALSAFEN.SharedContext.Logging;
using VALSAFENOnlineBackup.Common;
using VALSAFEN.Client.Core.Helpers;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
	static TestSupport()
	{
		// The stand-in page engine (stubs/MonoWebKit), found in the tests' folder
		Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
	}

	/// <summary>
	/// Starts the stand-in server at the program's addresses: alice has messaging on, bob off
	/// </summary>
	public static MessagingServer StartServer(string messages)
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "<messaging><user name='alice' enabled='true'/><user name='bob' enabled='false'/>" + messages + "</messaging>");
		return new MessagingServer(file, "http://127.0.0.1:8733/", "http://127.0.0.1:8734/");
	}

	public static string Message(int id, string user, string body, string attributes = "") =>
		$"<message id='{id}' user='{user}' {attributes}><![CDATA[<html><body>{body}</body></html>]]></message>";

	/// <summary>
	/// Writes Config.xml as the backup client does, with the counts 1 to 6; null: no Config.xml
	/// </summary>
	public static void WriteConfig(string lastLogin)
	{
		string file = Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "Config.xml");
		File.Delete(file);
		if (lastLogin != null)
			using (var writer = new StreamWriter(file))
				XmlSerializers.Get(typeof(Config)).Serialize(writer, new Config { Logins = { lastLogin }, LastLogin = lastLogin,
					BackupSetFilesSize = 1, BackupSetFilesCount = 2, ScannedFilesSize = 3, ScannedFilesCount = 4, ProtectedFilesSize = 5, ProtectedFilesCount = 6 });
	}

	/// <summary>
	/// Stores accounts in the config database as the backup client does
	/// </summary>
	public static void StoreAccounts(string values)
	{
		Bootstraper.SetupDatabase();
		using (SqliteConnection db = DB.Config())
		using (SqliteCommand command = db.CreateCommand())
		{
			db.Open();
			command.CommandText = "INSERT OR REPLACE INTO Accounts VALUES " + values;
			command.ExecuteNonQuery();
		}
	}

	public static long LogLength => File.Exists(Context.I.LogManager.LogFile) ? new FileInfo(Context.I.LogManager.LogFile).Length : 0;

	public static string LogSince(long offset)
	{
		if (!File.Exists(Context.I.LogManager.LogFile))
			return "";
		using (var stream = new FileStream(Context.I.LogManager.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		{
			stream.Position = offset;
			return new StreamReader(stream).ReadToEnd();
		}
	}

	public static void Until(Func<bool> condition, string what)
	{
		for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(50))
		{
			try
			{
				if (condition())
					return;
			}
			catch (InvalidOperationException)
			{
				// a collection changed while it was read: ask again
			}
		}
		Assert.Fail("Timed out waiting until " + what);
	}

	public static T On<T>(Control control, Func<T> read) => (T)control.Invoke(read);

	public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true)[0];
}

/// <summary>
/// Runs a class's tests in the order of their names
/// </summary>
public class ByName : ITestCaseOrderer
{
	public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
}
