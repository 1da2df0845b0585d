// Stand-in for the proxy core "mihomo" (vendor/mihomo/mihomo.exe, core/mihomo), written from what
// TellaDex asks of it: `-d <dir> -f <config> [-t]`. With -t it checks the configuration and exits
// 0 or 1. Otherwise it serves the controller API on external-controller (Bearer secret): /version,
// /proxies/{name}, /proxies/{name}/delay, /traffic, PATCH /configs; an HTTP proxy (CONNECT and
// plain) on mixed-port; and the http listeners (basic auth). Traffic follows the rules and groups.
// Only the plain "http" node type is spoken as an upstream; for any other node type the stand-in
// checks that the node's server accepts a TCP connection and then leaves directly. The
// configuration must be JSON (the form TellaDex writes); TUN settings are accepted, not applied.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the -d, -f and -t flags, loads and checks the JSON configuration in Core.Load, and exits
// with 0 or 1 after -t; otherwise it runs the proxy listeners and the controller until the first
// of them ends. Unlike mihomo, groups here never test or switch members: each select, fallback,
// url-test or load-balance group resolves to its first listed member, and the controller offers no
// call that selects another.
string? directory = null, file = null;
var check = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "-d" when i + 1 < args.Length: directory = args[++i]; break;
        case "-f" when i + 1 < args.Length: file = args[++i]; break;
        case "-t": check = true; break;
        // -v prints a fixed line here, where mihomo prints its own version and build details.
        case "-v": Console.WriteLine("Mihomo stand-in (TellaDex stubs)"); return 0;
        default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
    }
}
if (file is null || directory is not null && !Directory.Exists(directory))
{
    Console.Error.WriteLine("usage: mihomo -d <directory> -f <config.json> [-t]");
    return 2;
}
Core core;
try { core = Core.Load(File.ReadAllBytes(file)); }
catch (Exception error) when (error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"configuration file {file} test failed: {error.Message}");
    return 1;
}
if (check)
{
    Console.WriteLine($"configuration file {file} test is successful");
    return 0;
}
await core.RunAsync();
return 0;

sealed class Core
{
    private static readonly HashSet<string> NodeTypes = ["http", "socks5", "ss", "ssr", "vmess", "vless", "trojan",
        "hysteria", "hysteria2", "tuic", "wireguard", "snell", "anytls", "mieru", "ssh"];
    private static readonly HashSet<string> GroupTypes = ["select", "fallback", "url-test", "load-balance"];
    private static readonly HashSet<string> RuleTypes = ["DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "IP-CIDR6",
        "SRC-IP-CIDR", "DST-PORT", "NETWORK"];
    private readonly JsonObject _config;
    private readonly Dictionary<string, JsonObject> _nodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _groups = new(StringComparer.Ordinal);
    private readonly List<string[]> _rules = [];
    private long _up, _down;

    private Core(JsonObject config) => _config = config;

