/*
 * Client-side licensing state for one desktop install. It signs in by emailed one-time code and
 * requests activations, renewals and transfers from the licensing service with requests signed by
 * the device key. It accepts only server-signed JSON envelopes bound to this computer's hashed
 * identifier, saves them atomically under the app's persistent data folder and keeps the parsed
 * result in a single current activation guarded by one lock. Time-limited leases are checked
 * against a clock that never runs backwards within a session and is anchored to a persisted floor.
 * Signed status replies can record revocation or drive a transfer handshake that suspends access
 * while a move to another computer is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Holds the session's sign-in token, the current activation, the lease clock state and the
    /// revoked-activation cache; members reading or replacing the current activation take the sync
    /// lock.
    /// </summary>
    sealed class CalroNiaLicense
    {
        /// <summary>
        /// Parsed, signature-checked facts about one activation; IssuedAt and ExpiresAt are set
        /// only for leases, and TransferCapable marks activations that take part in the transfer
        /// handshake.
        /// </summary>
        sealed class ActivationIdentity
        {
            public string LicenseId;
            public string ActivationId;
            public string Terms;
            public DateTimeOffset IssuedAt;
            public DateTimeOffset ExpiresAt;
            public bool IsLease;
            public bool TransferCapable;
        }
        /// <summary>
        /// Serialized with JsonUtility, so field names are the JSON keys the service receives or
        /// returns.
        /// </summary>
        [Serializable] sealed class EmailRequest { public string email; public string language; }
        [Serializable] sealed class OtpRequest { public string email; public string otp; }
        [Serializable] sealed class OtpResponse { public string token; }
        /// <summary>
        /// Normalized address stored only after a successful code check; read through SignedInEmail
        /// so callers never see it once the session lapses.
        /// </summary>
        string accountEmail;
        /// <summary>
        /// Service-issued sign-in token, sent as the account token with activation and
        /// transfer-start requests.
        /// </summary>
        string accountToken;
        /// <summary>
        /// Local expiry set thirty minutes after a successful code check; the service's own token
        /// lifetime is not read.
        /// </summary>
        DateTimeOffset accountExpires;
        internal string SignedInEmail => AccountActive ? accountEmail : "";
        /// <summary>
        /// A session counts as active only while both a token exists and the local expiry is still
        /// ahead, so an expired token is never sent.
        /// </summary>
        bool AccountActive => !string.IsNullOrEmpty(accountToken) && DateTimeOffset.UtcNow < accountExpires;

        static string NormalizeEmail(string email)
        {
            email = email?.Trim();
            if (string.IsNullOrEmpty(email) || email.Length > 254) throw new InvalidDataException("Введите действующий адрес электронной почты.");
            try
            {
                var address = new System.Net.Mail.MailAddress(email);
                // A host without a dot, such as "user@localhost", is rejected even though the
                // parser accepts it; the thrown FormatException feeds the shared invalid-address
                // message below.
                if (address.Address != email || !address.Host.Contains(".")) throw new FormatException();
                return email.ToLowerInvariant();
            }
            catch (FormatException) { throw new InvalidDataException("Введите действующий адрес электронной почты."); }
        }
        /// <summary>
        /// Only asks the service to send a code; no local state changes, so a later VerifyEmailCode
        /// must use the same address after normalization.
        /// </summary>
        internal async Task RequestEmailCode(string email, string language, CancellationToken token)
        {
            await PostJson("api/v1/account/request", new EmailRequest { email = NormalizeEmail(email), language = language },
                "Не удалось отправить код. Повторите попытку позже.", token);
        }
        /// <summary>
        /// On success replaces any previous session; on any failure the earlier email, token and
        /// expiry stay untouched because they are assigned only at the end.
        /// </summary>
        internal async Task VerifyEmailCode(string email, string otp, CancellationToken token)
        {
            email = NormalizeEmail(email);
            // Accepts exactly six ASCII digits; "12345a" or a seven-digit code fails here before
            // any network call.
            if (otp == null || otp.Length != 6 || Array.Exists(otp.ToCharArray(), c => c < '0' || c > '9'))
                throw new InvalidDataException("Введите шестизначный код из письма.");
            var source = await PostJson("api/v1/account/verify", new OtpRequest { email = email, otp = otp },
                "Код не принят. Проверьте код или запросите новый.", token);
            OtpResponse response;
            // A reply that is not JSON, or lacks a usable token, ends in the same message as a
            // refused code.
            try { response = JsonUtility.FromJson<OtpResponse>(source); }
            catch (ArgumentException) { throw new InvalidDataException("Код не принят. Проверьте код или запросите новый."); }
            if (string.IsNullOrWhiteSpace(response?.token) || response.token.Length > 512)
                throw new InvalidDataException("Код не принят. Проверьте код или запросите новый.");
            // Cancellation is checked once more after the reply so a cancelled sign-in never
            // stores a token.
            token.ThrowIfCancellationRequested();
            accountEmail = email;
            accountToken = response.token;
            accountExpires = DateTimeOffset.UtcNow.AddMinutes(30);
        }
        /// <summary>
        /// Gatekeeper for requests that need a signed-in account; callers pass its result as the
        /// account token.
        /// </summary>
        string RequireAccount()
        {
            if (!AccountActive) throw new InvalidDataException("Подтвердите адрес электронной почты кодом из письма.");
            return accountToken;
        }

        /// <summary>
        /// Shared POST helper that serializes the payload with JsonUtility and returns the raw body
        /// of a success reply; any other status becomes an InvalidDataException, or with
        /// activationErrors set, a conflict or sign-in error.
        /// </summary>
        static async Task<string> PostJson(string route, object payload, string fallback, CancellationToken cancellation,
                                       bool activationErrors = false, int timeoutSeconds = 10)
        {
            var service = Service();
            // A fresh client per call, redirects are refused and the proxy is skipped only for a
            // loopback service address; the response buffer is capped at 8 KiB.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = !service.IsLoopback })
            using (var client = new HttpClient(handler) { MaxResponseContentBufferSize = 8192 })
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The linked source adds the per-call timeout (ten seconds by default, four for
                // transfer actions) on top of the caller's token.
                timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                using (var data = new StringContent(JsonUtility.ToJson(payload), Encoding.UTF8, "application/json"))
                using (var result = await client.PostAsync(new Uri(service, route), data, timeout.Token))
                {
                    var text = await result.Content.ReadAsStringAsync();
                    // Only the caller's token is checked here, so a timeout and a caller
                    // cancellation are told apart by which token fired.
                    cancellation.ThrowIfCancellationRequested();
                    if (result.IsSuccessStatusCode) return text;
                    if (activationErrors)
                    {
                        // Error bodies are parsed leniently: unreadable JSON leaves error null and
                        // falls back to the generic message.
                        ServiceError error = null;
                        try { error = JsonUtility.FromJson<ServiceError>(text); }
                        catch (ArgumentException) { }
                        // Conflict replies surface the service's reason code through
                        // ActivationConflict so the caller can react to it, for example to offer a
                        // transfer.
                        if ((int)result.StatusCode == 409) throw new ActivationConflict(error?.reason);
                        // An unauthorized reply means the sign-in token was refused, so the user
                        // is asked to confirm their email again.
                        if ((int)result.StatusCode == 401) throw new InvalidDataException("Подтвердите адрес электронной почты кодом из письма.");
                        throw new InvalidDataException(error?.error ?? fallback);
                    }
                    throw new InvalidDataException(fallback);
                }
            }
        }
        /// <summary>
        /// True only when the loaded activation is a time-limited lease.
        /// </summary>
        internal bool HasLease => current?.IsLease == true;
        internal bool ConfirmedRevocation => confirmedRevocation;
        internal DateTimeOffset LeaseExpiry => current?.ExpiresAt ?? default;
        internal DateTimeOffset LeaseIssued => current?.IssuedAt ?? default;
        /// <summary>
        /// A lease is usable only while no transfer is pending, the clock has not been flagged as
        /// rolled back, and the effective time lies in [IssuedAt, ExpiresAt).
        /// </summary>
        internal bool LeaseValid
        {
            get
            {
                if (!HasLease || TransferLocked) return false;
                var now = EffectiveUtc;
                if (leaseClockRollback || now < current.IssuedAt || now >= current.ExpiresAt) return false;
                // Saves the clock floor at most every two minutes of effective time, so a restart
                // after rollback still starts from a recent floor without writing on every check.
                if (now - savedFloor >= TimeSpan.FromMinutes(2)) PersistFloor(now);
                return true;
            }
        }
        /// <summary>
        /// Acceptance is stored as the exact terms version, so raising TermsVersion makes earlier
        /// acceptances count as not accepted.
        /// </summary>
        internal static bool TermsAccepted => PlayerPrefs.GetString(ConsentKey, "") == TermsVersion;
        /// <summary>
        /// Lease files issued under this earlier terms version are still loaded, but they are not
        /// transfer-capable.
        /// </summary>
        const string PreviousTermsVersion = "2026-12-12.1";
        const string ConsentKey = "calronia.terms.accepted";
        /// <summary>
        /// Hashed in this fixed order by VerifyLegalDocuments; reordering or renaming entries
        /// changes the digest.
        /// </summary>
        static readonly string[] LegalNames = {
            "terms-ru.txt", "terms-en.txt", "terms-zh.txt",
            "privacy-ru.txt", "privacy-en.txt", "privacy-zh.txt"
        };
        const string TermsDigest = "261d18a31f2d3c249439532d94e9f1b74153c6a7ce048ab172f62961f1f0bb68";
        /// <summary>
        /// Hashes every legal text as its name, a newline, its byte length, a newline and then its
        /// bytes, and compares the lowercase hex SHA-256 with TermsDigest; the length prefix keeps
        /// file boundaries from shifting between files.
        /// </summary>
        internal static bool VerifyLegalDocuments()
        {
            try
            {
            using (var inputs = new MemoryStream())
            {
                foreach (var name in LegalNames)
                {
                    var path = Path.Combine(Application.streamingAssetsPath, "Legal", name);
                    // A missing file or one over 32 KiB fails verification without being read.
                    if (!File.Exists(path) || new FileInfo(path).Length > 32768) return false;
                    var bytes = File.ReadAllBytes(path);
                    if (bytes.Length == 0) return false;
                    var header = Encoding.UTF8.GetBytes(name + "\n" +
                        bytes.Length.ToString(CultureInfo.InvariantCulture) + "\n");
                    inputs.Write(header, 0, header.Length);
                    inputs.Write(bytes, 0, bytes.Length);
                }
                // The stream is rewound so ComputeHash reads everything that was just written.
                inputs.Position = 0;
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(inputs)).Replace("-", "").ToLowerInvariant() == TermsDigest;
            }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Acceptance is recorded only when the shipped texts verify, so it cannot be stored
        /// against missing or altered files.
        /// </summary>
        internal static void AcceptTerms()
        {
            if (!VerifyLegalDocuments()) throw new InvalidDataException("Тексты соглашения отсутствуют или повреждены. Переустановите CalroNia.");
            PlayerPrefs.SetString(ConsentKey, TermsVersion);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Removes the stored acceptance; later non-lease activations and new proofs will demand
        /// acceptance again.
        /// </summary>
        internal static void ClearTermsAcceptance()
        {
            PlayerPrefs.DeleteKey(ConsentKey);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Persisted lowest allowed lease time, written in TimeFormat.
        /// </summary>
        string ClockPath => Path.Combine(directory, "lease-clock-v3.txt");
        /// <summary>
        /// Measures elapsed time independently of the wall clock, starting from serverAnchor.
        /// </summary>
        readonly Stopwatch leaseMonotonic = new Stopwatch();
        /// <summary>
        /// Last persisted floor; effective time never falls below it.
        /// </summary>
        DateTimeOffset savedFloor;
        /// <summary>
        /// Last value returned by EffectiveUtc, kept so successive reads never go backwards.
        /// </summary>
        DateTimeOffset observedTime;
        /// <summary>
        /// Starting point for the monotonic stopwatch: the larger of wall clock and floor at first
        /// use, or the service's issue time after SetServerTime.
        /// </summary>
        DateTimeOffset serverAnchor;
        bool leaseClockRead;
        /// <summary>
        /// Set when the wall clock lags more than three minutes behind the derived time or the
        /// floor file cannot be read; blocks leases until SetServerTime clears it.
        /// </summary>
        bool leaseClockRollback;
        /// <summary>
        /// True after a signed status confirmed this activation was revoked; cleared when a new
        /// license is accepted.
        /// </summary>
        bool confirmedRevocation;
        /// <summary>
        /// Effective time is the largest of the wall clock, the last value returned, the saved
        /// floor, and anchor plus stopwatch time. Example: floor 12:00, wall clock set back to
        /// 11:50 at start: anchor becomes 12:00, the lag is ten minutes, so rollback is flagged and
        /// 12:00 is returned.
        /// </summary>
        DateTimeOffset EffectiveUtc
        {
            get
            {
                // The floor file is read once per instance; an unreadable file flags rollback
                // rather than silently starting from no floor.
                if (!leaseClockRead)
                {
                    leaseClockRead = true;
                    try { if (File.Exists(ClockPath) && TryTime(ReadFile(ClockPath), out var value)) savedFloor = value; }
                    catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException) { leaseClockRollback = true; }
                }
                var now = DateTimeOffset.UtcNow;
                // The stopwatch starts on first use, so elapsed time counts from whichever anchor
                // was chosen then.
                if (!leaseMonotonic.IsRunning)
                {
                    serverAnchor = now > savedFloor ? now : savedFloor;
                    leaseMonotonic.Start();
                }
                var elapsed = serverAnchor + leaseMonotonic.Elapsed;
                var anchor = observedTime > savedFloor ? observedTime : savedFloor;
                if (elapsed > anchor) anchor = elapsed;
                // The default check skips the very first read when no floor exists and the anchor
                // is still unset.
                if (anchor != default && anchor - now > TimeSpan.FromMinutes(3)) leaseClockRollback = true;
                observedTime = now > anchor ? now : anchor;
                return observedTime;
            }
        }
        /// <summary>
        /// Re-anchors the lease clock to a service-signed issue time, clearing a rollback flag and
        /// persisting the new floor; times older than ServerTimeFloor are ignored so an older
        /// signed reply cannot move the clock back.
        /// </summary>
        void SetServerTime(DateTimeOffset serverTime)
        {
            if (serverTime < ServerTimeFloor) return;
            serverAnchor = serverTime;
            leaseMonotonic.Restart();
            observedTime = savedFloor = serverTime;
            leaseClockRead = true;
            leaseClockRollback = false;
            PersistFloor(serverTime);
        }
        /// <summary>
        /// For a held lease the floor is its own issue time; otherwise it is the current anchor.
        /// </summary>
        DateTimeOffset ServerTimeFloor => current?.IsLease == true ? current.IssuedAt : serverAnchor;
        /// <summary>
        /// Write failures are swallowed and leave savedFloor unchanged, so the in-memory floor only
        /// advances once a write has succeeded.
        /// </summary>
        void PersistFloor(DateTimeOffset time)
        {
            try { WriteAtomic(ClockPath, FormatTime(time)); savedFloor = time; }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Always writes UTC with milliseconds and a literal Z, matching TryTime's exact format.
        /// </summary>
        static string FormatTime(DateTimeOffset date) => date.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
        /// <summary>
        /// Only the exact TimeFormat shape parses; a timestamp without milliseconds or with an
        /// offset returns false.
        /// </summary>
        static bool TryTime(string value, out DateTimeOffset date) =>
            DateTimeOffset.TryParseExact(value, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date);

        /// <summary>
        /// Error body returned by the service on failed activation calls; reason feeds
        /// ActivationConflict.
        /// </summary>
        [Serializable] sealed class ServiceError { public string error; public string reason; }
        /// <summary>
        /// Thrown by PostJson for a conflict reply; Reason carries the service's reason code, which
        /// may be null.
        /// </summary>
        internal sealed class ActivationConflict : Exception
        {
            internal string Reason { get; }
            internal ActivationConflict(string reason) { Reason = reason; }
        }
        /// <summary>
        /// Template carrying this computer's platform name and hashed device identifier; every
        /// proof copies these two fields from it.
        /// </summary>
        readonly Challenge challenge;
        readonly object sync = new object();
        /// <summary>
        /// Activation IDs confirmed revoked during this session, checked before the revocation note
        /// files.
        /// </summary>
        readonly HashSet<string> revoked = new HashSet<string>(StringComparer.Ordinal);
        readonly string directory;
        ActivationIdentity current;
        /// <summary>
        /// The exact string object last returned by ValidateActivationResponse;
        /// AcceptActivationResponse compares by reference to know a reply came straight from the
        /// service.
        /// </summary>
        string freshActivation;

        /// <summary>
        /// Builds a schema-3 request signed with the device key over a newline-joined list of
        /// product, release, device, modulus, nonce, time, days, terms and IDs; a null identity
        /// asks for a new activation, a lease identity asks to renew it.
        /// </summary>
        Challenge CreateProof(ActivationIdentity identity, int days)
        {
            var terms = identity?.Terms ?? TermsVersion;
            // Renewing a lease skips the terms check because the proof carries the lease's own
            // recorded terms version.
            if (identity?.IsLease != true && !TermsAccepted)
                throw new InvalidDataException("Примите пользовательское соглашение для активации.");
            using (var key = DeviceLeaseKey.Open())
            {
                var exponent = key.ExportParameters(false).Exponent;
                // Only a device key with the standard public exponent, encoded as AQAB, is
                // accepted; the service is sent the modulus alone.
                if (exponent == null || Convert.ToBase64String(exponent) != "AQAB")
                    throw new CryptographicException("CalroNia RSA public exponent is invalid.");
                var modulus = key.ExportParameters(false).Modulus;
                var request = new Challenge
                {
                    schema = 3,
                    platform = challenge.platform,
                    device = challenge.device,
                    modulus = Convert.ToBase64String(modulus),
                    nonce = NewNonce(),
                    issuedAt = FormatTime(DateTimeOffset.UtcNow),
                    days = days,
                    terms = terms,
                    licenseId = identity?.LicenseId ?? "",
                    activationId = identity?.ActivationId ?? ""
                };
                // Field order here must match the service's verification text exactly; adding or
                // moving a field invalidates every proof.
                var proofText = string.Join("\n", "CalroNia.DeviceProof.v3", Product, Release,
                    request.platform, request.device, request.modulus, request.nonce, request.issuedAt,
                    days.ToString(CultureInfo.InvariantCulture), request.terms, request.licenseId, request.activationId);
                request.proof = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(proofText),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                return request;
            }
        }
        /// <summary>
        /// Turns schema-3 claims into a lease identity; the lease must run at most seven days, name
        /// current or previous terms, carry a 32-hex nonce and be bound to this device key.
        /// </summary>
        ActivationIdentity VerifyLease(Dictionary<string, (string Type, string Value)> claims, string kind, string issuedAt)
        {
            var terms = Claim(claims, "terms", "string");
            // Example: issued 10:00 on one day, expiring 10:00 seven days later passes; one
            // millisecond more, or expiry equal to issue, fails.
            if (kind != "lease" ||
                !TryTime(issuedAt, out var issued) ||
                !TryTime(Claim(claims, "expiresAt", "string"), out var expires) ||
                expires <= issued || expires - issued > TimeSpan.FromDays(7) ||
                (terms != TermsVersion && terms != PreviousTermsVersion) ||
                !IsNonce(Claim(claims, "nonce", "string")))
                throw new InvalidDataException("Разрешение CalroNia недействительно.");
            var identity = ReadIdentity(claims, "3");
            VerifyDeviceModulus(claims, true);
            identity.IsLease = true;
            identity.Terms = terms;
            // Only leases under the current terms take part in transfer polling.
            identity.TransferCapable = terms == TermsVersion;
            identity.IssuedAt = issued;
            identity.ExpiresAt = expires;
            return identity;
        }
        /// <summary>
        /// Proves the modulus in the claims belongs to this computer's device key by signing 32
        /// random bytes with the device key and verifying them with a key built from the claimed
        /// modulus; with required false a missing modulus claim is allowed.
        /// </summary>
        static void VerifyDeviceModulus(Dictionary<string, (string Type, string Value)> claims, bool required)
        {
            if (!required && !claims.ContainsKey("modulus")) return;
            try
            {
                using (var owner = DeviceLeaseKey.Open())
                {
                var bytes = Convert.FromBase64String(Claim(claims, "modulus", "string") ?? "");
                // Only a 256-byte modulus, a 2048-bit key, is considered.
                if (bytes.Length != 256) throw new CryptographicException();
                using (var expected = RSA.Create())
                {
                    expected.ImportParameters(new RSAParameters { Modulus = bytes, Exponent = new byte[] { 1, 0, 1 } });
                    var nonce = new byte[32];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
                    var signature = owner.SignData(nonce, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    if (!expected.VerifyData(nonce, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new CryptographicException();
                }
                }
            }
            catch (Exception failure) when (failure is CryptographicException || failure is FormatException)
            {
                // Any crypto or Base64 failure means the file was issued for a different device
                // key.
                throw new InvalidDataException("Разрешение выдано для другого ключа устройства.", failure);
            }
        }
        /// <summary>
        /// Renews the held lease online; the reply is applied only if the same activation object is
        /// still current when it arrives, otherwise it is dropped silently.
        /// </summary>
        internal async Task RenewLeaseAsync(int days, CancellationToken token)
        {
            var expected = current;
            if (expected?.IsLease != true) throw new InvalidDataException(LeaseUnavailable);
            if (TransferLocked) throw new InvalidDataException(TransferLockedMessage);
            var proof = CreateProof(expected, days);
            var source = await RequestOnline("", proof, token);
            token.ThrowIfCancellationRequested();
            lock (sync)
            {
                // Reference comparison: even a reload of the same license during the request
                // discards this reply.
                if (!ReferenceEquals(current, expected)) return;
                var claims = VerifyEnvelope(source);
                // The reply must echo this request's nonce and the held IDs, so a reply to an
                // earlier or different request is rejected.
                if (Claim(claims, "schema", "number") != "3" || Claim(claims, "nonce", "string") != proof.nonce ||
                    Claim(claims, "activationId", "string") != expected.ActivationId ||
                    Claim(claims, "licenseId", "string") != expected.LicenseId)
                    throw new InvalidDataException("Ответ продления не соответствует запросу.");
                // Passing true lets the signed issue time re-anchor the lease clock.
                Accept(source, true);
            }
        }

        /// <summary>
        /// Marker file recording a pending transfer for one activation; its presence locks access.
        /// </summary>
        string TransferPath(ActivationIdentity identity) =>
            Path.Combine(directory, "transfer-" + identity.LicenseId + "-" + identity.ActivationId + ".json");

        internal bool HasActivation => current != null;
        /// <summary>
        /// True after the service confirmed this activation was released to another computer.
        /// </summary>
        internal bool ConfirmedTransfer { get; private set; }
        internal bool CanPollTransfer => current?.TransferCapable == true;
        /// <summary>
        /// A lease needs LeaseValid; any other activation only needs to exist and not be
        /// transfer-locked.
        /// </summary>
        internal bool AccessValid => HasLease ? LeaseValid : HasActivation && !TransferLocked;
        /// <summary>
        /// Locked whenever a transfer marker exists; a marker that cannot be read, fails its
        /// signature or is not pending also counts as locked.
        /// </summary>
        internal bool TransferLocked
        {
            get
            {
                lock (sync)
                {
                    if (current == null) return false;
                    try { return ReadTransferMarker(current) != null; }
                    catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException
                        || failure is InvalidDataException) { return true; }
                }
            }
        }
        /// <summary>
        /// Returns the pending transfer ID from the marker file, or null when there is no file; a
        /// marker in any state other than pending throws.
        /// </summary>
        string ReadTransferMarker(ActivationIdentity identity)
        {
            var path = TransferPath(identity);
            string source;
            try { source = ReadFile(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            var status = ReadTransferStatus(source, identity);
            if (status.State != "pending") throw new InvalidDataException(TransferLockedMessage);
            return status.TransferId;
        }

        /// <summary>
        /// Sends a device-signed transfer action (poll or ack) and checks that the signed reply
        /// answers this request's nonce before returning the raw reply.
        /// </summary>
        async Task<string> RequestTransferAction(string action, ActivationIdentity identity, string transferId,
            CancellationToken cancellation)
        {
            var request = new TransferProof
            {
                licenseId = identity.LicenseId,
                activationId = identity.ActivationId,
                device = challenge.device,
                nonce = NewNonce(),
                issuedAt = FormatTime(DateTimeOffset.UtcNow),
                transferId = transferId ?? ""
            };
            // Signing text for transfer actions; the action name is included so a signed poll
            // cannot be replayed as an ack.
            var proofText = string.Join("\n", "CalroNia.Transfer.v1", action, request.licenseId, request.activationId,
                request.device, request.nonce, request.issuedAt, request.transferId);
            using (var key = DeviceLeaseKey.Open())
                request.proof = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(proofText),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            var response = await PostJson("api/v1/transfer/" + action, request,
                "Сервис активации временно недоступен.", cancellation, timeoutSeconds: 4);
            ReadTransferStatus(response, identity, request.nonce);
            return response;
        }
        (string State, string TransferId) ReadTransferStatus(string response, ActivationIdentity activation,
            string nonce = null)
        {
            var verified = VerifyStatus(response, activation, nonce, out var claims);
            var state = Claim(claims, "state", "string");
            var transferId = Claim(claims, "transferId", "string");
            var expiresAt = Claim(claims, "expiresAt", "string");
            var valid = state switch
            {
                "pending" => verified && CanonicalId(transferId) && TryTime(expiresAt, out _),
                "idle" => verified && (transferId == "" || CanonicalId(transferId)) && expiresAt == "",
                "released" => !verified && (transferId == "" || CanonicalId(transferId)) && expiresAt == "",
                _ => false
            };
            if (!valid) throw new InvalidDataException("Сервис не подтвердил статус этой активации.");
            return (state, transferId);
        }
        /// <summary>
        /// Runs on the old computer: polls the service with the local marker's ID and reacts to the
        /// reply, then acknowledges a pending transfer. Lock sections re-check that the polled
        /// activation is still current, because the network calls happen outside the lock.
        /// </summary>
        internal async Task PollTransferAsync(Action onAccessSuspended, CancellationToken cancellation)
        {
            ActivationIdentity polled;
            string marker;
            lock (sync)
            {
                polled = current;
                if (polled?.TransferCapable != true) return;
                marker = ReadTransferMarker(polled);
            }
            var response = await RequestTransferAction("poll", polled, marker, cancellation);
            // The reply is read a second time without a nonce only to get its state and ID;
            // RequestTransferAction already checked the nonce.
            var status = ReadTransferStatus(response, polled);
            lock (sync)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!SameActivation(current, polled)) return;
                if (status.State == "released")
                {
                    // A transfer counts as confirmed only when the service names a transfer and
                    // this computer had already recorded it as pending.
                    ConfirmedTransfer = status.TransferId != "" && marker != null;
                    RecordRevocation(polled, response);
                    onAccessSuspended();
                    return;
                }
                var localMarker = ReadTransferMarker(polled);
                // Idle means no transfer is in progress, so a marker for the same transfer that
                // was sent is deleted to restore access.
                if (status.State == "idle")
                {
                    if (localMarker != null && localMarker == marker && status.TransferId == localMarker)
                        File.Delete(TransferPath(polled));
                    return;
                }
                // A marker for a different transfer is left alone and no ack is sent.
                if (localMarker != null && localMarker != status.TransferId) return;
                // The signed pending reply itself becomes the marker, which TransferLocked
                // verifies on later reads.
                if (localMarker == null) WriteAtomic(TransferPath(polled), response);
                onAccessSuspended();
            }
            // Acknowledging tells the service this computer has suspended access; it happens
            // outside the lock.
            response = await RequestTransferAction("ack", polled, status.TransferId, cancellation);
            var acknowledged = ReadTransferStatus(response, polled);
            // The acknowledgement must concern the same transfer that was polled.
            if (acknowledged.TransferId != status.TransferId)
                throw new InvalidDataException("Сервис не подтвердил статус этой активации.");
            lock (sync)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!SameActivation(current, polled)) return;
                if (acknowledged.State == "released")
                {
                    ConfirmedTransfer = true;
                    RecordRevocation(polled, response);
                    onAccessSuspended();
                    return;
                }
                // Deletes the marker only if it still names the acknowledged transfer.
                if (acknowledged.State == "idle" && ReadTransferMarker(polled) == status.TransferId)
                    File.Delete(TransferPath(polled));
            }
        }

        /// <summary>
        /// Request sent by the new computer: account token, activation key, the transfer ID once
        /// known, and a fresh device proof.
        /// </summary>
        [Serializable] sealed class TransferTarget
        {
            public string token;
            public string code;
            public string transferId;
            public Challenge challenge;
        }
        /// <summary>
        /// Reply to transfer start or complete; pending stays true while the old computer has not
        /// released the activation.
        /// </summary>
        [Serializable] sealed class TransferReply { public string transferId; public bool pending; }
        [Serializable] sealed class TransferProof
        {
            public string licenseId;
            public string activationId;
            public string device;
            public string nonce;
            public string issuedAt;
            public string transferId;
            public string proof;
        }
        /// <summary>
        /// Runs on the new computer: starts a transfer for the key, then calls complete with a
        /// fresh proof about once a second for up to 65 seconds until the service stops reporting
        /// pending, and returns the verified activation reply.
        /// </summary>
        internal async Task<string> TransferOnline(string key, CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Length > 80) throw new InvalidDataException("Введите ключ активации из заказа.");
            var request = new TransferTarget { token = RequireAccount(), code = key.Trim(), challenge = CreateProof(null, 1) };
            var source = await PostJson("api/v1/transfer/start", request, "Не удалось перенести лицензию. Повторите попытку.",
                cancellation, true);
            // A reply without a canonical transfer ID stops the transfer before any polling.
            request.transferId = ReadTransferReply(source)?.transferId;
            if (!CanonicalId(request.transferId)) throw new InvalidDataException("Не удалось перенести лицензию. Повторите попытку.");
            var attempts = Stopwatch.StartNew();
            while (attempts.Elapsed < TimeSpan.FromSeconds(65))
            {
                // Each attempt gets a new proof with a new nonce, and the final reply is checked
                // against the proof of that same attempt.
                request.challenge = CreateProof(null, 1);
                source = await PostJson("api/v1/transfer/complete", request,
                    "Не удалось перенести лицензию. Повторите попытку.", cancellation, true);
                // A signed envelope has no pending field, so it reads as not pending and goes to
                // validation; an unparsable body returns null and fails validation.
                if (ReadTransferReply(source)?.pending != true) return ValidateActivationResponse(source, request.challenge);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
            }
            throw new InvalidDataException(TransferOfflineMessage);
        }
        /// <summary>
        /// Lenient parse: malformed JSON gives null instead of an exception.
        /// </summary>
        static TransferReply ReadTransferReply(string response)
        {
            try { return JsonUtility.FromJson<TransferReply>(response); }
            catch (ArgumentException) { return null; }
        }
        internal const string TransferLockedMessage = "Лицензия приостановлена до подтверждения результата переноса.";
        internal const string TransferOfflineMessage = "CalroNia на прежнем компьютере не отвечает. Запустите его и проверьте подключение к Интернету.";
        internal const string TransferCompleteMessage = "Лицензия перенесена. На этом компьютере доступен пробный режим.";
        /// <summary>
        /// Compares by license and activation ID, so a reloaded copy of the same activation still
        /// matches.
        /// </summary>
        static bool SameActivation(ActivationIdentity a, ActivationIdentity b) =>
            a != null && b != null && a.LicenseId == b.LicenseId && a.ActivationId == b.ActivationId;
        internal const string LeaseUnavailable = "Срок офлайн-доступа истёк или системное время изменилось. Подключитесь для проверки.";

        /// <summary>
        /// Null when nothing is loaded.
        /// </summary>
        public string LicenseId { get { lock (sync) return current?.LicenseId; } }
        const string Product = "calronia", Release = "desktop-1";
        /// <summary>
        /// Size cap, in bytes, for license files read from disk and for signed envelopes.
        /// </summary>
        const int MaximumBytes = 8192;
        /// <summary>
        /// Request body for activation and renewal; the defaults are overwritten for schema-3
        /// proofs, and proof holds the device signature.
        /// </summary>
        [Serializable] sealed class Challenge
        {
            public int schema = 1;
            public string product = "calronia";
            public string release = "desktop-1";
            public string device;
            public string platform;
            public string modulus;
            public string nonce;
            public string issuedAt;
            public string terms;
            public string licenseId;
            public string activationId;
            public string proof;
            public int days;
        }
        /// <summary>
        /// Activation request; legacyFile carries an existing non-lease license file when one is
        /// held.
        /// </summary>
        [Serializable] sealed class Activation { public string code; public string token; public string legacyFile; public Challenge challenge; }
        /// <summary>
        /// Signed outer wrapper: Base64 payload JSON plus a Base64 signature over it.
        /// </summary>
        [Serializable] sealed class Envelope { public int schema; public string payload; public string signature; }
        /// <summary>
        /// Status query body; the service must echo nonce in its signed reply.
        /// </summary>
        [Serializable] sealed class StatusRequest
        {
            public string licenseId;
            public string activationId;
            public string device;
            public string nonce;
        }
        const string FileName = "CalroNia.calronia-license";
        /// <summary>
        /// Fixed UTC format used for every timestamp written and parsed here.
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
        internal const string TermsVersion = "2026-12-13.1";
        /// <summary>
        /// Derives this computer's identity as the lowercase hex SHA-256 of a prefix, the platform
        /// name and the system device identifier; non-desktop platforms and an unavailable
        /// identifier throw, so no instance exists without a device hash.
        /// </summary>
        public CalroNiaLicense()
        {
            var device = SystemInfo.deviceUniqueIdentifier;
            if (string.IsNullOrWhiteSpace(device) || device == "n/a") throw new InvalidOperationException("Система не предоставила идентификатор компьютера.");
            string platform;
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer: platform = "Windows"; break;
                case RuntimePlatform.OSXPlayer: platform = "macOS"; break;
                case RuntimePlatform.LinuxPlayer: platform = "Linux"; break;
                default: throw new PlatformNotSupportedException("Активация доступна в настольной сборке CalroNia.");
            }
            using (var sha = SHA256.Create()) {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("CalroNia:desktop-1:" + platform + ":" + device));
                challenge = new Challenge { platform = platform, device = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant() };
                directory = Path.Combine(Application.persistentDataPath, "Licensing");
            }
        }
        string LicensePath => Path.Combine(directory, FileName);
        /// <summary>
        /// Renewal requests are produced for a held lease; otherwise a new activation request is
        /// produced.
        /// </summary>
        internal string RequestText(int days) => JsonUtility.ToJson(CreateProof(HasLease ? current : null, days), true);
        /// <summary>
        /// Loads the saved license and reports a status message; current is cleared first, so any
        /// failure leaves no activation loaded.
        /// </summary>
        public bool TryLoad(out string status)
        {
            lock (sync)
            {
                current = null;
                try
                {
                    var path = LicensePath;
                    if (!File.Exists(path)) { status = "Введите ключ или загрузите файл лицензии для этого компьютера."; return false; }
                    var loaded = VerifyLicense(ReadFile(path));
                    RequireActive(loaded);
                    // Assigned before the transfer and lease checks because both read current.
                    current = loaded;
                    if (TransferLocked) { status = TransferLockedMessage; return false; }
                    if (loaded.IsLease && !LeaseValid) { status = LeaseUnavailable; return false; }
                    status = "CalroNia активирован."; return true;
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException || failure is InvalidDataException)
                { status = failure.Message; return false; }
            }
        }
        /// <summary>
        /// Files over the size cap are rejected before reading; StreamReader drops a UTF-8 byte
        /// order mark.
        /// </summary>
        static string ReadFile(string path)
        {
            using (var input = File.OpenRead(path))
            {
                if (input.Length > MaximumBytes) throw new InvalidDataException("Слишком большой файл лицензии.");
                using (var reader = new StreamReader(input, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Imported files never re-anchor the lease clock, unlike fresh service replies.
        /// </summary>
        public void Import(string path) => Accept(ReadFile(path));
        /// <summary>
        /// Writes the signed request text to a fixed file in the licensing folder, replacing any
        /// earlier request.
        /// </summary>
        public string ExportRequest(int days)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "CalroNia.calronia-request");
            File.WriteAllText(path, RequestText(days), new UTF8Encoding(false));
            return path;
        }
        public void Accept(string text) => Accept(text, false);
        /// <summary>
        /// Verifies and stores a license: checks revocation, terms acceptance, downgrade, pending
        /// transfer and, for leases, expiry against the effective clock, then writes the file and
        /// only then makes it current.
        /// </summary>
        void Accept(string text, bool freshServerResponse)
        {
            var loaded = VerifyLicense(text);
            lock (sync)
            {
                RequireActive(loaded);
                var sameActivation = SameActivation(current, loaded);
                // Without accepted terms, only a lease replacing a lease of the same activation is
                // allowed.
                if (!TermsAccepted && !(sameActivation && current.IsLease && loaded.IsLease))
                    throw new InvalidDataException("Примите пользовательское соглашение для активации.");
                // A transfer-capable activation cannot be replaced by a non-capable file of the
                // same activation.
                if (sameActivation && current.TransferCapable && !loaded.TransferCapable)
                    throw new InvalidDataException("Нельзя заменить привязанную лицензию более старым файлом.");
                if (ReadTransferMarker(loaded) != null) throw new InvalidDataException(TransferLockedMessage);
                if (loaded.IsLease)
                {
                    // For the same activation a lease may only be replaced by one expiring no
                    // earlier.
                    if (current?.IsLease == true && current.ActivationId == loaded.ActivationId &&
                        loaded.ExpiresAt < current.ExpiresAt) throw new InvalidDataException("Уже сохранено разрешение с более поздним сроком.");
                    // Re-anchoring comes before the expiry check so a fresh reply is judged by its
                    // own issue time.
                    if (freshServerResponse) SetServerTime(loaded.IssuedAt);
                    if (leaseClockRollback || loaded.ExpiresAt <= EffectiveUtc || EffectiveUtc < loaded.IssuedAt)
                        throw new InvalidDataException(LeaseUnavailable);
                }
                else if (HasLease) throw new InvalidDataException("Для этого места требуется разрешение с ограниченным сроком.");
                WriteAtomic(LicensePath, text);
                current = loaded;
                confirmedRevocation = false;
                ConfirmedTransfer = false;
            }
        }
        /// <summary>
        /// Writes into a temp file in the same folder, then replaces or moves it over the target,
        /// so readers see the old or the new content; a leftover temp file is always deleted.
        /// </summary>
        void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(directory);
            var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        string RevocationPath(ActivationIdentity identity) =>
            Path.Combine(directory, "revoked-" + identity.LicenseId + "-" + identity.ActivationId + ".json");
        /// <summary>
        /// Throws if the activation is revoked: either cached in this session or recorded in a
        /// revocation note that verifies as a signed inactive status for the same IDs.
        /// </summary>
        void RequireActive(ActivationIdentity identity)
        {
            if (!revoked.Contains(identity.ActivationId))
            {
                var path = RevocationPath(identity);
                if (!File.Exists(path)) return;
                try { if (VerifyStatus(ReadFile(path), identity, null)) return; }
                catch (InvalidDataException) { return; } // Never trust a forged or corrupt local note.
                revoked.Add(identity.ActivationId);
            }
            throw new InvalidDataException("Эта активация отозвана. Введите действующий ключ или загрузите новый файл лицензии.");
        }
        /// <summary>
        /// Schema-3 claims are leases; anything else is read as a schema-1 license, which must not
        /// contain an active claim, so a signed status reply cannot be loaded as a license.
        /// </summary>
        ActivationIdentity VerifyLicense(string text)
        {
            var claims = VerifyEnvelope(text);
            var kind = Claim(claims, "kind", "string");
            var issued = Claim(claims, "issuedAt", "string");
            if (Claim(claims, "schema", "number") == "3") return VerifyLease(claims, kind, issued);
            if ((claims.ContainsKey("kind") && kind != "license") || claims.ContainsKey("active") ||
                !DateTimeOffset.TryParseExact(issued, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out _))
                throw new InvalidDataException("Файл не содержит действительной лицензии CalroNia.");
            VerifyDeviceModulus(claims, false);
            var identity = ReadIdentity(claims, "1");
            // A schema-1 license with a bound modulus is transfer-capable.
            identity.TransferCapable = claims.ContainsKey("modulus");
            return identity;
        }
        /// <summary>
        /// Checks schema, product, release, the fixed key ID, canonical GUID IDs and this
        /// computer's device hash; the ID mismatch is reported before the device mismatch.
        /// </summary>
        ActivationIdentity ReadIdentity(Dictionary<string, (string Type, string Value)> claims, string schema)
        {
            var license = new ActivationIdentity { LicenseId = Claim(claims, "licenseId", "string"), ActivationId = Claim(claims, "activationId", "string") };
            if (Claim(claims, "schema", "number") != schema ||
                Claim(claims, "product", "string") != Product || Claim(claims, "release", "string") != Release ||
                Claim(claims, "keyId", "string") != "2ef3c04810c8d893f36be5cd" ||
                !CanonicalId(license.LicenseId) || !CanonicalId(license.ActivationId)) throw new InvalidDataException("Файл выпущен для другой версии CalroNia.");
            if (Claim(claims, "device", "string") != challenge.device)
                throw new InvalidDataException("Файл выдан для другого компьютера.");
            return license;
        }
        bool VerifyStatus(string text, ActivationIdentity expected, string nonce) =>
            VerifyStatus(text, expected, nonce, out _);

        /// <summary>
        /// Reads a schema-2 activation-status envelope for the expected IDs and returns whether it
        /// reports active; a mismatched nonce, kind or non-boolean active throws.
        /// </summary>
        bool VerifyStatus(string text, ActivationIdentity expected, string nonce,
                          out Dictionary<string, (string Type, string Value)> claims)
        {
            claims = VerifyEnvelope(text);
            var actual = ReadIdentity(claims, "2");
            var active = Claim(claims, "active", "boolean");
            var statusNonce = Claim(claims, "nonce", "string");
            if (Claim(claims, "kind", "string") != "activation-status" || actual.LicenseId != expected.LicenseId ||
                actual.ActivationId != expected.ActivationId || !IsNonce(statusNonce)
                || (nonce != null && statusNonce != nonce) || (active != "true" && active != "false"))
                throw new InvalidDataException("Сервис не подтвердил статус этой активации.");
            return active == "true";
        }
        /// <summary>
        /// Accepts only lowercase hyphenated GUIDs, because the parsed value is reformatted and
        /// compared; uppercase or braced forms fail.
        /// </summary>
        static bool CanonicalId(string value) =>
            Guid.TryParseExact(value, "D", out var parsed) && parsed.ToString("D") == value;
        /// <summary>
        /// Matches NewNonce output: exactly 32 lowercase hex characters.
        /// </summary>
        static bool IsNonce(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (var c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
        /// <summary>
        /// Returns null when the claim is absent or has another JSON type; a schema sent as the
        /// string "3" does not equal the number 3.
        /// </summary>
        static string Claim(Dictionary<string, (string Type, string Value)> claims, string name, string type) =>
            claims.TryGetValue(name, out var claim) && claim.Type == type ? claim.Value : null;
        /// <summary>
        /// Checks size, envelope schema 1 and a 384-byte RSA SHA-256 PKCS#1 signature against the
        /// embedded public key, then parses the payload as a flat JSON object into name, type and
        /// text; nested values, duplicate names and trailing content are rejected.
        /// </summary>
        static Dictionary<string, (string Type, string Value)> VerifyEnvelope(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > MaximumBytes)
                throw new InvalidDataException("Подписанный файл пуст или повреждён.");
            try
            {
                var envelope = JsonUtility.FromJson<Envelope>(text);
                if (envelope == null || envelope.schema != 1) throw new FormatException();
                var payload = Convert.FromBase64String(envelope.payload ?? "");
                var signature = Convert.FromBase64String(envelope.signature ?? "");
                if (payload.Length == 0 || signature.Length != 384) throw new FormatException();
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String("kvc/mMyGbJBFIh/qe+6sp/DP8uLQXp7c2bSckPrveaGZYhCmYyHyHw3h5d0JyFiZXIz2TOkYvNRBsUQuKHS3rAlIhIt/FhBegHUrEpT7lIA/28/dXFwCORRvgygCNzMyxZOfnXgHGC30WHC0cb2K6/BaulgRh80FQd/ya4IahgYsyXODS4b8kIAZ/7q7dcsB/KXGNX02XUg/jnCP/9X4za3hVwnbEX1Q1A7qI0WlNXbI/EnYE9etnpUVk3anqf/Ek2lwR7/Z+6lMCNk+zfORIvYO9OP+2ysx1HRuPpudv2Jd9H+g5E92KkPLo2OA2q36FkufzJsGATkDgCOJBpeLPQlCy/YH78OTZ18ieRQtKUZocGXPuQ2q//zPAcbKpRPP2nEjf5IJKvUPiSFk+S9v89B91CDX/e2UOP4DJxaIdMeh17X8Za61cvAKVsa1eUJYxpamIaXkcICQ43rAOgDIGzQmOrv6bVmFDuFmzqzEeG30Va8Ok316AagMjprSJ7e7"),
                        Exponent = Convert.FromBase64String("AQAB")
                    });
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new CryptographicException();
                    var claims = new Dictionary<string, (string Type, string Value)>(StringComparer.Ordinal);
                    using (var json = JsonReaderWriterFactory.CreateJsonReader(payload, XmlDictionaryReaderQuotas.Max))
                    {
                        json.MoveToContent();
                        // The JSON reader maps JSON to XML elements with a type attribute; only an
                        // object root is accepted.
                        if (json.GetAttribute("type") != "object") throw new FormatException();
                        var wasEmpty = json.IsEmptyElement;
                        json.ReadStartElement();
                        if (!wasEmpty)
                        {
                            while (json.MoveToContent() == XmlNodeType.Element)
                            {
                                // The item attribute holds the real name when a JSON key is not a
                                // valid XML element name.
                                var name = json.GetAttribute("item") ?? json.LocalName;
                                var type = json.GetAttribute("type");
                                if (type == "object" || type == "array" || claims.ContainsKey(name)) throw new FormatException();
                                claims.Add(name, (type, json.ReadElementContentAsString()));
                            }
                            json.ReadEndElement();
                        }
                        if (json.MoveToContent() != XmlNodeType.None) throw new FormatException();
                    }
                    return claims;
                }
            }
            catch (Exception failure) when (failure is FormatException || failure is CryptographicException
                || failure is ArgumentException || failure is XmlException)
            { throw new InvalidDataException("Подпись или содержимое файла недействительны."); }
        }
        /// <summary>
        /// The licensing service; the setting CALRONIA_LICENSE_SERVICE points the client at another
        /// address, such as a service on this machine.
        /// </summary>
        public static Uri Service() => new Uri(Environment.GetEnvironmentVariable("CALRONIA_LICENSE_SERVICE") is { Length: > 0 } address ? address : "https://license.calronia.example/");
        /// <summary>
        /// Asks the service for a signed status; returns false only when a nonce-matched signed
        /// reply reports this activation inactive and no activation remains current. Network
        /// errors, timeouts, non-success replies and bad signatures return true, while the caller's
        /// own cancellation propagates.
        /// </summary>
        public async Task<bool> CheckStatusAsync(CancellationToken cancellation)
        {
            ActivationIdentity license;
            lock (sync) license = current;
            if (license == null) return true;
            var nonce = NewNonce();
            var payload = JsonUtility.ToJson(new StatusRequest
            {
                licenseId = license.LicenseId,
                activationId = license.ActivationId,
                device = challenge.device,
                nonce = nonce
            });
            var service = Service();
            try
            {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = !service.IsLoopback })
                using (var client = new HttpClient(handler) { MaxResponseContentBufferSize = MaximumBytes })
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(4));
                    using (var data = new StringContent(payload, Encoding.UTF8, "application/json"))
                    using (var result = await client.PostAsync(new Uri(service, "api/v1/status"), data, timeout.Token))
                    {
                        if (!result.IsSuccessStatusCode) return true;
                        var text = await result.Content.ReadAsStringAsync();
                        cancellation.ThrowIfCancellationRequested();
                        if (VerifyStatus(text, license, nonce)) return true;
                        lock (sync)
                        {
                            RecordRevocation(license, text);
                            // After recording, current is null when it was the revoked activation,
                            // so the result is false; a different activation loaded meanwhile
                            // keeps true.
                            return current != null;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return true; }
            catch (Exception failure) when (failure is HttpRequestException || failure is IOException || failure is InvalidDataException)
            { return true; }
        }
        /// <summary>
        /// 16 random bytes as 32 lowercase hex characters.
        /// </summary>
        static string NewNonce()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Caches the revocation, saves the signed reply as a note for later loads (only logging a
        /// warning if that fails), and unloads the activation only if it is still current.
        /// </summary>
        void RecordRevocation(ActivationIdentity license, string response)
        {
            revoked.Add(license.ActivationId);
            try { WriteAtomic(RevocationPath(license), response); }
            catch (Exception logging) when (logging is IOException || logging is UnauthorizedAccessException)
            { UnityEngine.Debug.LogWarning("CalroNia: не удалось записать подтверждение отзыва активации."); }
            if (!SameActivation(current, license)) return;
            current = null;
            confirmedRevocation = true;
        }
        /// <summary>
        /// Reference equality: only the exact string returned by the last online validation counts
        /// as fresh; the same text from elsewhere does not re-anchor the lease clock.
        /// </summary>
        internal void AcceptActivationResponse(string text) => Accept(text, ReferenceEquals(text, freshActivation));
        /// <summary>
        /// Requests a new activation for the key; an existing non-lease license file is sent along
        /// as legacyFile.
        /// </summary>
        public async Task<string> ActivateOnline(string key, CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("Введите ключ активации из заказа.");
            var proof = CreateProof(null, 1);
            var token = RequireAccount();
            var legacyFile = current != null && !HasLease ? ReadFile(LicensePath) : null;
            var source = await RequestOnline(key, proof, cancellation, token, legacyFile);
            return ValidateActivationResponse(source, proof);
        }
        /// <summary>
        /// The reply must echo this proof's nonce and device modulus before it is remembered as the
        /// fresh reply.
        /// </summary>
        string ValidateActivationResponse(string response, Challenge proof)
        {
            var claims = VerifyEnvelope(response);
            if (Claim(claims, "nonce", "string") != proof.nonce ||
                Claim(claims, "modulus", "string") != proof.modulus)
                throw new InvalidDataException("Ответ активации не соответствует запросу.");
            freshActivation = response;
            return response;
        }
        /// <summary>
        /// An empty key is allowed only for a renewal proof that already names a license; keys over
        /// 80 characters are rejected before sending.
        /// </summary>
        Task<string> RequestOnline(string key, Challenge requestChallenge, CancellationToken cancellation,
            string account = null, string legacyFile = null)
        {
            if (key.Length > 80 || (string.IsNullOrWhiteSpace(key) && string.IsNullOrEmpty(requestChallenge.licenseId)))
                throw new InvalidDataException("Введите ключ активации из заказа.");
            return PostJson("api/v1/activate",
                new Activation { code = key.Trim(), challenge = requestChallenge, token = account, legacyFile = legacyFile },
                "Сервис активации временно недоступен.", cancellation, true);
        }
    }
}
