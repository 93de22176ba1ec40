// Stand-in for the LLM provider servers, which can't be reached from here: a plain HTTP server on
// 127.0.0.1 whose answers are computed from each request (Answers.cs), never fixed. Each wire
// protocol lives in its own partial file and adds its routes in its Map* method.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed partial class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<(string Method, Func<string, bool> Path, Func<Exchange, Task> Handle)> _routes = new();

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Every request body received, newest last, so a test can read what a handler sent.</summary>
    public List<(string Path, JsonNode? Body)> Received { get; } = new();

    private StandInServer(int port)
    {
        Port = port == 0 ? FreePort() : port;
        MapOpenAI();
        MapAnthropic();
        MapGemini();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public static StandInServer Start(int port = 0) => new(port);

    partial void MapOpenAI();
    partial void MapAnthropic();
    partial void MapGemini();

    private void Map(string method, Func<string, bool> path, Func<Exchange, Task> handle) =>
        _routes.Add((method, path, handle));

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var exchange = new Exchange(ctx);
        try
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                exchange.Body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            var path = ctx.Request.Url!.AbsolutePath;
            // Keeps a deep copy of every parsed request body, whatever its route, so tests can
            // inspect it; the real provider servers expose nothing like this. Requests are served
            // on pool threads, so anyone reading Received must lock it as this line does.
            lock (Received) Received.Add((path, exchange.Body?.DeepClone()));
            var route = _routes.FirstOrDefault(r => r.Method == ctx.Request.HttpMethod && r.Path(path));
            if (route.Handle == null)
                await exchange.JsonAsync(new JsonObject { ["error"] = new JsonObject { ["message"] = $"no route {path}" } }, 404);
            else
                await route.Handle(exchange);
        }
        catch (Exception ex)
        {
            try { await exchange.JsonAsync(new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } }, 500); }
            catch (Exception) { /* the client went away */ }
        }
        finally
        {
            try { ctx.Response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }

    /// <summary>One request and its response.</summary>
    public sealed class Exchange
    {
        public Exchange(HttpListenerContext context) => Context = context;
        public HttpListenerContext Context { get; }
        public JsonNode? Body { get; set; }
        public string Path => Context.Request.Url!.AbsolutePath;
        public string? Query(string name) => Context.Request.QueryString[name];

        public async Task JsonAsync(JsonNode body, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            Context.Response.StatusCode = status;
            Context.Response.ContentType = "application/json";
            Context.Response.ContentLength64 = bytes.Length;
            await Context.Response.OutputStream.WriteAsync(bytes);
        }

        /// <summary>Server-sent events: each item is written as "event: name" (when given) and "data: json".</summary>
        public async Task SseAsync(IEnumerable<(string? Event, string Data)> events)
        {
            Context.Response.StatusCode = 200;
            Context.Response.ContentType = "text/event-stream";
            Context.Response.SendChunked = true;
            var output = Context.Response.OutputStream;
            foreach (var (name, data) in events)
            {
                var frame = (name == null ? "" : $"event: {name}\n") + $"data: {data}\n\n";
                await output.WriteAsync(Encoding.UTF8.GetBytes(frame));
                await output.FlushAsync();
            }
        }
    }
}