    public static Core Load(byte[] bytes)
    {
        var config = JsonNode.Parse(bytes) as JsonObject ?? throw new InvalidDataException("the configuration is not an object");
        var core = new Core(config);
        foreach (var node in Array(config, "proxies"))
        {
            var item = node as JsonObject ?? throw new InvalidDataException("proxy is not an object");
            var name = Text(item, "name");
            if (name.Length == 0 || name is "DIRECT" or "REJECT" || !core._nodes.TryAdd(name, item)) throw new InvalidDataException($"proxy name '{name}' is empty or repeated");
            if (!NodeTypes.Contains(Text(item, "type"))) throw new InvalidDataException($"proxy {name}: unsupported type '{Text(item, "type")}'");
            if (Text(item, "server").Length == 0 || Port(item["port"]) is null) throw new InvalidDataException($"proxy {name}: missing server or port");
        }
        foreach (var node in Array(config, "proxy-groups"))
        {
            var group = node as JsonObject ?? throw new InvalidDataException("proxy group is not an object");
            var name = Text(group, "name");
            if (name.Length == 0 || core._nodes.ContainsKey(name) || !core._groups.TryAdd(name, group)) throw new InvalidDataException($"proxy group '{name}' is empty or repeated");
            if (!GroupTypes.Contains(Text(group, "type"))) throw new InvalidDataException($"proxy group {name}: unsupported type '{Text(group, "type")}'");
            if (Array(group, "proxies").Count == 0) throw new InvalidDataException($"proxy group {name}: no proxies");
        }
        foreach (var group in core._groups.Values)
        {
            foreach (var member in Array(group, "proxies").Select(Text))
            {
                if (!core.Known(member)) throw new InvalidDataException($"proxy group {Text(group, "name")}: '{member}' not found");
            }
        }
        foreach (var raw in Array(config, "rules").Select(Text))
        {
            var parts = raw.Split(',').Select(part => part.Trim()).ToArray();
            var valid = parts[0] == "MATCH" ? parts.Length == 2 : RuleTypes.Contains(parts[0]) && parts.Length is 3 or 4 && parts[1].Length > 0;
            if (!valid) throw new InvalidDataException($"rule '{raw}' is not supported");
            if (!core.Known(parts[0] == "MATCH" ? parts[1] : parts[2])) throw new InvalidDataException($"rule '{raw}': proxy not found");
            if (parts[0].Contains("CIDR") && Cidr(parts[1]) is null) throw new InvalidDataException($"rule '{raw}': invalid CIDR");
            core._rules.Add(parts);
        }
        if (config["mixed-port"] is not null && Port(config["mixed-port"]) is null) throw new InvalidDataException("mixed-port is invalid");
        if (config["external-controller"] is not null && Endpoint(Text(config, "external-controller")) is null) throw new InvalidDataException("external-controller is invalid");
        foreach (var node in Array(config, "listeners"))
        {
            var listener = node as JsonObject ?? throw new InvalidDataException("listener is not an object");
            if (Text(listener, "type") != "http" || Port(listener["port"]) is null || !IPAddress.TryParse(Text(listener, "listen"), out _))
                throw new InvalidDataException($"listener '{Text(listener, "name")}' is invalid");
            if (listener["proxy"] is not null && !core.Known(Text(listener, "proxy"))) throw new InvalidDataException($"listener '{Text(listener, "name")}': proxy not found");
        }
        if (config["tun"] is { } tun && tun is not JsonObject) throw new InvalidDataException("tun is not an object");
        return core;
    }

    public async Task RunAsync()
    {
        var bind = IPAddress.TryParse(Text(_config, "bind-address"), out var address) && _config["allow-lan"]?.GetValue<bool>() == true ? address : IPAddress.Loopback;
        var servers = new List<Task>();
        if (Port(_config["mixed-port"]) is int mixed and > 0) servers.Add(ServeProxyAsync(new IPEndPoint(bind, mixed), null, null));
        foreach (var listener in Array(_config, "listeners").OfType<JsonObject>())
        {
            var users = Array(listener, "users").OfType<JsonObject>().Select(user => Text(user, "username") + ":" + Text(user, "password")).ToHashSet(StringComparer.Ordinal);
            servers.Add(ServeProxyAsync(new IPEndPoint(IPAddress.Parse(Text(listener, "listen")), Port(listener["port"])!.Value), users,
                listener["proxy"] is null ? null : Text(listener, "proxy")));
        }
        if (Endpoint(Text(_config, "external-controller")) is { } controller) servers.Add(ServeControllerAsync(controller));
        await (servers.Count == 0 ? Task.Delay(Timeout.Infinite) : Task.WhenAny(servers).Unwrap());
    }

    // ---- HTTP proxy (mixed port and http listeners) ----

