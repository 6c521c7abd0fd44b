using System;
using System.Windows.Forms;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Operations
{
	/// <summary>
	/// A piece of work whose start and end are written to a log
	/// </summary>
	public class Operation : IDisposable
	{
		public static OperationMessageFormatter Formatter { get; set; } = new OperationMessageFormatter();

		readonly Func<ILog> _log;
		DateTime? _published;

		public Operation(string name, Func<ILog> log)
		{
			Name = name;
			_log = log;
		}

		public string Name { get; }

		public void Publish()
		{
			_published = DateTime.Now;
			_log().Info(Formatter.Format(this, "started"));
		}

		public void Dispose()
		{
			if (_published.HasValue)
				_log().Info(Formatter.Format(this, "ended after " + (DateTime.Now - _published.Value).ToReadableString()));
			_published = null;
		}
	}

	public class OperationMessageFormatter
	{
		public virtual string Format(Operation operation, string state) => string.Format("Operation \"{0}\" {1}", operation.Name, state);
	}
}

namespace VALSAFENOnlineBackup.Client.Library.Tools.Diagnostics
{
	/// <summary>
	/// The operation that lasts while the application is working
	/// </summary>
	public sealed class AppWorkingOperation : Operation
	{
		public AppWorkingOperation(Func<ILog> log) : base(Application.ProductName + " working", log)
		{
		}
	}
}
