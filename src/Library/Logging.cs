/*
 * FileLog appends formatted lines to the file that LogManager.LogFile names at the moment a log is
 * created, and Context.I holds the one LogManager that GetLog and GetFileLog draw from. Each call
 * to GetLog or GetFileLog makes a new FileLog, so creating logs is cheap. Writes from every
 * FileLog in the process pass through one shared lock.
 */
using System;
using System.IO;
using DorbeVex.Common;

namespace VALSAFEN.SharedContext.Logging
{
	public interface ILog
	{
		void Debug(string format, params object[] args);
		void Info(string format, params object[] args);
		void Warn(string format, params object[] args);
		void Error(string format, params object[] args);
		void Error(Exception error);
		void Error(Exception error, string format, params object[] args);
		void Fatal(Exception error, string message);
	}

	public sealed class Context
	{
		public static readonly Context I = new Context();

		public LogManager LogManager { get; } = new LogManager();
	}

	public sealed class LogManager
	{
		/// <summary>
		/// The file that GetLog writes to; Bootstraper.SetupLogger may point it elsewhere
		/// </summary>
		public string LogFile { get; set; } = Path.Combine(ApplicationSettings.CommonApplicationDataFolder, "VALSAFEN.Messaging.log");

		/// <summary>
		/// The path is copied into the new log here, so a log made before LogFile changes keeps
		/// writing to the old file.
		/// </summary>
		public ILog GetFileLog(string name) => new FileLog(LogFile, name);

		public ILog GetLog(Type type) => new FileLog(LogFile, type.Name);
	}

	/// <summary>
	/// Appends "time level [name] text" lines, followed by the exception's lines, to a file
	/// </summary>
	public sealed class FileLog : ILog
	{
		/// <summary>
		/// Static, so logs writing to different files still wait on one lock; it orders writes only
		/// within this process.
		/// </summary>
		static readonly object _lock = new object();
		readonly string _file;
		readonly string _name;

		public FileLog(string file, string name)
		{
			_file = file;
			_name = name;
		}

		public void Debug(string format, params object[] args) => Write("DEBUG", null, format, args);
		public void Info(string format, params object[] args) => Write("INFO", null, format, args);
		public void Warn(string format, params object[] args) => Write("WARN", null, format, args);
		public void Error(string format, params object[] args) => Write("ERROR", null, format, args);
		public void Error(Exception error) => Write("ERROR", error, error.Message);
		public void Error(Exception error, string format, params object[] args) => Write("ERROR", error, format, args);
		public void Fatal(Exception error, string message) => Write("FATAL", error, message);

		void Write(string level, Exception error, string format, params object[] args)
		{
			// With no args the text is written as given, so braces in a plain message or an
			// exception's Message cannot make string.Format throw.
			string text = args.Length > 0 ? string.Format(format, args) : format;
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}", DateTime.Now, level, _name, text, Environment.NewLine);
			if (error != null)
				line += error + Environment.NewLine;
			lock (_lock)
				File.AppendAllText(_file, line);
		}
	}
}
