// Stand-in for the two HTTP services RestoreMD posts to, which can't be had here:
//  - the email function: POST /api/SendEmails, refused (401) without an x-functions-key header;
//  - Slack's web API: POST .../chat.postMessage, answered as Slack does ({"ok":false,"error":"not_authed"}
//    without a bearer token, {"ok":true,...} with one).
// Every accepted request is kept and listed as JSON by GET /requests.
// Run: dotnet HttpStandIn.dll [port]   (listens on http://127.0.0.1:PORT/, default 5099)
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HttpStandIn;

public record AcceptedRequest(string Path, string? Authorization, JsonNode? Body);

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<AcceptedRequest> Accepted { get; } = new();
    public string BaseUrl { get; }

    public StandInServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await Handle(context); }
            catch (Exception ex) { await Answer(context.Response, 500, ex.Message); }
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/requests")
        {
            await Answer(context.Response, 200, JsonSerializer.Serialize(Accepted.ToArray()));
            return;
        }
        string text = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
        JsonNode? body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        string? authorization = request.Headers["Authorization"];

        if (request.HttpMethod == "POST" && path.Equals("/api/SendEmails", StringComparison.OrdinalIgnoreCase))
        {
            // Any non-empty x-functions-key is accepted here; its value is never compared with a
            // configured key.
            if (string.IsNullOrEmpty(request.Headers["x-functions-key"]))
            {
                await Answer(context.Response, 401, "Missing x-functions-key");
                return;
            }
            Accepted.Enqueue(new AcceptedRequest(path, null, body));
            await Answer(context.Response, 200, "Email sent");
        }
        else if (request.HttpMethod == "POST" && path.EndsWith("/chat.postMessage", StringComparison.Ordinal))
        {
            // Any token after "Bearer ", even one character long, counts as authenticated, whereas
            // Slack answers invalid_auth to a token it does not know.
            if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Length <= 7)
            {
                await Answer(context.Response, 200, "{\"ok\":false,\"error\":\"not_authed\"}");
                return;
            }
            Accepted.Enqueue(new AcceptedRequest(path, authorization, body));
            // The ts is built from milliseconds, so the last three of its six decimals are always
            // zero, and channel repeats whatever the request sent; Slack returns the channel's ID
            // and adds a message object.
            string ts = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            await Answer(context.Response, 200, JsonSerializer.Serialize(new { ok = true, channel = body?["channel"]?.ToString(), ts }));
        }
        else
        {
            await Answer(context.Response, 404, "Not found");
        }
    }

    private static async Task Answer(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = text.StartsWith('{') || text.StartsWith('[') ? "application/json" : "text/plain";
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 5099);
        Console.WriteLine($"HTTP stand-in listening on {server.BaseUrl} (email function /api/SendEmails, Slack /api/chat.postMessage, GET /requests)");
        Thread.Sleep(Timeout.Infinite);
    }
}
