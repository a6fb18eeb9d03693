using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using NorvoLio.Desktop.Network;

namespace NorvoLio.Desktop;

/// <summary>
/// A short Japanese text for the user. The program's own exceptions keep their messages; nothing
/// else shows response bodies, tokens or stack traces.
/// </summary>
public static class SafeError
{
    public static string Message(Exception error) => error switch
    {
        ApiException or InvalidDataException or InvalidOperationException or ArgumentException => error.Message,
        TaskCanceledException or TimeoutException => "サーバーの応答がタイムアウトしました。",
        _ when error is AuthenticationException || ApiClient.IsTlsHandshakeFailure(error) => "サーバーとの安全な接続を確立できませんでした。",
        HttpRequestException => "サーバーに接続できませんでした。",
        _ => "予期しないエラーが発生しました。"
    };
}
