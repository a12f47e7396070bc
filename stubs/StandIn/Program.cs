/*
 * STAND-IN, NOT PART OF THE PRODUCT. It replaces, for the README example and the tests, the public
 * HTTPS hosts the watcher reads (job feeds, applicant-tracking APIs, employer directories and
 * company websites) and the optional local Ollama server, none of which these machines can reach.
 *
 * 1. An HTTP proxy on 127.0.0.1 (--port, default 18080). A CONNECT host:port is answered 200 and the
 *    tunnel then speaks TLS as that host, with a certificate for it signed by a root CA made at
 *    start and written as PEM to --ca-file. A proxy-form plain request is served without TLS. Every
 *    request is answered from --site: the file <site>/<host>/<path> (query ignored), a folder's
 *    index.html or index.json, else 404.
 * 2. A plain stand-in for the Ollama server on 127.0.0.1:11434: GET /api/tags lists the --models
 *    names; POST /v1/chat/completions answers in the chat-completions shape, with a ranking worked
 *    out from the prompt's own target roles, preferred terms and companies (see Llm.cs).
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using StandIn;

string site = Path.GetFullPath(Option("--site", "site"));
int port = int.Parse(Option("--port", "18080"));
string caFile = Option("--ca-file", "standin-ca.pem");
string[] models = Option("--models", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=JobWatcher stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var hostCertificates = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

var proxy = new TcpListener(IPAddress.Loopback, port);
var ollama = new TcpListener(IPAddress.Loopback, 11434);
proxy.Start();
ollama.Start();
// Written last and renamed into place, so a waiting script sees the file only once both listeners run.
File.WriteAllText(caFile + ".tmp", ca.ExportCertificatePem() + "\n");
File.Move(caFile + ".tmp", caFile, overwrite: true);
Console.WriteLine($"stand-in: proxy on 127.0.0.1:{port} serving {site}; Ollama stand-in on 127.0.0.1:11434");
await Task.WhenAll(AcceptLoop(proxy, ServeProxyAsync), AcceptLoop(ollama, ServeOllamaAsync));

async Task AcceptLoop(TcpListener listener, Func<Stream, Task> serve)
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                try { await serve(client.GetStream()); }
                catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException) { }
                catch (Exception ex) { Console.Error.WriteLine("stand-in: " + ex); }
            }
        });
    }
}

async Task ServeProxyAsync(Stream stream)
{
    var request = await HttpMessage.ReadAsync(stream);
    if (request is null) return;
    if (request.Method == "CONNECT")
    {
        string host = request.Target.Split(':')[0];
        await HttpMessage.WriteRawAsync(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(CertificateFor(host));
        // Keep-alive: HttpClient reuses the tunnel for the next request to the same host.
        while (await HttpMessage.ReadAsync(tls) is { } inner)
            await ServeFileAsync(tls, host, inner.Target);
        return;
    }
    // A proxy-form request names the whole URL; the connection serves such requests until it closes.
    for (; request is not null; request = await HttpMessage.ReadAsync(stream))
    {
        var url = new Uri(request.Target);
        await ServeFileAsync(stream, url.Host, url.PathAndQuery);
    }
}

async Task ServeFileAsync(Stream stream, string host, string target)
{
    string path = Uri.UnescapeDataString(target.Split('?', '#')[0]).TrimStart('/');
    string file = Path.GetFullPath(Path.Combine(site, host.ToLowerInvariant(), path));
    if (Directory.Exists(file))
        file = new[] { "index.html", "index.json" }.Select(name => Path.Combine(file, name)).FirstOrDefault(File.Exists) ?? file;
    if (!file.StartsWith(site + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
    {
        await HttpMessage.WriteResponseAsync(stream, 404, "text/plain", Encoding.UTF8.GetBytes($"stand-in: nothing at {host}/{path}\n"));
        return;
    }
    byte[] body = await File.ReadAllBytesAsync(file);
    string start = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 64)).TrimStart();
    string type = file.EndsWith(".json") || start.StartsWith('{') || start.StartsWith('[') ? "application/json"
        : start.StartsWith("<?xml") || start.StartsWith("<rss") ? "application/xml" : "text/html; charset=utf-8";
    await HttpMessage.WriteResponseAsync(stream, 200, type, body);
}

async Task ServeOllamaAsync(Stream stream)
{
    while (await HttpMessage.ReadAsync(stream) is { } request)
    {
        string path = request.Target.Split('?')[0];
        string? json = (request.Method, path) switch
        {
            ("GET", "/api/tags") => Llm.Tags(models),
            ("POST", "/v1/chat/completions") => Llm.ChatCompletion(request.Body, models.FirstOrDefault() ?? "stand-in"),
            _ => null
        };
        if (json is null)
            await HttpMessage.WriteResponseAsync(stream, 404, "text/plain", Encoding.UTF8.GetBytes("stand-in: unknown Ollama path\n"));
        else
            await HttpMessage.WriteResponseAsync(stream, 200, "application/json", Encoding.UTF8.GetBytes(json));
    }
}

X509Certificate2 CertificateFor(string host)
{
    lock (hostCertificates)
    {
        if (hostCertificates.TryGetValue(host, out var cached)) return cached;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(12));
        using var withKey = signed.CopyWithPrivateKey(key);
        // A PKCS#12 round trip gives SslStream a certificate whose key it can use on every platform.
        var usable = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        hostCertificates[host] = usable;
        return usable;
    }
}

string Option(string name, string fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}
