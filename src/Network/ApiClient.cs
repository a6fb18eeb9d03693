/*
 * Sends requests to one server origin over TLS 1.2 or 1.3, optionally presenting a client
 * certificate. Every path is resolved against the endpoint before sending, and every non-2xx reply
 * becomes an ApiException carrying the server's message or a generic text with the status code.
 * GET and POST read the whole body as a string, while downloads stream it under a size cap. The
 * handler, HTTP client and certificate live as long as the instance and are released together in
 * Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace NorvoLio.Desktop.Network;

public sealed record ApiResponse(int StatusCode, string Body);

/// <summary>
/// The server answered with a status outside 2xx. The message is the server's own when its JSON
/// body carries one.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string message)
        : base(message)
    {
        // Keeps the HTTP status so callers can tell, for example, a 401 or 403 rejection from a
        // 500.
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public sealed class ApiClient : IDisposable
{
    private readonly ServerEndpoint endpoint;
    private readonly X509Certificate2? clientCertificate;
    private readonly HttpClient client;

    /// <summary>
    /// The client owns the certificate and disposes it with itself.
    /// </summary>
    public ApiClient(ServerEndpoint endpoint, X509Certificate2? clientCertificate = null)
    {
        this.endpoint = endpoint;
        this.clientCertificate = clientCertificate;
        // With redirects off, a 3xx reply comes back as is and then fails ThrowIfFailedAsync,
        // because it is not a success status.
        var handler = new SocketsHttpHandler
        {
            // A redirect could carry the client certificate or a token to another place.
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificates = clientCertificate is null ? null : new X509CertificateCollection { clientCertificate }
            }
        };
        // The 30-second timeout applies to every call made through this client.
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public Task<ApiResponse> GetAsync(string path, IReadOnlyDictionary<string, string>? headers = null)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Get, endpoint.Resolve(path)), headers);
    }

    public Task<ApiResponse> PostAsync(string path, string jsonBody, IReadOnlyDictionary<string, string>? headers = null)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Post, endpoint.Resolve(path))
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        }, headers);
    }

    /// <summary>
    /// Streams the body into destination and stops once more than maxBytes have arrived.
    /// </summary>
    public async Task DownloadAsync(string path, Stream destination, long maxBytes)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is never buffered
        // whole and the loop below can stop it early.
        using var response = await client.GetAsync(endpoint.Resolve(path), HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        await ThrowIfFailedAsync(response).ConfigureAwait(false);
        await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check runs before the write, so bytes past the cap never reach destination,
            // although chunks already written stay there; exactly maxBytes is allowed. Example:
            // with maxBytes 100 and reads of 80 and 30, the total reaches 110 and it throws with
            // 80 bytes written.
            if (total > maxBytes)
            {
                throw new InvalidDataException("ダウンロードしたファイルが想定サイズを超えています。");
            }

            await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        client.Dispose();
        // The certificate passed to the constructor is disposed here, so callers must not use it
        // after disposing the client.
        clientCertificate?.Dispose();
    }

    private async Task<ApiResponse> SendAsync(HttpRequestMessage request, IReadOnlyDictionary<string, string>? headers)
    {
        // The request is disposed once the reply has been read or the send has failed.
        using (request)
        {
            // A null header set is treated as empty.
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                // Headers skip validation and the result is ignored, so a name the request headers
                // refuse, such as a content header, is silently dropped.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            await ThrowIfFailedAsync(response).ConfigureAwait(false);
            // Only a success status reaches this line, because ThrowIfFailedAsync throws on
            // anything else.
            return new ApiResponse((int)response.StatusCode,
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }

    /// <summary>
    /// The TLS handshake failed, which is also how a refused client certificate can show.
    /// </summary>
    internal static bool IsTlsHandshakeFailure(Exception error) =>
        error is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } ||
        error is HttpRequestException { InnerException: AuthenticationException };

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var status = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The error body is read only to look for a message; without one, the fallback text
        // includes the numeric status.
        throw new ApiException(status, ServerMessage(body) ?? $"サーバーがエラーを返しました（HTTP {status}）。");
    }

    /// <summary>
    /// Accepts either {"message":"..."} or {"error":{"message":"..."}}. A blank message, any other
    /// shape, or a body that is not JSON, including an empty one, gives null.
    /// </summary>
    private static string? ServerMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                // An error object replaces the root, so a message beside it at the top level is
                // then ignored.
                root = error;
            }

            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(message.GetString())
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
