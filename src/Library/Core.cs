using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml.Serialization;
using DorbeVex.Common;
using Mono.Data.Sqlite;

namespace VALSAFEN.Client.Core
{
	public static class BuildSettings
	{
		public static bool UseMessaging => true;
	}

	public static class Global
	{
		/// <summary>
		/// "SilentMode" in the program's settings; off when not set
		/// </summary>
		public static bool IsSilentMode => bool.TryParse(ConfigurationManager.AppSettings["SilentMode"], out bool silent) && silent;
	}
}

namespace VALSAFEN.Client.Core.DB
{
	public static class DB
	{
		/// <summary>
		/// A connection, not yet open, to the local config database
		/// </summary>
		public static SqliteConnection Config() =>
			new SqliteConnection("Data Source=" + Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "Config.db"));
	}
}

namespace VALSAFEN.Client.Core.Web
{
	public sealed class InternetSettings
	{
		public static readonly InternetSettings Instance = new InternetSettings();

		/// <summary>
		/// Sends the web requests through "ProxyAddress" from the program's settings, when one is set
		/// </summary>
		public void ApplyProxy()
		{
			string proxy = ConfigurationManager.AppSettings["ProxyAddress"];
			if (!string.IsNullOrEmpty(proxy))
				WebRequest.DefaultWebProxy = new WebProxy(proxy, true);
		}
	}

	public static class WS
	{
		/// <summary>
		/// The web services' base address; a service is found at it under its contract's name less the leading I
		/// </summary>
		public static string BaseAddress { get; set; }

		public static WSChannel<T> Init<T>() =>
			new WSChannel<T>(new ChannelFactory<T>(new BasicHttpBinding(), BaseAddress.TrimEnd('/') + "/" + typeof(T).Name.Substring(1)));
	}

	public sealed class WSChannel<T> : IDisposable
	{
		readonly ChannelFactory<T> _factory;

		public WSChannel(ChannelFactory<T> factory)
		{
			_factory = factory;
			Channel = factory.CreateChannel();
		}

		public T Channel { get; }

		public void Dispose()
		{
			try
			{
				((IClientChannel)Channel).Close();
				_factory.Close();
			}
			catch (Exception)
			{
				((IClientChannel)Channel).Abort();
				_factory.Abort();
			}
		}
	}
}

namespace VALSAFEN.Client.Core.Helpers
{
	public static class XmlSerializers
	{
		static readonly ConcurrentDictionary<Type, XmlSerializer> _serializers = new ConcurrentDictionary<Type, XmlSerializer>();

		public static XmlSerializer Get(Type type) => _serializers.GetOrAdd(type, t => new XmlSerializer(t));
	}

	public static class AccessControl
	{
		public static void SetFullAccessToFile(string path, WellKnownSidType group)
		{
			try
			{
				FileSecurity security = File.GetAccessControl(path);
				security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(group, null), FileSystemRights.FullControl, AccessControlType.Allow));
				File.SetAccessControl(path, security);
			}
			catch (PlatformNotSupportedException)
			{
				// No Windows ACLs on this runtime: everyone may read and write the file
				chmod(path, Convert.ToUInt32("666", 8));
			}
		}

		[DllImport("libc", SetLastError = true)]
		static extern int chmod(string path, uint mode);
	}
}
