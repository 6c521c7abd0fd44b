using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using DorbeVex.Common;
using Mono.Data.Sqlite;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Client.Core.Helpers;
using VALSAFEN.Client.Core.Web;
using VALSAFEN.SharedContext.Logging;
using VALSAFENOnlineBackup.Client.Library.Core.User;

namespace VALSAFENOnlineBackup.Client.Library
{
	public static class Bootstraper
	{
		/// <summary>
		/// Points the log at the file logFile in logFolder; a null keeps the default
		/// </summary>
		public static void SetupLogger(string logFolder, string logFile)
		{
			LogManager manager = Context.I.LogManager;
			manager.LogFile = Path.Combine(logFolder ?? Path.GetDirectoryName(manager.LogFile), logFile ?? Path.GetFileName(manager.LogFile));
		}

		/// <summary>
		/// Creates the config database's tables where they are missing
		/// </summary>
		public static void SetupDatabase()
		{
			using (SqliteConnection db = DB.Config())
			using (SqliteCommand command = db.CreateCommand())
			{
				db.Open();
				command.CommandText = "CREATE TABLE IF NOT EXISTS Accounts (Login TEXT PRIMARY KEY, LastBackupTime DATETIME)";
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Takes the web services' address from "WebServiceUrl" in the program's settings
		/// </summary>
		public static void SetupWeb()
		{
			WS.BaseAddress = ConfigurationManager.AppSettings["WebServiceUrl"];
		}
	}
}

namespace VALSAFENOnlineBackup.Client.Library.Windows
{
	public static class Design
	{
		/// <summary>
		/// True while the library's windows are built in a designer, false when they run for real
		/// </summary>
		public static bool Mode { get; set; } = true;
	}
}

namespace VALSAFENOnlineBackup.Client.Library.Core.User
{
	public class AccountSettings
	{
		public string Login { get; set; }

		public DateTime? LastBackupTime { get; set; }
	}
}

namespace VALSAFENOnlineBackup.Client.Library.Repositories
{
	public interface IAccountRepository
	{
		AccountSettings LoadSettings(string login);
	}

	public class AccountRepository : IAccountRepository
	{
		readonly SqliteConnection _db;

		public AccountRepository(SqliteConnection db)
		{
			_db = db;
		}

		/// <summary>
		/// The account's settings, or null when the database holds no such account
		/// </summary>
		public AccountSettings LoadSettings(string login)
		{
			lock (_db)
			{
				_db.Open();
				try
				{
					using (SqliteCommand command = _db.CreateCommand())
					{
						command.CommandText = "SELECT LastBackupTime FROM Accounts WHERE Login = @login";
						command.Parameters.AddWithValue("@login", login);
						using (SqliteDataReader reader = command.ExecuteReader())
						{
							if (!reader.Read())
								return null;
							return new AccountSettings
							{
								Login = login,
								LastBackupTime = reader.IsDBNull(0) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(0), CultureInfo.InvariantCulture)
							};
						}
					}
				}
				finally
				{
					_db.Close();
				}
			}
		}
	}
}

namespace VALSAFENOnlineBackup.Common
{
	/// <summary>
	/// The backup client's settings, as it writes them to Config.xml in the common data folder
	/// </summary>
	public class Config
	{
		static readonly string _file = Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "Config.xml");

		/// <summary>
		/// Read anew on each use, since the backup client may change the file at any time
		/// </summary>
		public static Config Instance
		{
			get
			{
				if (!File.Exists(_file))
					return new Config();
				using (var reader = new StreamReader(_file))
					return (Config)XmlSerializers.Get(typeof(Config)).Deserialize(reader);
			}
		}

		public List<string> Logins { get; set; } = new List<string>();
		public string LastLogin { get; set; }
		public long BackupSetFilesSize { get; set; }
		public long BackupSetFilesCount { get; set; }
		public long ScannedFilesSize { get; set; }
		public long ScannedFilesCount { get; set; }
		public long ProtectedFilesSize { get; set; }
		public long ProtectedFilesCount { get; set; }
	}
}
