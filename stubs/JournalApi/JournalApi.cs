// Stand-in for the trade journal's web API, which can't be had on these machines. It serves
// http://127.0.0.1:PORT/api/ and keeps in memory, in order of arrival, each valid JSON body posted
// to the two routes that the plug-in calls; a GET on a route answers the JSON array of its bodies.
// Run: dotnet run --project stubs/JournalApi -- PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public static class JournalApi
{
	public static void Main(string[] args)
	{
		Start(int.Parse(args[0]));
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>
	/// Serves on the port until the returned call stops it; each start begins with no bodies kept.
	/// </summary>
	public static Action Start(int port)
	{
		var kept = new Dictionary<string, List<string>>
		{
			["/api/ext/trades/add-by-script"] = new List<string>(),
			["/api/linked-platform/update-activity"] = new List<string>()
		};
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
		listener.Start();
		Task.Run(() =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				lock (kept) Answer(context, kept);
			}
		});
		return listener.Stop;
	}

	private static void Answer(HttpListenerContext context, Dictionary<string, List<string>> kept)
	{
		var status = 404;
		var answer = "{\"error\": \"not found\"}";
		if (kept.TryGetValue(context.Request.Url.AbsolutePath, out var bodies))
		{
			if (context.Request.HttpMethod == "GET")
			{
				status = 200;
				answer = "[" + string.Join(",", bodies) + "]";
			}
			else if (context.Request.HttpMethod == "POST")
			{
				var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
				try
				{
					JsonDocument.Parse(body).Dispose();
					bodies.Add(body);
					Console.WriteLine($"{context.Request.Url.AbsolutePath} {body}");
					status = 200;
					answer = "{\"success\": true}";
				}
				catch (JsonException)
				{
					status = 400;
					answer = "{\"error\": \"invalid JSON\"}";
				}
			}
		}
		var bytes = Encoding.UTF8.GetBytes(answer);
		context.Response.StatusCode = status;
		context.Response.ContentType = "application/json";
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.Close();
	}
}
