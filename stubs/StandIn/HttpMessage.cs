/*
 * STAND-IN, NOT PART OF THE PRODUCT: the little HTTP/1.1 the stand-in needs. ReadAsync reads one
 * request (request line, headers, a Content-Length body); WriteResponseAsync writes one response
 * with its length, so the connection can stay open for the next request.
 */
using System.Text;

namespace StandIn;

public sealed record HttpMessage(string Method, string Target, string Body)
{
    public static async Task<HttpMessage?> ReadAsync(Stream stream)
    {
        string? requestLine = await ReadLineAsync(stream);
        if (string.IsNullOrEmpty(requestLine)) return null;
        int length = 0;
        for (string? line = await ReadLineAsync(stream); !string.IsNullOrEmpty(line); line = await ReadLineAsync(stream))
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line[(colon + 1)..].Trim());
        }
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body);
        string[] parts = requestLine.Split(' ');
        return new HttpMessage(parts[0].ToUpperInvariant(), parts.Length > 1 ? parts[1] : "/", Encoding.UTF8.GetString(body));
    }

    public static Task WriteRawAsync(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    public static async Task WriteResponseAsync(Stream stream, int status, string contentType, byte[] body)
    {
        string reason = status == 200 ? "OK" : "Not Found";
        await WriteRawAsync(stream, $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n\r\n");
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    /// <summary>One CRLF-terminated line, read a byte at a time so no body byte is consumed; null at end of stream.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        byte[] one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) return line.Count == 0 ? null : Encoding.ASCII.GetString([.. line]);
            if (one[0] == '\n') return Encoding.ASCII.GetString([.. line]).TrimEnd('\r');
            line.Add(one[0]);
        }
    }
}
