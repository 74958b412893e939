/*
 * Serves each request on a background loop that the constructor starts, recording it in Requests
 * before answering with "content of " plus the path. Tests read Requests while the loop writes to
 * it, so both sides lock the list. A session=s1 cookie is set only on requests without a cookie,
 * so later requests show whether the client kept it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

// The tenant web app: it sets the session cookie and sends /*.pdf as an attachment.
sealed class Server : IDisposable
{
	readonly HttpListener listener = new();
	public record Request(string Url, string Cookie, string Agent, string Type, string Body);
	public readonly List<Request> Requests = new();
	public readonly string Url;

	public Server(int port)
	{
		Url = $"http://127.0.0.1:{port}/";
		listener.Prefixes.Add(Url);
		listener.Start();
		Task.Run(Serve);
	}

	/// <summary>
	/// Binds port 0 so the system picks an unused loopback port, then releases it for the caller.
	/// </summary>
	public static int FreePort()
	{
		var socket = new TcpListener(IPAddress.Loopback, 0);
		socket.Start();
		var port = ((IPEndPoint)socket.LocalEndpoint).Port;
		socket.Stop();
		return port;
	}

	async Task Serve()
	{
		while (listener.IsListening)
		{
			var context = await listener.GetContextAsync();
			var request = context.Request;
			var body = await new StreamReader(request.InputStream).ReadToEndAsync();
			lock (Requests) { Requests.Add(new(request.Url.PathAndQuery, request.Headers["Cookie"], request.UserAgent, request.ContentType, body)); }
			if (request.Headers["Cookie"] == null) { context.Response.AppendHeader("Set-Cookie", "session=s1; Path=/"); }
			if (request.Url.AbsolutePath.EndsWith(".pdf")) { context.Response.AddHeader("Content-Disposition", "attachment; filename=report.pdf"); }
			context.Response.Close(Encoding.UTF8.GetBytes("content of " + request.Url.AbsolutePath), false);
		}
	}

	public void Dispose() => listener.Close();
}
