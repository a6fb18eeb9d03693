/*
 * Drives a Windows device's enrollment against one fixed HTTPS server. An entered 40-digit code
 * and device name become a locally persisted draft holding a key, a CSR request body and an
 * idempotency key. Posting the draft creates a server-side session, which is polled until a
 * certificate is issued, installed and proven by one mutual-TLS request. The secret store holds
 * the draft or session between steps, while the state store receives the server origin and, only
 * after the mTLS check, the active identity. Callers start with StartAsync (or RetryAsync after a
 * failed post) and then call PollAsync repeatedly; DiscardPending and ReconcileRegisteredState
 * remove leftovers and their keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvoLio.UpdateSecurity;

namespace NorvoLio.Desktop.Network
{
    /// <summary>
    /// Wraps a validated HTTPS origin that API paths are resolved against.
    /// </summary>
    public sealed record ServerEndpoint
    {
        public const string MainOrigin = "https://server.example";

        public ServerEndpoint(Uri Origin)
        {
            this.Origin = Origin;
        }

        public Uri Origin { get; init; }

        public static ServerEndpoint FixedMain()
        {
            return Parse(MainOrigin);
        }

        public static ServerEndpoint Parse(string value)
        {
            if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
                uri.AbsolutePath is not ("/" or ""))
            {
                throw new ArgumentException("MAIN URLには認証情報・パス・クエリを含まないHTTPS URLを指定してください。", nameof(value));
            }

            // Rebuilding with an explicit "/" path gives every origin the same root form, so
            // relative resolution in Resolve always starts from the root.
            return new ServerEndpoint(new UriBuilder(uri)
            {
                Path = "/",
                Query = string.Empty,
                Fragment = string.Empty
            }.Uri);
        }

        public Uri Resolve(string path)
        {
            // Paths must be absolute and single-slashed, because a value such as "//other.host/x"
            // is a network-path reference that new Uri(Origin, path) would resolve to a different
            // host.
            if (string.IsNullOrWhiteSpace(path) ||
                !path.StartsWith("/", StringComparison.Ordinal) ||
                path.StartsWith("//", StringComparison.Ordinal))
            {
                throw new ArgumentException("APIパスが正しくありません。", nameof(path));
            }

            return new Uri(Origin, path);
        }

        public override string ToString()
        {
            return Origin.GetLeftPart(UriPartial.Authority);
        }
    }
}

namespace NorvoLio.Desktop.Enrollment
{
    /// <summary>
    /// Validates enrollment codes of 40 ASCII digits, written either bare or as ten
    /// hyphen-separated groups of four.
    /// </summary>
    public static class EnrollmentCodeFormat
    {
        public const int DigitCount = 40;
        public const int GroupSize = 4;
        public const int GroupCount = 10;

        public static string Normalize(string value)
        {
            value ??= string.Empty;
            // A bare 40-digit value is already normalized and is returned unchanged.
            if (value.Length == DigitCount && IsAsciiDigits(value))
            {
                return value;
            }

            // The grouped form is 40 digits plus 9 hyphens, 49 characters in all. Any other
            // length, including the empty string produced from null, is rejected.
            if (value.Length != DigitCount + GroupCount - 1)
            {
                throw InvalidCode();
            }

            var builder = new System.Text.StringBuilder(DigitCount);
            for (var index = 0; index < value.Length; index++)
            {
                // Hyphens must sit at indices 4, 9, …, 44, the positions where (index + 1) is a
                // multiple of 5; for "1234-5678-…", index 4 holds '-'. Every other index must be a
                // digit, and only the digits are appended.
                if ((index + 1) % (GroupSize + 1) == 0)
                {
                    if (value[index] != '-')
                    {
                        throw InvalidCode();
                    }
                }
                else if (value[index] is < '0' or > '9')
                {
                    throw InvalidCode();
                }
                else
                {
                    builder.Append(value[index]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Normalize reports every invalid input as an ArgumentException, so catching that type is
        /// enough to turn any rejection into false.
        /// </summary>
        public static bool TryNormalize(string value, out string normalized)
        {
            try
            {
                normalized = Normalize(value);
                return true;
            }
            catch (ArgumentException)
            {
                normalized = string.Empty;
                return false;
            }
        }

        public static string Format(string value)
        {
            var normalized = Normalize(value);
            // Re-inserts hyphens after normalizing, so "0123456789…" and "0123-4567-…" both
            // produce "0123-4567-…".
            return string.Join('-', Enumerable.Range(0, GroupCount)
                .Select(index => normalized.Substring(index * GroupSize, GroupSize)));
        }

        private static bool IsAsciiDigits(string value)
        {
            return value.All(character => character is >= '0' and <= '9');
        }

        private static ArgumentException InvalidCode()
        {
            return new ArgumentException("登録コードは数字40桁（4桁区切り）で入力してください。");
        }
    }

    /// <summary>
    /// Draft means the request was built locally but not yet accepted; Session means the server
    /// returned an enrollment id and token.
    /// </summary>
    public enum EnrollmentPendingPhase
    {
        Draft,
        Session
    }

    public sealed record EnrollmentPendingContext(
        EnrollmentPendingPhase Phase,
        string ServerOrigin,
        string DisplayName);

    public sealed record EnrollmentResult(string State, string Message);

    /// <summary>
    /// Moves enrollment through draft, session, certificate install and mTLS confirmation,
    /// persisting each step so an interrupted run can resume.
    /// </summary>
    public sealed class EnrollmentCoordinator
    {
        private readonly Core.StateStore stateStore;
        private readonly Core.SecretStateStore secretStore;
        private readonly Security.WindowsDeviceKeyStore keyStore;

        public EnrollmentCoordinator(
            Core.StateStore stateStore,
            Core.SecretStateStore secretStore,
            Security.WindowsDeviceKeyStore keyStore)
        {
            this.stateStore = stateStore;
            this.secretStore = secretStore;
            this.keyStore = keyStore;
        }

        /// <summary>
        /// A session takes precedence over a draft if both are somehow stored.
        /// </summary>
        public EnrollmentPendingContext? PendingContext()
        {
            var secrets = secretStore.Load();
            if (secrets.EnrollmentSession is { } session)
            {
                return new EnrollmentPendingContext(
                    EnrollmentPendingPhase.Session,
                    session.ServerOrigin,
                    session.DisplayName);
            }

            if (secrets.EnrollmentDraft is { } draft)
            {
                return new EnrollmentPendingContext(
                    EnrollmentPendingPhase.Draft,
                    draft.ServerOrigin,
                    draft.DisplayName);
            }

            return null;
        }

        public string? PendingState()
        {
            return PendingContext()?.Phase switch
            {
                EnrollmentPendingPhase.Draft => "申請再送待ち",
                EnrollmentPendingPhase.Session => "承認待ちまたは証明書取得待ち",
                _ => null
            };
        }

        public async Task<EnrollmentResult> StartAsync(string displayName, string enrollmentCode)
        {
            // Enrollment is refused once an active identity exists, so a registered device cannot
            // overwrite its own identity.
            if (stateStore.Load().ActiveIdentity is not null)
            {
                throw new InvalidOperationException("このWindows端末は既に登録済みです。");
            }

            displayName = displayName?.Trim() ?? string.Empty;
            if (displayName.Length == 0)
            {
                throw new ArgumentException("端末名を入力してください。", nameof(displayName));
            }

            enrollmentCode = EnrollmentCodeFormat.Normalize(enrollmentCode);
            var endpoint = Network.ServerEndpoint.FixedMain();
            var secrets = secretStore.Load();
            if (secrets.EnrollmentSession is not null)
            {
                throw new InvalidOperationException("登録申請は既に受理されています。承認状態を確認してください。");
            }

            // An existing draft is reused rather than rebuilt, so a resend carries the same key,
            // body and Idempotency-Key. A fresh draft built from the current inputs always passes
            // the comparison below.
            var draft = secrets.EnrollmentDraft ?? CreateDraft(endpoint, displayName, enrollmentCode, secrets);
            // A stored draft whose origin, name or code differs from the new input is never
            // silently replaced, since its key and idempotency key belong to the earlier request.
            if (draft.ServerOrigin != endpoint.ToString() ||
                draft.DisplayName != displayName ||
                draft.EnrollmentCode != enrollmentCode)
            {
                throw new InvalidOperationException("未完了の登録申請の再送があります。入力値を元に戻すか申請を破棄してください。");
            }

            return await SubmitDraftAsync(endpoint, draft).ConfigureAwait(false);
        }

        public async Task<EnrollmentResult> RetryAsync()
        {
            if (stateStore.Load().ActiveIdentity is not null)
            {
                throw new InvalidOperationException("このWindows端末は既に登録済みです。");
            }

            var secrets = secretStore.Load();
            // Retrying applies only to a draft that was never accepted. Once a session exists,
            // progress continues through PollAsync instead.
            if (secrets.EnrollmentSession is not null || secrets.EnrollmentDraft is not { } draft)
            {
                throw new InvalidOperationException(secrets.EnrollmentSession is null
                    ? "再送待ちの登録申請はありません。"
                    : "登録申請は既に受理されています。");
            }

            return await SubmitDraftAsync(FixedEndpoint(draft.ServerOrigin), draft).ConfigureAwait(false);
        }

        /// <summary>
        /// Advances an accepted request by one step: it finishes a pending mTLS check, or asks the
        /// server for the state and reacts to it.
        /// </summary>
        public async Task<EnrollmentResult> PollAsync()
        {
            var secrets = secretStore.Load();
            var session = secrets.EnrollmentSession ??
                throw new InvalidOperationException("進行中の登録申請はありません。");
            // With a session present, any leftover draft is obsolete, so it is dropped before any
            // network call.
            secrets.EnrollmentDraft = null;
            secretStore.Save(secrets);
            var endpoint = FixedEndpoint(session.ServerOrigin);
            // A thumbprint and expiry mean the certificate was installed on an earlier poll but
            // confirmation did not finish, so only the mTLS step is repeated.
            if (!string.IsNullOrWhiteSpace(session.CertificateThumbprint) &&
                session.CertificateNotAfter is not null)
            {
                return await CompleteWithMutualTlsAsync(endpoint, session).ConfigureAwait(false);
            }

            using var client = new Network.ApiClient(endpoint);
            var response = await client.GetAsync(
                "/enroll/v1/requests/" + session.EnrollmentId,
                new Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + session.EnrollmentToken
                }).ConfigureAwait(false);
            using var document = JsonDocument.Parse(response.Body);
            var state = document.RootElement.GetProperty("state").GetString()
                ?? throw new InvalidDataException("登録申請の状態が応答にありません。");
            // CERT_ISSUED continues to download and install; DENIED, EXPIRED and FAILED end the
            // request and remove its key. Any other state is reported back without changing stored
            // data.
            return state switch
            {
                "CERT_ISSUED" => await RetrieveCertificateAsync(endpoint, session).ConfigureAwait(false),
                "DENIED" or "EXPIRED" or "FAILED" => FinishTerminal(state, session),
                _ => new EnrollmentResult(state, "登録申請の状態: " + TranslateState(state))
            };
        }

        /// <summary>
        /// Removes whatever pending request exists, deleting the key or installed identity that
        /// belongs to it.
        /// </summary>
        public void DiscardPending()
        {
            var secrets = secretStore.Load();
            var draft = secrets.EnrollmentDraft;
            if (draft is not null)
            {
                keyStore.DeleteKey(draft.Key);
            }

            var session = secrets.EnrollmentSession;
            if (session is not null)
            {
                // Once a certificate has been installed, the whole identity is deleted; before
                // that, only the bare key exists.
                if (session.CertificateThumbprint is { Length: > 0 } thumbprint &&
                    session.CertificateNotAfter is { } notAfter)
                {
                    keyStore.DeleteIdentity(new Core.InstalledIdentity(session.Key, thumbprint, notAfter));
                }
                else
                {
                    keyStore.DeleteKey(session.Key);
                }
            }

            secrets.EnrollmentDraft = null;
            secrets.EnrollmentSession = null;
            secretStore.Save(secrets);
        }

        /// <summary>
        /// Cleans up pending enrollment data on a device that already has an active identity.
        /// </summary>
        public void ReconcileRegisteredState()
        {
            var identity = stateStore.Load().ActiveIdentity;
            if (identity is null)
            {
                return;
            }

            var secrets = secretStore.Load();
            var draft = secrets.EnrollmentDraft;
            // A pending key equal to the active identity's key is kept, because it is the one now
            // in use. This happens when completion saved the identity but failed before clearing
            // the secrets.
            if (draft is not null && draft.Key != identity.Key)
            {
                keyStore.DeleteKey(draft.Key);
            }

            var session = secrets.EnrollmentSession;
            if (session is not null && session.Key != identity.Key)
            {
                keyStore.DeleteKey(session.Key);
            }

            secrets.EnrollmentDraft = null;
            secrets.EnrollmentSession = null;
            secretStore.Save(secrets);
        }

        /// <summary>
        /// Resumed requests must target the current fixed main origin, compared as the exact
        /// ToString form that was stored when the draft was created.
        /// </summary>
        private static Network.ServerEndpoint FixedEndpoint(string storedOrigin)
        {
            var endpoint = Network.ServerEndpoint.FixedMain();
            if (!string.Equals(
                storedOrigin,
                endpoint.ToString(),
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "未完了の登録申請の接続先が現在のMAINと一致しません。" +
                    "申請を破棄して再登録してください。");
            }

            return endpoint;
        }

        /// <summary>
        /// Creates a key and CSR request body and persists them before any network call, so a
        /// failed post can be retried with identical data.
        /// </summary>
        private Core.EnrollmentDraft CreateDraft(
            Network.ServerEndpoint endpoint,
            string displayName,
            string enrollmentCode,
            Core.SecretState secrets)
        {
            var key = keyStore.Generate();
            try
            {
                var csr = keyStore.CreateCsr(key, displayName);
                var body = JsonSerializer.Serialize(new
                {
                    csr_der = Convert.ToBase64String(csr),
                    display_name = displayName,
                    requested_role_class = "windows"
                });
                var draft = new Core.EnrollmentDraft(
                    endpoint.ToString(),
                    displayName,
                    key,
                    Guid.NewGuid().ToString(),
                    body,
                    enrollmentCode);
                secrets.EnrollmentDraft = draft;
                secretStore.Save(secrets);
                return draft;
            }
            catch
            {
                // Any failure before the draft is saved deletes the freshly generated key, so no
                // orphaned key is left behind.
                keyStore.DeleteKey(key);
                throw;
            }
        }

        /// <summary>
        /// Posts the draft and turns the server's enrollment id and token into a stored session.
        /// </summary>
        private async Task<EnrollmentResult> SubmitDraftAsync(
            Network.ServerEndpoint endpoint,
            Core.EnrollmentDraft draft)
        {
            using var client = new Network.ApiClient(endpoint);
            var response = await client.PostAsync(
                "/enroll/v1/requests",
                draft.RequestBody,
                new Dictionary<string, string>
                {
                    ["Authorization"] = "EnrollmentCode " + draft.EnrollmentCode,
                    ["Idempotency-Key"] = draft.IdempotencyKey
                }).ConfigureAwait(false);
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            var session = new Core.EnrollmentSession(
                draft.ServerOrigin,
                draft.DisplayName,
                draft.Key,
                RequiredString(root, "enrollment_id"),
                RequiredString(root, "enrollment_token"));
            // Secrets are reloaded after the await instead of reusing an earlier copy, and the
            // draft is replaced by the session in a single save.
            var secrets = secretStore.Load();
            secrets.EnrollmentSession = session;
            secrets.EnrollmentDraft = null;
            secretStore.Save(secrets);
            var state = stateStore.Load();
            state.ServerOrigin = endpoint.ToString();
            stateStore.Save(state);
            return new EnrollmentResult(
                RequiredString(root, "state"),
                "登録申請を送信しました。登録済みの管理端末で承認してください。");
        }

        /// <summary>
        /// Downloads the issued certificate, installs it with the session's key, then proceeds to
        /// confirmation.
        /// </summary>
        private async Task<EnrollmentResult> RetrieveCertificateAsync(
            Network.ServerEndpoint endpoint,
            Core.EnrollmentSession session)
        {
            using var client = new Network.ApiClient(endpoint);
            var response = await client.GetAsync(
                "/enroll/v1/requests/" + session.EnrollmentId + "/certificate",
                new Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + session.EnrollmentToken
                }).ConfigureAwait(false);
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            var identity = keyStore.InstallCertificate(
                session.Key,
                Convert.FromBase64String(RequiredString(root, "certificate_der")),
                Convert.FromBase64String(RequiredString(root, "ca_certificate_pem")));
            session = session with
            {
                CertificateThumbprint = identity.Thumbprint,
                CertificateNotAfter = identity.NotAfter
            };
            // The thumbprint and expiry are saved before the mTLS call, so a later PollAsync
            // resumes at the confirmation step instead of downloading again.
            var secrets = secretStore.Load();
            secrets.EnrollmentSession = session;
            secretStore.Save(secrets);
            return await CompleteWithMutualTlsAsync(endpoint, session).ConfigureAwait(false);
        }

        /// <summary>
        /// Confirms the installed certificate by making one client-certificate request. Only if
        /// that request succeeds is the identity promoted to active.
        /// </summary>
        private async Task<EnrollmentResult> CompleteWithMutualTlsAsync(
            Network.ServerEndpoint endpoint,
            Core.EnrollmentSession session)
        {
            if (session.CertificateThumbprint is null || session.CertificateNotAfter is null)
            {
                throw new InvalidOperationException("管理端末証明書がまだインストールされていません。");
            }

            var identity = new Core.InstalledIdentity(
                session.Key,
                session.CertificateThumbprint,
                session.CertificateNotAfter.Value);
            using var certificate = keyStore.LoadCertificate(identity);
            using var client = new Network.ApiClient(endpoint, new X509Certificate2(certificate));
            // The response body is ignored; success is the check. A failing request throws before
            // any state is written, leaving the session in place for another poll.
            _ = await client.GetAsync("/api/v1/nodes").ConfigureAwait(false);

            // The active identity is saved before the secrets are cleared. If the second save
            // fails, ReconcileRegisteredState can still remove the leftovers without deleting the
            // active key.
            var state = stateStore.Load();
            state.ServerOrigin = endpoint.ToString();
            state.ActiveIdentity = identity;
            stateStore.Save(state);
            var secrets = secretStore.Load();
            secrets.EnrollmentDraft = null;
            secrets.EnrollmentSession = null;
            secretStore.Save(secrets);
            return new EnrollmentResult("COMPLETED", "端末登録が完了し、mTLS接続を確認しました。");
        }

        /// <summary>
        /// Ends a request the server closed: its key is deleted and the session is cleared, so a
        /// new StartAsync becomes possible.
        /// </summary>
        private EnrollmentResult FinishTerminal(string status, Core.EnrollmentSession session)
        {
            keyStore.DeleteKey(session.Key);
            var secrets = secretStore.Load();
            secrets.EnrollmentSession = null;
            secretStore.Save(secrets);
            return new EnrollmentResult(status, "登録申請は" + TranslateState(status) + "で終了しました。");
        }

        /// <summary>
        /// Accepts only a present, non-blank JSON string property. Missing, non-string or blank
        /// values all raise InvalidDataException.
        /// </summary>
        internal static string RequiredString(JsonElement value, string property)
        {
            if (!value.TryGetProperty(property, out var element) ||
                element.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(element.GetString()))
            {
                throw new InvalidDataException("API応答に" + property + "がありません。");
            }

            return element.GetString()!;
        }

        private static string TranslateState(string state)
        {
            // States without a translation are returned unchanged in messages.
            return state switch
            {
                "PENDING" => "承認待ち",
                "APPROVED" => "承認済み",
                "CERT_ISSUED" => "証明書発行済み",
                "COMPLETED" => "完了",
                "DENIED" => "拒否",
                "EXPIRED" => "期限切れ",
                "FAILED" => "失敗",
                _ => state
            };
        }
    }
}

namespace NorvoLio.Desktop.Core
{
    /// <summary>
    /// All application files live under the per-user local application data folder in
    /// NorvoLio\Desktop.
    /// </summary>
    public static class AppPaths
    {
        public static string DataDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorvoLio", "Desktop");
        public static string StateFile { get; } = Path.Combine(DataDirectory, "state.json");
        public static string SecretStateFile { get; } = Path.Combine(DataDirectory, "secrets.dpapi");
        public static string RenewalLogFile { get; } = Path.Combine(DataDirectory, "renewal.log");
        public static string UpdateStateFile { get; } = Path.Combine(DataDirectory, "update-state.json");
        public static string UpdateDirectory { get; } = Path.Combine(DataDirectory, "updates");
    }

    /// <summary>
    /// Replaces a file by writing a temporary sibling and then moving it over the target.
    /// </summary>
    internal static class AtomicFile
    {
        public static void WriteAllBytes(string path, byte[] value)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(value);
            var directory = Path.GetDirectoryName(path);
            if (directory is null)
            {
                throw new InvalidOperationException("保存先ディレクトリを特定できません。");
            }

            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's own directory, so the move is a rename on
            // the same volume. The GUID keeps concurrent writers from sharing a temporary name.
            var temporary = Path.Combine(
                directory,
                $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllBytes(temporary, value);
                // Passing true overwrites an existing target instead of failing when it already
                // exists.
                File.Move(temporary, path, true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so deletion only happens
                // when writing or moving failed.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