    private async Task ServeProxyAsync(IPEndPoint endpoint, HashSet<string>? users, string? proxy)
    {
        var listener = new TcpListener(endpoint);
        listener.Start(512);
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = HandleProxyAsync(client, users, proxy);
        }
    }

    private async Task HandleProxyAsync(TcpClient client, HashSet<string>? users, string? proxy)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                var lines = head.Split("\r\n");
                var request = lines[0].Split(' ');
                if (request.Length != 3) return;
                if (users is not null)
                {
                    var credential = lines.Skip(1).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase))
                        .Select(pair => pair[1].Trim()).FirstOrDefault(value => value.StartsWith("Basic ", StringComparison.Ordinal));
                    string? user = null;
                    try { user = credential is null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(credential[6..])); } catch (FormatException) { }
                    if (user is null || !users.Contains(user))
                    {
                        await stream.WriteAsync("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                        return;
                    }
                }
                string host; int port; byte[]? forward = null;
                if (request[0] == "CONNECT")
                {
                    (host, port) = SplitHost(request[1], 443);
                }
                else if (Uri.TryCreate(request[1], UriKind.Absolute, out var target) && target.Scheme == "http")
                {
                    (host, port) = (target.IdnHost, target.Port);
                    // The request goes on in origin form; the connection closes after it, so every
                    // request is routed on its own.
                    var kept = lines.Skip(1).Where(line => line.Length > 0 && !line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
                    forward = Encoding.ASCII.GetBytes($"{request[0]} {target.PathAndQuery} {request[2]}\r\n" + string.Join("\r\n", kept) + "\r\nConnection: close\r\n\r\n");
                }
                else
                {
                    await stream.WriteAsync("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }
                var source = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                Stream upstream;
                try { upstream = await DialAsync(proxy ?? Route(host, port, source), host, port, timeout.Token); }
                catch (Exception)
                {
                    await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }
                await using (upstream)
                {
                    if (forward is null) await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    else { await upstream.WriteAsync(forward); Interlocked.Add(ref _up, forward.Length); }
                    var sent = PumpAsync(stream, upstream, up: true);
                    var received = PumpAsync(upstream, stream, up: false);
                    await Task.WhenAny(sent, received);
                }
            }
            catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException or InvalidDataException) { }
        }
    }

    private async Task PumpAsync(Stream from, Stream to, bool up)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read));
                Interlocked.Add(ref up ? ref _up : ref _down, read);
            }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>The first rule that matches names the proxy; no match rejects.</summary>
    private string Route(string host, int port, IPAddress source)
    {
        // Host names are never resolved in this stub, so IP-CIDR and IP-CIDR6 rules match only
        // when the client asked for a literal address; mihomo resolves the name for such rules
        // unless the rule carries no-resolve, a fourth part this stub accepts and ignores.
        var ip = IPAddress.TryParse(host, out var literal) ? literal : null;
        foreach (var rule in _rules)
        {
            var matched = rule[0] switch
            {
                "MATCH" => true,
                "DOMAIN" => host.Equals(rule[1], StringComparison.OrdinalIgnoreCase),
                "DOMAIN-SUFFIX" => host.Equals(rule[1], StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + rule[1], StringComparison.OrdinalIgnoreCase),
                "DOMAIN-KEYWORD" => host.Contains(rule[1], StringComparison.OrdinalIgnoreCase),
                "IP-CIDR" or "IP-CIDR6" => ip is not null && Cidr(rule[1])!.Value.Contains(ip),
                "SRC-IP-CIDR" => Cidr(rule[1])!.Value.Contains(source.IsIPv4MappedToIPv6 ? source.MapToIPv4() : source),
                "DST-PORT" => rule[1] == port.ToString(),
                "NETWORK" => rule[1].Equals("tcp", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
            if (matched) return rule[0] == "MATCH" ? rule[1] : rule[2];
        }
        return "REJECT";
    }

    /// <summary>Follows groups to the node they select now: a select group's first member, a
    /// fallback or url-test group's first member.</summary>
    private string Now(string name)
    {
        for (var depth = 0; depth < 16 && _groups.TryGetValue(name, out var group); depth++) name = Text(Array(group, "proxies")[0]);
        return name;
    }

    /// <summary>Opens a stream to host:port through the named proxy, group or DIRECT.</summary>
    private async Task<Stream> DialAsync(string proxy, string host, int port, CancellationToken ct)
    {
        var name = Now(proxy);
        if (name == "REJECT") throw new IOException("rejected by rule");
        if (name != "DIRECT")
        {
            var node = _nodes[name];
            var relay = new TcpClient();
            try
            {
                await relay.ConnectAsync(Text(node, "server"), Port(node["port"])!.Value, ct);
                if (Text(node, "type") == "http")
                {
                    var stream = relay.GetStream();
                    var authorization = node["username"] is null ? "" :
                        "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Text(node, "username") + ":" + Text(node, "password"))) + "\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n{authorization}\r\n"), ct);
                    var reply = await ReadHeadAsync(stream, ct);
                    if (reply.Split(' ').ElementAtOrDefault(1) != "200") throw new IOException("upstream refused: " + reply.Split("\r\n")[0]);
                    return stream;
                }
            }
            catch { relay.Dispose(); throw; }
            // Any other node type: its server answered; the stand-in cannot speak the protocol and
            // leaves directly.
            relay.Dispose();
        }
        var direct = new TcpClient();
        try { await direct.ConnectAsync(host, port, ct); return direct.GetStream(); }
        catch { direct.Dispose(); throw; }
    }

    // ---- controller API ----

    private async Task ServeControllerAsync(IPEndPoint endpoint)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{endpoint.Address}:{endpoint.Port}/");
        listener.Start();
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = HandleControllerAsync(context);
        }
    }

    private async Task HandleControllerAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var secret = Text(_config, "secret");
            if (secret.Length > 0 && context.Request.Headers["Authorization"] != "Bearer " + secret)
            {
                await ReplyAsync(response, 401, new JsonObject { ["message"] = "Unauthorized" });
                return;
            }
            var raw = context.Request.RawUrl ?? "/";
            var query = raw.Contains('?') ? raw[(raw.IndexOf('?') + 1)..] : "";
            var segments = raw.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var method = context.Request.HttpMethod;
            switch (segments)
            {
                case ["version"] when method == "GET":
                    await ReplyAsync(response, 200, new JsonObject { ["meta"] = true, ["version"] = "stand-in" });
                    break;
                case ["traffic"] when method == "GET":
                    await StreamTrafficAsync(response);
                    break;
                case ["configs"] when method == "PATCH":
                    // Only the tun object is merged into the in-memory configuration; other fields
                    // that mihomo applies through PATCH /configs, such as mode, are parsed and
                    // ignored here.
                    var patch = await JsonNode.ParseAsync(context.Request.InputStream) as JsonObject ?? throw new InvalidDataException("body");
                    lock (_config)
                    {
                        if (patch["tun"] is JsonObject tun)
                        {
                            var current = _config["tun"] as JsonObject ?? [];
                            foreach (var field in tun) current[field.Key] = field.Value?.DeepClone();
                            _config["tun"] = current;
                        }
                    }
                    response.StatusCode = 204;
                    response.Close();
                    break;
                case ["proxies", var name] when method == "GET" && Known(name) && name is not ("DIRECT" or "REJECT"):
                    await ReplyAsync(response, 200, _groups.TryGetValue(name, out var group)
                        ? new JsonObject { ["name"] = name, ["type"] = Text(group, "type"), ["now"] = Text(Array(group, "proxies")[0]), ["all"] = Array(group, "proxies").DeepClone() }
                        : new JsonObject { ["name"] = name, ["type"] = Text(_nodes[name], "type") });
                    break;
                case ["proxies", var name, "delay"] when method == "GET" && Known(name):
                    await DelayAsync(response, name, System.Web.HttpUtility.ParseQueryString(query));
                    break;
                default:
                    await ReplyAsync(response, 404, new JsonObject { ["message"] = "resource not found" });
                    break;
            }
        }
        catch (Exception error) when (error is IOException or HttpListenerException or JsonException or InvalidDataException or ObjectDisposedException)
        {
            try { response.Abort(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Times a GET of the asked URL through the proxy: 504 after the timeout, 503 for any
    /// other failure or an unexpected status.</summary>
    private async Task DelayAsync(HttpListenerResponse response, string name, System.Collections.Specialized.NameValueCollection query)
    {
        if (!int.TryParse(query["timeout"], out var timeout) || timeout <= 0 || !Uri.TryCreate(query["url"], UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
        {
            await ReplyAsync(response, 400, new JsonObject { ["message"] = "Body invalid" });
            return;
        }
        using var deadline = new CancellationTokenSource(timeout);
        var clock = Stopwatch.StartNew();
        try
        {
            await using var stream = await DialAsync(name, url.IdnHost, url.Port, deadline.Token);
            Stream channel = stream;
            if (url.Scheme == "https")
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = url.IdnHost }, deadline.Token);
                channel = tls;
            }
            await channel.WriteAsync(Encoding.ASCII.GetBytes($"GET {url.PathAndQuery} HTTP/1.1\r\nHost: {url.Authority}\r\nUser-Agent: mihomo\r\nConnection: close\r\n\r\n"), deadline.Token);
            var status = (await ReadHeadAsync(channel, deadline.Token)).Split(' ').ElementAtOrDefault(1) ?? "";
            var expected = query["expected"];
            if (expected is not null ? status != expected : !status.StartsWith('2') && !status.StartsWith('3'))
                throw new IOException("unexpected status " + status);
            await ReplyAsync(response, 200, new JsonObject { ["delay"] = Math.Max(1, (int)clock.ElapsedMilliseconds) });
        }
        catch (OperationCanceledException)
        {
            await ReplyAsync(response, 504, new JsonObject { ["message"] = "Timeout" });
        }
        catch (Exception error) when (error is IOException or SocketException or System.Security.Authentication.AuthenticationException or InvalidDataException)
        {
            await ReplyAsync(response, 503, new JsonObject { ["message"] = "An error occurred in the delay test" });
        }
    }

    private async Task StreamTrafficAsync(HttpListenerResponse response)
    {
        response.SendChunked = true;
        response.ContentType = "application/json";
        long lastUp = Interlocked.Read(ref _up), lastDown = Interlocked.Read(ref _down);
        await using var output = response.OutputStream;
        while (true)
        {
            await Task.Delay(1000);
            long up = Interlocked.Read(ref _up), down = Interlocked.Read(ref _down);
            var line = new JsonObject { ["up"] = up - lastUp, ["down"] = down - lastDown, ["upTotal"] = up, ["downTotal"] = down }.ToJsonString() + "\n";
            (lastUp, lastDown) = (up, down);
            await output.WriteAsync(Encoding.UTF8.GetBytes(line));
            await output.FlushAsync();
        }
    }

    private static async Task ReplyAsync(HttpListenerResponse response, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    // ---- helpers ----

    private bool Known(string name) => name is "DIRECT" or "REJECT" || _nodes.ContainsKey(name) || _groups.ContainsKey(name);

    /// <summary>Reads a request or response head byte by byte, so nothing after it is consumed.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream, CancellationToken ct = default)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16384)
        {
            if (await stream.ReadAsync(one, ct) == 0) throw new IOException("connection closed before the head ended");
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
                return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
        }
        throw new InvalidDataException("head too long");
    }

    private static (string Host, int Port) SplitHost(string authority, int fallback)
    {
        var uri = new Uri("tcp://" + authority);
        return (uri.IdnHost, uri.Port < 0 ? fallback : uri.Port);
    }

    private static IPEndPoint? Endpoint(string value) =>
        IPEndPoint.TryParse(value, out var endpoint) && endpoint.Port > 0 ? endpoint : null;

    private static IPNetwork? Cidr(string value) => IPNetwork.TryParse(value, out var network) ? network : null;

    private static int? Port(JsonNode? value) =>
        value is JsonValue number && number.TryGetValue(out int port) && port is >= 0 and <= 65535 ? port : null;

    private static JsonArray Array(JsonObject value, string key) => value[key] as JsonArray ?? [];

    private static string Text(JsonObject value, string key) => Text(value[key]);

    private static string Text(JsonNode? value) => value is JsonValue item && item.TryGetValue(out string? text) ? text : "";
}
