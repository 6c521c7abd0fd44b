// Stand-in for the product's messaging web service, which can't be had here. It hosts
// IClientMessagingService, with the program's own contract types, on 127.0.0.1 and answers from a
// data file (messages.xml beside this file): which users have messaging enabled, and each message's
// id, user, page, show time, window size and check frequency. It serves each message's page over
// HTTP and prints each request it gets.
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using VALSAFEN.Contracts.Infiniscale.ClientMessaging;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public sealed class MessagingServer : IClientMessagingService, IDisposable
{
	readonly string _dataFile;
	readonly string _pageAddress;
	readonly ServiceHost _host;
	readonly HttpListener _pages = new HttpListener();

	/// <param name="serviceAddress">the web services' base address, as the program's WebServiceUrl setting gives it</param>
	/// <param name="pageAddress">where the messages' pages are served</param>
	public MessagingServer(string dataFile, string serviceAddress, string pageAddress)
	{
		_dataFile = dataFile;
		_pageAddress = pageAddress;
		_host = new ServiceHost(this, new Uri(serviceAddress));
		_host.AddServiceEndpoint(typeof(IClientMessagingService), new BasicHttpBinding(), "ClientMessagingService");
		OnOwnThread(_host.Open);
		_pages.Prefixes.Add(pageAddress);
		_pages.Start();
		Task.Run(ServePages);
	}

	/// <summary>
	/// The last request, for tests to read
	/// </summary>
	public IsMessagingEnabledRequest LastRequest { get; set; }

	XElement Data => XElement.Load(_dataFile);

	public IsMessagingEnabledResult IsMessagingEnabled(IsMessagingEnabledRequest request)
	{
		LastRequest = request;
		Console.WriteLine("IsMessagingEnabled user={0} system={1}", request.UserName, request.SystemName);
		return new IsMessagingEnabledResult
		{
			IsEnabled = Data.Elements("user").Any(u => (string)u.Attribute("name") == request.UserName && (bool)u.Attribute("enabled"))
		};
	}

	public GetMessageResult GetMessage(GetMessageRequest request)
	{
		LastRequest = request;
		Console.WriteLine("GetMessage user={0} system={1} lastBackup={2} backupSet={3}/{4} scanned={5}/{6} protected={7}/{8} lastMessages={9}",
			request.UserName, request.SystemName, request.LastBackupDate?.ToString("s") ?? "null",
			request.BackupSetFilesCount, request.BackupSetFilesSize, request.ScannedFilesCount, request.ScannedFilesSize,
			request.ProtectedFilesCount, request.ProtectedFilesSize,
			request.LastMessages == null ? "null" : string.Join(",", request.LastMessages.Keys));
		XElement message = Data.Elements("message").FirstOrDefault(m => (string)m.Attribute("user") == request.UserName
			&& (request.LastMessages == null || !request.LastMessages.ContainsKey((int)m.Attribute("id"))));
		if (message == null)
			return null;
		string showTime = (string)message.Attribute("showTime");
		return new GetMessageResult
		{
			MessageId = (int)message.Attribute("id"),
			MessageUrl = _pageAddress + "message/" + (int)message.Attribute("id"),
			ShowTime = string.IsNullOrEmpty(showTime) ? (DateTime?)null : DateTime.Today + TimeSpan.Parse(showTime),
			WindowWidth = (int?)message.Attribute("width") ?? 0,
			WindowHeight = (int?)message.Attribute("height") ?? 0,
			CheckFrequencyInHours = (int?)message.Attribute("checkFrequencyInHours") ?? 0
		};
	}

	async Task ServePages()
	{
		while (_pages.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await _pages.GetContextAsync();
			}
			catch (Exception)
			{
				return;
			}
			string path = context.Request.Url.AbsolutePath;
			Console.WriteLine("Page {0}", path);
			XElement message = Data.Elements("message").FirstOrDefault(m => path == "/message/" + (int)m.Attribute("id"));
			if (message == null)
				context.Response.StatusCode = 404;
			byte[] page = Encoding.UTF8.GetBytes(message?.Value ?? "");
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.OutputStream.Write(page, 0, page.Length);
			context.Response.Close();
		}
	}

	public void Dispose()
	{
		_pages.Close();
		OnOwnThread(_host.Close);
	}

	/// <summary>
	/// Mono leaves a finished TransactionScope current on the thread that opens or closes a ServiceHost,
	/// which a database connection opened later on that thread would join: keep the caller's thread clean
	/// </summary>
	static void OnOwnThread(Action action)
	{
		var thread = new Thread(() => action());
		thread.Start();
		thread.Join();
	}

	/// <summary>
	/// Arguments: the data file, the service's base address and the pages' address
	/// </summary>
	static void Main(string[] args)
	{
		using (new MessagingServer(args.Length > 0 ? args[0] : "messages.xml",
			args.Length > 1 ? args[1] : "http://127.0.0.1:8733/", args.Length > 2 ? args[2] : "http://127.0.0.1:8734/"))
		{
			Console.WriteLine("Messaging server listening");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
