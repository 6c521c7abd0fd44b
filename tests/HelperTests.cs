/*
 * Checks three shared helpers against the real common data folder: the TimeSpan text form, that a
 * shown message is saved to LastMessage.xml and read back, and that AccountRepository maps stored
 * rows, missing rows and NULL times.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using DorbeVex.Common;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Contracts.Infiniscale.ClientMessaging;
using VALSAFEN.Messaging;
using VALSAFENOnlineBackup.Client.Library.Repositories;
using Xunit;
using static TestSupport;

public class HelperTests
{
	[Fact]
	public void ToReadableString_ShowsNonzeroPartsWithTheirSigns()
	{
		Assert.Equal("1d 5m", new TimeSpan(1, 0, 5, 0).ToReadableString());
		Assert.Equal("", TimeSpan.Zero.ToReadableString());
		// 9000001 ms is 2 h (7200000) plus 30 m (1800000) plus 1 ms. Each nonzero part carries its
		// own minus sign, and the zero seconds are left out.
		Assert.Equal("-2h -30m -1ms", TimeSpan.FromMilliseconds(-9000001).ToReadableString());
	}

	[Fact]
	public void MarkMessageShown_SavesLastMessageXml_ReadBackOnNextStart_SecondMarkReplacesTime()
	{
		string file = Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "LastMessage.xml");
		var message = new GetMessageResult { MessageId = 7001 };
		Program.MarkMessageShown(message);
		DateTime first = Program.receivedMessages[7001];
		// The pause lets the clock move on, so the second mark can be told apart from the first.
		Thread.Sleep(20);
		Program.MarkMessageShown(message);
		DateTime second = Program.receivedMessages[7001];
		Assert.True(second > first);

		// The item/key/int and value/dateTime shape is what the file holds for each entry.
		XElement item = XElement.Load(file).Elements("item").Single(i => (int)i.Element("key").Element("int") == 7001);
		Assert.Equal(second, (DateTime)item.Element("value").Element("dateTime"));
		// Load is private and static, so it is reached by reflection to read the file as a fresh
		// start would.
		var load = typeof(ReceivedMessages).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static);
		Assert.Equal(second, ((ReceivedMessages)load.Invoke(null, null))[7001]);

		// AccessControl.SetFullAccessToFile: without Windows ACLs everyone may read and write it
		Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + file) { UseShellExecute = false, RedirectStandardOutput = true });
		// stat prints the mode in octal, and 666 matches the chmod fallback.
		Assert.Equal("666", stat.StandardOutput.ReadToEnd().Trim());
	}

	[Fact]
	public void AccountRepository_LoadSettings_NullForUnknownAccount_NullTimeWhenNoneStored()
	{
		StoreAccounts("('never', NULL), ('alice', '2026-12-01 22:00:00')");
		var repository = new AccountRepository(DB.Config());
		Assert.Null(repository.LoadSettings("nobody"));
		Assert.Null(repository.LoadSettings("never").LastBackupTime);
		Assert.Equal(new DateTime(2026, 12, 1, 22, 0, 0), repository.LoadSettings("alice").LastBackupTime);
	}
}
