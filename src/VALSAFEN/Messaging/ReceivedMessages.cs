/*
 * Persists the id-to-time map of shown messages as XML in the common application data folder so it
 * survives restarts. Instance loads it lazily through Load, which falls back to an empty map. Save
 * writes it back after each shown message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Principal;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VALSAFEN.Client.Core.Helpers;
using VALSAFENOnlineBackup.Common;
using DorbeVex.Common;
using System.Windows.Forms;

namespace VALSAFEN.Messaging
{
	/// <summary>
	/// List of displayed messages
	/// </summary>
    public class ReceivedMessages : XmlDictionary<int, DateTime>
    {
		private static ReceivedMessages _singleton;
		private static readonly Object _loadLock = new Object();
		public Dictionary<int, DateTime> lastMessages = new Dictionary<int, DateTime>();
		private static string lastMessagesFile = Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "LastMessage.xml");

		/// <summary>
		/// Created on first read; Program's static constructor makes that first read.
		/// </summary>
		public static ReceivedMessages Instance
		{
			get
			{
				if (_singleton == null)
					_singleton = Load();

				return _singleton;
			}
		}

		private ReceivedMessages()
		{
		}

		/// <summary>
		/// The lock serializes loads, and a missing file, a file that fails to parse or a null
		/// result all yield an empty map rather than an error; DTD processing is off and no
		/// resolver is set, so the file cannot pull in external content.
		/// </summary>
		private static ReceivedMessages Load()
		{
			lock (_loadLock)
			{
				if (File.Exists(lastMessagesFile))
				{
					using (TextReader reader = new StreamReader(lastMessagesFile))
					{
						XmlSerializer serializer = XmlSerializers.Get(typeof(ReceivedMessages));
						try
						{
							XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
							using (XmlReader xmlReader = XmlReader.Create(reader, settings))
							{
								ReceivedMessages item = (ReceivedMessages)serializer.Deserialize(xmlReader);
								if (item != null)
								{
									return item;
								}
							}
						}
						catch (Exception )
						{
							return new ReceivedMessages();
						}
					}
				}
				return new ReceivedMessages();
			}
		}

		/// <summary>
		/// Serialization errors are swallowed and the access call still runs afterwards, passing
		/// the file and the built-in Users SID to AccessControl.SetFullAccessToFile.
		/// </summary>
		public void Save()
		{
			if (String.IsNullOrEmpty(lastMessagesFile))
				return;
			using (TextWriter writer = new StreamWriter(lastMessagesFile))
			{
				try
				{
					XmlSerializer serializer = XmlSerializers.Get(typeof(ReceivedMessages));
					serializer.Serialize(writer, Instance);
				}
				catch (Exception)
				{
					//do nothing here
				}
				finally
				{
					writer.Close();
				}
			}
			AccessControl.SetFullAccessToFile(lastMessagesFile, WellKnownSidType.BuiltinUsersSid);
		}
	}
}
