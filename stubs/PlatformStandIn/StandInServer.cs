// Plain stand-in for the outside servers (Kuaishou, Douyin, JST, 1688, the AI APIs, the program's
// own sign-in and update servers). An HttpListener on 127.0.0.1 at a free port; the program's
// PlatformHttp.Resolve sends https://HOST/PATH to BaseUrl/HOST/PATH when KSU_STANDIN_BASE is set.
// Each area registers its routes with Map; answers are computed from the request and from state
// kept in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class StandInRequest
{
    public string Method { get; init; } = "GET";
    public string Host { get; init; } = "";
    /// <summary>The path after the host segment, starting with "/".</summary>
    public string Path { get; init; } = "/";
    public Dictionary<string, string> Query { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Cookies { get; init; } = new();
    public byte[] BodyBytes { get; init; } = Array.Empty<byte>();
    public string Body => Encoding.UTF8.GetString(BodyBytes);

    /// <summary>The body as JSON (an empty object when it is not JSON).</summary>
    public JObject Json
    {
        get
        {
            try { return JToken.Parse(Body) as JObject ?? new JObject(); }
            catch (JsonException) { return new JObject(); }
        }
    }

    /// <summary>Form fields of an application/x-www-form-urlencoded body.</summary>
    public Dictionary<string, string> Form => ParsePairs(Body);

    public static Dictionary<string, string> ParsePairs(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            result[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
        }
        return result;
    }
}

public sealed class StandInResponse
{
    public int Status { get; init; } = 200;
    public string ContentType { get; init; } = "application/json; charset=utf-8";
    public byte[] Body { get; init; } = Array.Empty<byte>();

    public static StandInResponse Json(object value, int status = 200) => new()
    {
        Status = status,
        Body = Encoding.UTF8.GetBytes(value is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(value))
    };

    public static StandInResponse Text(string text, string contentType = "text/plain; charset=utf-8", int status = 200) =>
        new() { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };

    public static StandInResponse Bytes(byte[] body, string contentType = "application/octet-stream") =>
        new() { ContentType = contentType, Body = body };

    public static StandInResponse NotFound() => Text("not found", status: 404);
}

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<(string Host, string Method, string Path, Func<StandInRequest, StandInResponse> Handler)> _routes = new();
    private readonly object _gate = new();

    public StandInServer()
    {
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Every request received, in order (for tests that check what the client sent).</summary>
    public List<StandInRequest> Received { get; } = new();

    /// <summary>
    /// Routes HOST + path to a handler. A path ending in "*" matches every path with that prefix;
    /// method "*" matches any method. The route registered last wins.
    /// </summary>
    public StandInServer Map(string host, string method, string path, Func<StandInRequest, StandInResponse> handler)
    {
        lock (_gate) _routes.Add((host, method, path, handler));
        return this;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = Read(context.Request);
            lock (_gate) Received.Add(request);
            Func<StandInRequest, StandInResponse>? handler;
            lock (_gate)
            {
                handler = _routes.LastOrDefault(r =>
                    string.Equals(r.Host, request.Host, StringComparison.OrdinalIgnoreCase)
                    && (r.Method == "*" || string.Equals(r.Method, request.Method, StringComparison.OrdinalIgnoreCase))
                    && (r.Path.EndsWith('*') ? request.Path.StartsWith(r.Path.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                                             : string.Equals(r.Path, request.Path, StringComparison.OrdinalIgnoreCase))).Handler;
            }
            var answer = handler?.Invoke(request) ?? StandInResponse.NotFound();
            response.StatusCode = answer.Status;
            response.ContentType = answer.ContentType;
            response.ContentLength64 = answer.Body.Length;
            response.OutputStream.Write(answer.Body);
        }
        catch (Exception ex)
        {
            var body = Encoding.UTF8.GetBytes(ex.ToString());
            response.StatusCode = 500;
            response.OutputStream.Write(body);
        }
        finally
        {
            response.Close();
        }
    }

    private static StandInRequest Read(HttpListenerRequest raw)
    {
        var path = raw.Url!.AbsolutePath;
        // The host is read from the first path segment, because requests arrive as
        // BaseUrl/HOST/PATH. A real server at HOST would take it from the request's authority, not
        // from the path.
        var segments = path.TrimStart('/').Split('/', 2);
        using var ms = new MemoryStream();
        raw.InputStream.CopyTo(ms);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string key in raw.Headers) headers[key] = raw.Headers[key] ?? "";
        var cookies = new Dictionary<string, string>();
        if (headers.TryGetValue("Cookie", out var cookieHeader))
        {
            foreach (var part in cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2);
                cookies[kv[0]] = kv.Length > 1 ? kv[1] : "";
            }
        }
        return new StandInRequest
        {
            Method = raw.HttpMethod,
            Host = segments[0],
            Path = "/" + (segments.Length > 1 ? segments[1] : ""),
            Query = StandInRequest.ParsePairs(raw.Url.Query),
            Headers = headers,
            Cookies = cookies,
            BodyBytes = ms.ToArray()
        };
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
