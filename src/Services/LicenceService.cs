using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DralaFen.App.Services
{
    /// <summary>
    /// Verifies <c>machine.lic</c>, the signed Keygen machine file that proves this PC holds a
    /// licence, and runs the online validate / activate / check-out sequence that renews it.
    ///
    /// The file's ciphertext is encrypted with AES-256-GCM using a key derived as
    /// <c>SHA-256(licenceKey + machineFingerprint)</c>, and signed with the Keygen account key
    /// using Ed25519 over <c>"machine/" + enc</c> (<c>alg: "aes-256-gcm+ed25519"</c>). The
    /// signature is checked before the AES key is even derived, and GCM authentication is the
    /// second, independent check.
    /// </summary>
    public sealed class LicenceService
    {
        /// <summary>
        /// The Keygen account Ed25519 public key, hex-encoded.
        /// Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters takes the raw 32-byte key.
        /// </summary>
        private const string AccountPublicKeyHex =
            "3494c3ddab980782aaf3af2ad69061990db0c2cae1aaaa7b99ed6bcab1132441";

        /// <summary>Envelope algorithm tag this verifier understands.</summary>
        private const string RequiredAlg = "aes-256-gcm+ed25519";

        /// <summary>Prepended to the envelope's <c>enc</c> value inside the byte range that is signed.</summary>
        private const string SignaturePrefix = "machine/";

        /// <summary>The file the machine-file lease lives in, under the data directory.</summary>
        private const string MachineFileName = "machine.lic";

        /// <summary>
        /// The Windows machine GUID (HKLM), the source of the fingerprint.
        /// </summary>
        private const string CryptographyKeyPath = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValueName = "MachineGuid";

        private const string ApiBase = "https://api.keygen.sh/v1/accounts/YOUR_KEYGEN_ACCOUNT_ID";
        private const string AuthScheme = "License";
        private const string JsonApiMediaType = "application/vnd.api+json";
        private const string PlainJsonMediaType = "application/json";

        /// <summary>The check-out TTL asked for: 30 days.</summary>
        private const long DesiredTtlSeconds = 2592000L;

        /// <summary>Keygen's minimum check-out TTL: one hour.</summary>
        private const long MinimumTtlSeconds = 3600L;

        private const string LicenceLogFileName = "licence.log";

        // Because the log is APPENDED to over the machine's lifetime, it cannot be left to grow
        // without bound. Capped by line count first and byte size second, trimmed oldest-first.
        private const int LicenceLogMaxLines = 1000;
        private const long LicenceLogMaxBytes = 1L * 1024 * 1024; // 1 MiB

        /// <summary>
        /// Absolute path of the machine file under the per-machine data directory.
        /// </summary>
        public static string MachineFilePath => Path.Combine(AppSettingsService.DataDirectory, MachineFileName);

        /// <summary>Absolute path of the licence log under the per-machine data directory.</summary>
        public static string LicenceLogPath => Path.Combine(AppSettingsService.DataDirectory, LicenceLogFileName);

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SequenceBudget = TimeSpan.FromSeconds(10);
        private static readonly HttpClient Http = new HttpClient { Timeout = RequestTimeout };

        // The log is appended to by more than one caller and trimmed after each append. One gate
        // serialises the trim and the append together; ReadAllLines then AppendAllText,
        // non-atomically, would otherwise race.
        private static readonly object LicenceLogGate = new object();

        /// <summary>Whether the verdict computed at startup unlocks the app.</summary>
        public bool IsLicenceValid() => IsVerdictValid(App.StartupLicenceVerdict);

        /// <summary>
        /// Whether a verdict unlocks the app: a missing verdict or a Valid one passes, every other
        /// state is refused.
        /// </summary>
        public static bool IsVerdictValid(LicenceVerdict verdict) => verdict is null or { State: LicenceState.Valid };

        /// <summary>
        /// Whether maxSlots carries a real value read from the licence, and is therefore safe to
        /// display or to compare against a seat count. Only a valid verdict qualifies.
        /// </summary>
        public static bool MaxSlotsUsable(LicenceVerdict verdict) => verdict.MaxSlotsWasRead && IsVerdictValid(verdict);

        /// <summary>
        /// Verifies <paramref name="licenceKey"/> against the file at <see cref="MachineFilePath"/>.
        /// Never throws: every failure is reported as a <see cref="LicenceVerdict"/> with a non-Valid
        /// state.
        /// </summary>
        public LicenceVerdict Verify(string licenceKey)
        {
            try
            {
                return VerifyCore(licenceKey); // exceptions swallowed: log-and-report, never throw
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE] Unexpected verification fault: {ex.GetType().Name}: {ex.Message}");
                return new LicenceVerdict { State = LicenceState.FileUnreadable, Detail = $"unexpected fault: {ex.GetType().Name}" };
            }
        }

        /// <summary>Verification pipeline, in order. Parse/IO failures propagate to the caller's catch-all.</summary>
        private LicenceVerdict VerifyCore(string licenceKey)
        {
            // 1. Input checks. The key is never logged, here or anywhere else.
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                return Fail(LicenceState.NoKey, "no licence key in settings.json");
            }

            var path = MachineFilePath;
            if (!File.Exists(path))
            {
                return Fail(LicenceState.NoFile, $"no machine file at {path}"); // step 2
            }

            string raw;
            try
            {
                raw = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                return Fail(LicenceState.FileUnreadable, $"read failed: {ex.GetType().Name}: {ex.Message}");
            }

            // A missing alg passes this step and is refused by the algorithm check that follows,
            // with its own message.
            if (!TryParseEnvelope(raw, out var alg, out var enc, out var sig, out var envelopeError))
            {
                return Fail(LicenceState.FileUnreadable, envelopeError); // step 1
            }

            // The algorithm tag is compared ordinally. Any other value, an empty one included, is
            // refused before the signature is checked.
            if (!string.Equals(alg, RequiredAlg, StringComparison.Ordinal))
            {
                return Fail(LicenceState.FileUnreadable, $"alg is '{alg}', expected '{RequiredAlg}'"); // step 1
            }

            // Step 3: check the Ed25519 signature before ever deriving a key or decrypting
            // anything.
            if (!VerifySignature(enc, sig, out var signatureError))
            {
                return Fail(LicenceState.SignatureInvalid, signatureError); // step 3
            }

            // Steps 4-5: derive the AES key from key+fingerprint, then decrypt. A wrong licence
            // key or a cloned machine both fail here, as GCM authentication failure.
            var fingerprint = ComputeFingerprint();
            // Without the machine GUID no AES key can be derived. This is reported as
            // DecryptFailed rather than as a missing file.
            if (fingerprint is null)
            {
                return Fail(LicenceState.DecryptFailed, "fingerprint unavailable — cannot derive the AES key");
            }

            if (!TryDecrypt(enc, licenceKey, fingerprint, out var plaintext, out var decryptError))
            {
                return Fail(LicenceState.DecryptFailed, decryptError); // step 5
            }

            return Evaluate(plaintext);
        }

        /// <summary>
        /// Splits the base64-of-JSON envelope into its three fields (verification step 1).
        /// Missing markers, malformed base64/JSON, or a missing <c>enc</c>/<c>sig</c> all return
        /// false with a specific reason.
        /// </summary>
        private static bool TryParseEnvelope(string raw, out string alg, out string enc, out string sig, out string error)
        {
            alg = enc = sig = "";
            error = "";

            const string beginMarker = "-----BEGIN MACHINE FILE-----";
            const string endMarker = "-----END MACHINE FILE-----";

            var start = raw.IndexOf(beginMarker, StringComparison.Ordinal);
            var end = raw.IndexOf(endMarker, StringComparison.Ordinal);
            // Both markers must be present, with END after BEGIN. A file holding only one marker,
            // or the two in reverse order, is refused.
            if (start < 0 || end < 0 || end <= start)
            {
                error = "BEGIN/END MACHINE FILE markers not found";
                return false;
            }

            // The body between the markers is line-wrapped base64 with arbitrary whitespace; strip
            // all of it before decoding.
            var body = raw.Substring(start + beginMarker.Length, end - (start + beginMarker.Length));
            var base64 = new StringBuilder(body.Length);
            foreach (var c in body)
            {
                // Line breaks and any other whitespace inside the base64 body are dropped. Other
                // stray characters stay in and make the decode fail.
                if (!char.IsWhiteSpace(c)) base64.Append(c);
            }

            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(base64.ToString());
            }
            catch (FormatException fe)
            {
                error = $"envelope base64 invalid: {fe.Message}";
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(decoded);
                var root = doc.RootElement;
                // A present but non-string value makes GetString throw InvalidOperationException.
                // That is not a JsonException, so it is not caught here and reaches Verify's
                // catch-all as an unexpected fault.
                alg = root.TryGetProperty("alg", out var a) ? a.GetString() ?? "" : "";
                enc = root.TryGetProperty("enc", out var e) ? e.GetString() ?? "" : "";
                sig = root.TryGetProperty("sig", out var s) ? s.GetString() ?? "" : "";
            }
            catch (JsonException je)
            {
                error = $"envelope JSON invalid: {je.Message}";
                return false;
            }

            // A missing alg is allowed (the caller reports it as FileUnreadable with a specific
            // message); a missing enc or sig is not.
            if (enc.Length == 0 || sig.Length == 0)
            {
                // Only the lengths of enc and sig are logged, never their contents.
                error = $"envelope missing enc/sig (alg='{alg}', enc={enc.Length} chars, sig={sig.Length} chars)";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ed25519-verifies the Keygen signature over the literal bytes <c>"machine/" + enc</c>
        /// using the pinned account public key (verification step 3).
        /// </summary>
        private static bool VerifySignature(string enc, string sig, out string error)
        {
            error = "";
            try
            {
                // The pinned public key must decode to the raw 32-byte Ed25519 key. A bad hex
                // string throws, and the catch below reports that as a signature failure.
                byte[] publicKeyBytes = Convert.FromHexString(AccountPublicKeyHex);
                byte[] sigBytes = Convert.FromBase64String(sig); // NOT urlsafe: + and / present, = padding
                // An Ed25519 signature is always 64 bytes. Any other length is refused here,
                // before the verifier runs.
                if (sigBytes.Length != 64)
                {
                    error = $"signature is {sigBytes.Length} bytes, expected 64";
                    return false;
                }

                // The signature covers the literal prefixed string, not the decoded ciphertext or
                // the raw JSON bytes.
                byte[] signedBytes = Encoding.UTF8.GetBytes(SignaturePrefix + enc);

                var param = new Ed25519PublicKeyParameters(publicKeyBytes);
                var verifier = new Ed25519Signer();
                verifier.Init(false, param);
                verifier.BlockUpdate(signedBytes, 0, signedBytes.Length);
                if (verifier.VerifySignature(sigBytes))
                {
                    return true;
                }

                error = "Ed25519 verification returned false";
                return false;
            }
            catch (Exception ex)
            {
                error = $"signature check threw: {ex.GetType().Name}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// AES-256-GCM decrypts <c>enc</c> (<c>ciphertext.iv.tag</c>, three base64 fields split on '.')
        /// using key = SHA-256(licenceKey + fingerprint) (verification steps 4-5). The tag size is
        /// fixed at 16 bytes.
        /// </summary>
        private static bool TryDecrypt(string enc, string licenceKey, string fingerprint, out byte[] plaintext, out string error)
        {
            plaintext = Array.Empty<byte>();
            error = "";

            if (!AesGcm.IsSupported)
            {
                error = "AES-GCM is not supported on this platform";
                return false;
            }

            // enc must be exactly three dot-separated base64 fields, in the order ciphertext, iv,
            // tag. An extra or missing dot is refused before any decoding.
            var parts = enc.Split('.');
            if (parts.Length != 3)
            {
                error = $"enc has {parts.Length} dot-delimited parts, expected 3 (ciphertext.iv.tag)";
                return false;
            }

            byte[] ciphertext, iv, tag;
            try
            {
                ciphertext = Convert.FromBase64String(parts[0]);
                iv = Convert.FromBase64String(parts[1]);
                tag = Convert.FromBase64String(parts[2]);
            }
            catch (FormatException fe)
            {
                error = $"enc base64 invalid: {fe.Message}";
                return false;
            }

            // Key derivation is exact: no trailing newline, no delimiter, UTF-8.
            var keyMaterial = licenceKey + fingerprint;
            // SHA-256 always yields 32 bytes, which is exactly an AES-256 key. The text hashed is
            // the licence key followed directly by the 64-character lower-case hex fingerprint.
            // Any change to either part, or to the encoding, gives a different key and GCM
            // authentication fails.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial));

            // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
            var output = new byte[ciphertext.Length];
            try
            {
                // The tag size is fixed at 16 bytes.
                using var aes = new AesGcm(key, 16);
                aes.Decrypt(iv, ciphertext, tag, output);
            }
            catch (CryptographicException ce)
            {
                error = $"AES-GCM decrypt failed: {ce.Message} (iv={iv.Length}B, tag={tag.Length}B, ct={ciphertext.Length}B)";
                return false;
            }

            plaintext = output;
            return true;
        }

        /// <summary>
        /// Reads the decrypted payload and decides Valid / ClockInvalid / LicenceSuspended /
        /// LicenceExpired / LeaseExpired (verification steps 6-7).
        ///
        /// The LEASE expiry is the payload's meta.expiry. The licence's own expiry, status, caps
        /// and policy come from the licence object in the payload's <c>included</c> array.
        /// </summary>
        private static LicenceVerdict Evaluate(byte[] plaintext)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(plaintext);
            }
            catch (JsonException je)
            {
                return Fail(LicenceState.FileUnreadable, $"decrypted payload is not JSON: {je.Message}");
            }

            using (doc)
            {
                var root = doc.RootElement;

                // Signed: covered by the Ed25519 signature over "machine/" + enc (meta lives
                // inside enc).
                DateTimeOffset? issued = null;
                DateTimeOffset? fileExpiry = null;
                if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    issued = ReadDate(meta, "issued");
                    fileExpiry = ReadDate(meta, "expiry");     // the lease
                }

                DateTimeOffset? licenceExpiry = null;
                string status = "";
                bool suspended = false;
                // 100 is used only when the licence carries no positive integer maxSlots.
                // MaxSlotsWasRead stays false in that case, so MaxSlotsUsable refuses the value.
                int maxSlots = 100;
                bool maxSlotsRead = false;
                string policyId = null;
                int? maxMachines = null;
                int? machinesInUse = null;
                bool autoRenew = false;

                if (FindIncludedLicence(root) is { } included)
                {
                    // The policy the licence rides on.
                    if (included.TryGetProperty("relationships", out var rels)
                        && rels.ValueKind == JsonValueKind.Object
                        && rels.TryGetProperty("policy", out var pol)
                        && pol.ValueKind == JsonValueKind.Object
                        && pol.TryGetProperty("data", out var polData)
                        && polData.ValueKind == JsonValueKind.Object
                        && polData.TryGetProperty("id", out var polId)
                        && polId.ValueKind == JsonValueKind.String)
                    {
                        policyId = polId.GetString();
                    }

                    // Keygen's own machine count for the licence.
                    if (included.TryGetProperty("relationships", out var machinesRels)
                        && machinesRels.ValueKind == JsonValueKind.Object
                        && machinesRels.TryGetProperty("machines", out var machinesRel)
                        && machinesRel.ValueKind == JsonValueKind.Object
                        && machinesRel.TryGetProperty("meta", out var machinesMeta)
                        && machinesMeta.ValueKind == JsonValueKind.Object
                        && machinesMeta.TryGetProperty("count", out var machinesCount)
                        && machinesCount.TryGetInt32(out var machinesCountValue)
                        && machinesCountValue >= 0)
                    {
                        machinesInUse = machinesCountValue;
                    }

                    if (included.TryGetProperty("attributes", out var licAttrs)
                        && licAttrs.ValueKind == JsonValueKind.Object)
                    {
                        licenceExpiry = ReadDate(licAttrs, "expiry"); // the licence's own expiry, never the file's lease
                        status = licAttrs.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String
                            ? st.GetString() ?? "" : "";
                        // Only a JSON true counts as suspended. A string "true", a number or a
                        // missing flag all read as not suspended.
                        suspended = licAttrs.TryGetProperty("suspended", out var susp) && susp.ValueKind == JsonValueKind.True;
                        if (licAttrs.TryGetProperty("metadata", out var licMetadata)
                            && licMetadata.ValueKind == JsonValueKind.Object)
                        {
                            if (licMetadata.TryGetProperty("maxSlots", out var licMaxSlots)
                                && licMaxSlots.TryGetInt32(out var licMaxSlotsValue)
                                && licMaxSlotsValue > 0)
                            {
                                maxSlots = licMaxSlotsValue;
                                maxSlotsRead = true;
                            }

                            // Only a JSON true enables auto-renew. Any other value or kind reads
                            // as false.
                            autoRenew = licMetadata.TryGetProperty("autoRenew", out var ar)
                                        && ar.ValueKind == JsonValueKind.True;
                        }

                        // Keygen's own seat cap. A genuine cap is ≥ 1, so 0 or less is never
                        // read as a cap.
                        if (licAttrs.TryGetProperty("maxMachines", out var licMaxMachines)
                            && licMaxMachines.TryGetInt32(out var licMaxMachinesValue)
                            && licMaxMachinesValue > 0)
                        {
                            maxMachines = licMaxMachinesValue;
                        }
                    }
                }

                if (!maxSlotsRead)
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[LICENCE-SLOTS] ⚠ maxSlots NOT read from the licence " +
                        $"(includedLicence={(FindIncludedLicence(root) is { } ? "present" : "absent")}) — " +
                        $"FALLING BACK to 100. The cap in force is not the licence's.");
                }

                string machineId = null;
                if (root.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("id", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String)
                {
                    machineId = idElement.GetString();
                }

                var now = DateTimeOffset.UtcNow;
                // The verdict's fields are filled before any state is chosen. Each refusal below
                // is built with `with`, so it keeps the machine id, expiries and caps.
                var verdict = new LicenceVerdict
                {
                    MachineId = machineId,
                    FileExpiry = fileExpiry,
                    LicenceExpiry = licenceExpiry,
                    FileDaysLeft = DaysUntil(fileExpiry, now),
                    LicenceDaysLeft = DaysUntil(licenceExpiry, now),
                    MaxSlots = maxSlots,
                    MaxSlotsWasRead = maxSlotsRead,
                    PolicyId = policyId,
                    MaxMachines = maxMachines,
                    MachinesInUse = machinesInUse,
                    AutoRenew = autoRenew,
                };

                // Step 6: an issue time more than 5 minutes ahead of now means the clock was set
                // back.
                if (issued is { } issued2 && issued2 > now.AddMinutes(5))
                {
                    return verdict with { State = LicenceState.ClockInvalid, Detail = $"issued {issued2:u} is in the future (now {now:u})" };
                }

                // Licence-level refusals: the suspended flag, or a dead status.
                if (suspended || IsDeadStatus(status))
                {
                    return verdict with { State = LicenceState.LicenceSuspended, Detail = $"status='{status}', suspended={suspended}" };
                }

                // Step 7: a licence that has itself expired is reported before the lease.
                if (licenceExpiry is { } licenceExpiry2 && licenceExpiry2 <= now)
                {
                    return verdict with { State = LicenceState.LicenceExpired, Detail = $"licence expired {licenceExpiry2:u}" };
                }

                // The offline lease has run out.
                if (fileExpiry is { } fileExpiry2 && fileExpiry2 <= now)
                {
                    return verdict with { State = LicenceState.LeaseExpired, Detail = $"offline lease expired {fileExpiry2:u}" };
                }

                return verdict with { State = LicenceState.Valid, Detail = $"status='{status}'" };
            }
        }

        /// <summary>
        /// The first element of the payload's <c>included</c> array whose type is
        /// <c>licenses</c>, or null when there is none.
        /// </summary>
        private static JsonElement? FindIncludedLicence(JsonElement root)
        {
            if (!root.TryGetProperty("included", out var included)
                || included.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var candidate in included.EnumerateArray())
            {
                if (candidate.TryGetProperty("type", out var ctype)
                    && ctype.ValueKind == JsonValueKind.String
                    && string.Equals(ctype.GetString(), "licenses", StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>Keygen's refusal words for a licence status.</summary>
        private static bool IsDeadStatus(string status)
            => status.Equals("SUSPENDED", StringComparison.OrdinalIgnoreCase)
               || status.Equals("REVOKED", StringComparison.OrdinalIgnoreCase)
               || status.Equals("BANNED", StringComparison.OrdinalIgnoreCase)
               || status.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase);

        /// <summary>ISO-8601 value of an optional string property → UTC, or null if absent / not a string / unparseable.</summary>
        private static DateTimeOffset? ReadDate(JsonElement parent, string name)
        {
            if (!parent.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // The invariant culture keeps parsing independent of the machine's locale.
            // AdjustToUniversal makes every result UTC, so the comparisons with UtcNow line up.
            return DateTimeOffset.TryParse(
                el.GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Rounded to two decimals, and negative once the date has passed. Example: 36 hours ahead
        /// gives 1.5.
        /// </summary>
        private static double? DaysUntil(DateTimeOffset? when, DateTimeOffset now)
            => when is not { } w ? null : Math.Round((w - now).TotalDays, 2);

        /// <summary>Terminal verdict: no file-derived fields can be read from a rejected or missing file.</summary>
        private static LicenceVerdict Fail(LicenceState state, string detail)
            => new() { State = state, Detail = detail };

        /// <summary>The outcome of one HTTP request. <see cref="Failure"/> is only meaningful when <see cref="Ok"/> is false.</summary>
        private readonly record struct ApiCall(bool Ok, System.Net.HttpStatusCode Status, string Body, OnlineLicenceState Failure, string Detail);

        /// <summary>Outcome of the reachability probe (<see cref="CanReachServiceAsync"/>).</summary>
        public enum ReachResult
        {
            /// <summary>Keygen answered.</summary>
            Reachable,

            /// <summary>No usable answer — network down, DNS, timeout, server error, throttling or quota.</summary>
            Unreachable,

            /// <summary>Keygen refused the licence key as a credential.</summary>
            Refused,
        }

        /// <summary>
        /// Deletes the machine file, so the next verification reports NoFile. Returns false when
        /// the delete failed.
        /// </summary>
        public static bool DeleteMachineFile()
        {
            try
            {
                var path = MachineFilePath;
                // A file that is already absent counts as success, because the next verification
                // reports NoFile either way.
                if (!File.Exists(path))
                {
                    System.Diagnostics.Trace.WriteLine($"[LICENCE] Machine file already absent at {path} — nothing to delete.");
                    return true;
                }

                File.Delete(path);
                System.Diagnostics.Trace.WriteLine($"[LICENCE] 🔓 Machine file DELETED at {path} — the offline lease is gone and the next verification will report NoFile.");
                return true;
            }
            catch (Exception ex)
            {
                // The lease survives a failed delete, so surface it rather than swallowing.
                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE] 🔴 Machine file delete FAILED: {ex.GetType().Name}: {ex.Message}. " +
                    $"The lease survives, so this launch is signed out but the next one will not be.");
                return false;
            }
        }

        /// <summary>SHA-256 of the HKLM machine GUID as lower-case hex; null when it is unavailable.</summary>
        public static string ComputeFingerprint()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(CryptographyKeyPath);
                // A missing key or a non-string value is handled the same way as an empty GUID.
                var machineGuid = key?.GetValue(MachineGuidValueName) as string;
                if (string.IsNullOrEmpty(machineGuid))
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] MachineGuid missing or empty — cannot compute a fingerprint");
                    return null;
                }

                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid));
                // Lower-case hex of a 32-byte hash is 64 characters. This exact text feeds the AES
                // key derivation, so changing its case or format would make every existing machine
                // file fail to decrypt.
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[LICENCE] Fingerprint computation failed: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs the online validate → activate (if needed) → check-out sequence once, writes the
        /// outcome to the licence log and records it with the app and the refusal markers.
        /// </summary>
        public async System.Threading.Tasks.Task<OnlineLicenceResult> RefreshOnlineAsync(
            string licenceKey, System.Threading.CancellationToken outerCt = default)
        {
            var started = System.Diagnostics.Stopwatch.StartNew();
            var outcome = await RunOnlineSequenceAsync(licenceKey, outerCt);
            // Elapsed time covers the whole sequence, including every retry-free round trip, but
            // not the logging below.
            var result = outcome with { ElapsedMs = started.ElapsedMilliseconds };

            AppendLicenceLog(FormatLogLine(result));
            App.RecordOnlineResult(result);

            // Only these four states touch the refusal markers. Network, quota and throttling
            // outcomes leave the markers exactly as they were.
            switch (result.State)
            {
                case OnlineLicenceState.SeatLimitReached:
                    SeatRefusalMarker.Record(result.LicenceId, result.ValidationCode);
                    break;
                case OnlineLicenceState.Valid:
                    SeatRefusalMarker.Clear("a check returned Valid");
                    LicenceRefusalMarker.ClearAll("a check returned Valid");
                    break;
                case OnlineLicenceState.LicenceSuspended:
                    LicenceRefusalMarker.RecordSuspended(result.LicenceId);
                    break;
                case OnlineLicenceState.KeyNotFound:
                    LicenceRefusalMarker.RecordNotFound(result.LicenceId);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Every machine Keygen holds on the licence, this one marked and listed first, then by
        /// latest check-out and creation.
        ///
        /// One unfiltered GET, not a fingerprint-scoped one: the point is to SEE the others.
        /// This machine is recognised by its own fingerprint, read locally. Bounded by the
        /// whole-sequence budget, and it never throws: any failure reads as unreachable.
        /// </summary>
        public async System.Threading.Tasks.Task<MachineListResult> ListMachinesAsync(
            string licenceKey, System.Threading.CancellationToken outerCt = default)
        {
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                return MachineListResult.Unreachable;
            }

            using var budget = CreateBudget(outerCt);
            var thisFingerprint = ComputeFingerprint();
            try
            {
                var response = await SendAsync(HttpMethod.Get, ApiBase + "/machines", licenceKey, JsonApiMediaType, null, budget.Token);
                if (!response.Ok)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE-NET] list machines failed: " + response.Detail);
                    return MachineListResult.Unreachable;
                }

                // A body that is not JSON throws JsonException, and the outer catch reports it as
                // unreachable.
                using var doc = JsonDocument.Parse(response.Body);
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                {
                    return MachineListResult.Unreachable;
                }

                var machines = new List<LicenceMachine>();
                foreach (var machine in data.EnumerateArray())
                {
                    if (machine.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
                    {
                        var fingerprint = ReadString(attrs, "fingerprint");
                        machines.Add(new LicenceMachine
                        {
                            Id = ReadString(machine, "id"),
                            Name = ReadString(attrs, "name"),
                            Fingerprint = fingerprint,
                            LastCheckOut = ReadDate(attrs, "lastCheckOut"),
                            Created = ReadDate(attrs, "created"),
                            IsThisMachine = thisFingerprint != null
                                            && string.Equals(fingerprint, thisFingerprint, StringComparison.OrdinalIgnoreCase),
                        });
                    }
                }

                // OrderByDescending on a bool puts this machine first. Missing dates become
                // MinValue, so machines never checked out or with no creation date sort last.
                var ordered = machines
                    .OrderByDescending(m => m.IsThisMachine)
                    .ThenByDescending(m => m.LastCheckOut ?? DateTimeOffset.MinValue)
                    .ThenByDescending(m => m.Created ?? DateTimeOffset.MinValue)
                    .ToList();

                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE-NET] list machines → {ordered.Count} machine(s), {ordered.Count(m => !m.LastCheckOut.HasValue)} with no check-out yet.");
                return new MachineListResult { Reached = true, Machines = ordered };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] list machines threw: {ex.GetType().Name}: {ex.Message}");
                return MachineListResult.Unreachable;
            }
        }

        /// <summary>
        /// A single fingerprint-scoped machine lookup, used only to tell whether Keygen can be
        /// reached with this key. Never throws.
        /// </summary>
        public async System.Threading.Tasks.Task<ReachResult> CanReachServiceAsync(
            string licenceKey, System.Threading.CancellationToken outerCt = default)
        {
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                return ReachResult.Unreachable;
            }

            var fingerprint = ComputeFingerprint();
            if (fingerprint is null)
            {
                return ReachResult.Unreachable;
            }

            using var budget = CreateBudget(outerCt);
            try
            {
                var response = await SendAsync(
                    HttpMethod.Get,
                    ApiBase + "/machines?fingerprint=" + Uri.EscapeDataString(fingerprint),
                    licenceKey, JsonApiMediaType, null, budget.Token);

                // Only a 401 or 403 reads as Refused. Throttling, quota exhaustion and server
                // errors all read as Unreachable.
                var reach = response.Ok
                    ? ReachResult.Reachable
                    : response.Failure == OnlineLicenceState.Refused ? ReachResult.Refused : ReachResult.Unreachable;
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] reachability probe → {reach}{(response.Ok ? "" : ": " + response.Detail)}");
                return reach;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] reachability probe threw: {ex.GetType().Name}: {ex.Message} → Unreachable");
                return ReachResult.Unreachable;
            }
        }

        /// <summary>
        /// Releases this machine's seat on the licence: finds the machine by its fingerprint and
        /// deactivates it. Every outcome is written to the licence log. Never throws.
        /// </summary>
        public async System.Threading.Tasks.Task<SignOutResult> SignOutThisDeviceAsync(
            string licenceKey, System.Threading.CancellationToken outerCt = default)
        {
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                return SignOutResult.NoKey;
            }

            var fingerprint = ComputeFingerprint();
            if (fingerprint is null)
            {
                AppendLicenceLog("SIGNOUT outcome=no-fingerprint (nothing changed)");
                return SignOutResult.Refused;
            }

            using var budget = CreateBudget(outerCt);
            try
            {
                var (machineId, stop) = await FindMachineIdAsync(licenceKey, fingerprint, budget.Token);
                if (stop is not null)
                {
                    // Refused is kept as Refused. Every other lookup failure, quota and throttling
                    // included, is reported as no network.
                    var failed = stop.State == OnlineLicenceState.Refused ? SignOutResult.Refused : SignOutResult.NoNetwork;
                    AppendLicenceLog($"SIGNOUT outcome=lookup-failed/{failed} ({stop.Detail}) — nothing changed");
                    return failed;
                }

                // An empty id and a missing match are treated alike: no seat is held, so there is
                // nothing to release.
                if (string.IsNullOrEmpty(machineId))
                {
                    AppendLicenceLog("SIGNOUT outcome=already-gone (no machine matches this fingerprint)");
                    return SignOutResult.AlreadyGone;
                }

                var deactivated = await DeactivateMachineAsync(licenceKey, machineId, budget.Token);
                // A 404 on delete still counts as released, because either way no seat is held for
                // this machine afterwards.
                var released = deactivated is DeactivateResult.Removed or DeactivateResult.AlreadyGone;
                AppendLicenceLog("SIGNOUT machine=" + machineId + " outcome=" + (released ? $"released ({deactivated})" : "refused — nothing changed"));
                return released ? SignOutResult.Released : SignOutResult.Refused;
            }
            catch (Exception ex)
            {
                AppendLicenceLog($"SIGNOUT outcome=threw ({ex.GetType().Name}: {ex.Message}) — nothing changed");
                return SignOutResult.NoNetwork;
            }
        }

        /// <summary>
        /// DELETE /machines/{id}: frees the machine's seat on the licence. A 404 means the machine
        /// was already gone and nothing was freed. Never throws.
        /// </summary>
        public async System.Threading.Tasks.Task<DeactivateResult> DeactivateMachineAsync(
            string licenceKey, string machineId, System.Threading.CancellationToken outerCt = default)
        {
            if (string.IsNullOrWhiteSpace(licenceKey) || string.IsNullOrWhiteSpace(machineId))
            {
                return DeactivateResult.Refused;
            }

            using var budget = CreateBudget(outerCt);
            try
            {
                var response = await SendAsync(
                    HttpMethod.Delete,
                    ApiBase + "/machines/" + Uri.EscapeDataString(machineId),
                    licenceKey, JsonApiMediaType, null, budget.Token);

                // Only a 404 maps to AlreadyGone. Any other non-Ok status is Refused.
                var result = response.Ok
                    ? DeactivateResult.Removed
                    : response.Status == System.Net.HttpStatusCode.NotFound ? DeactivateResult.AlreadyGone : DeactivateResult.Refused;

                var outcome = result switch
                {
                    DeactivateResult.Removed => "removed (a seat was freed)",
                    DeactivateResult.AlreadyGone => "already-gone (404 — no such machine, NOTHING was freed)",
                    _ => response.Detail,
                };
                AppendLicenceLog("DEACTIVATE machine=" + machineId + " outcome=" + outcome);
                return result;
            }
            catch (Exception ex)
            {
                AppendLicenceLog($"DEACTIVATE machine={machineId} outcome=failed ({ex.GetType().Name}: {ex.Message})");
                return DeactivateResult.Refused;
            }
        }

        /// <summary>
        /// Appends one timestamped line to the licence log, then trims the log. Never throws.
        /// </summary>
        public static void AppendLicenceLog(string message)
        {
            try
            {
                // The append and the trim share one lock, so a second writer cannot append between
                // the trim's read and its rewrite.
                lock (LicenceLogGate)
                {
                    // The data directory is created on demand, so the first log line can be
                    // written before anything else exists there.
                    Directory.CreateDirectory(AppSettingsService.DataDirectory);
                    File.AppendAllText(LicenceLogPath,
                        $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {message}{Environment.NewLine}");
                    TrimLicenceLog();
                }
            }
            catch (Exception ex)
            {
                // Never let logging break the caller — this runs on the licence write path.
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] licence log write failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// The whole online sequence for one run. A missing key or a missing fingerprint is a
        /// decline, not a failure.
        /// </summary>
        private static async System.Threading.Tasks.Task<OnlineLicenceResult> RunOnlineSequenceAsync(
            string licenceKey, System.Threading.CancellationToken outerCt)
        {
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                return new OnlineLicenceResult { Detail = "no licence key in settings.json" };
            }

            var fingerprint = ComputeFingerprint();
            if (fingerprint is null)
            {
                return new OnlineLicenceResult { Detail = "fingerprint unavailable — nothing to scope a validation to" };
            }

            using var budget = CreateBudget(outerCt);
            try
            {
                var (result, stop) = await ValidateAsync(licenceKey, fingerprint, budget.Token);
                if (stop is not null)
                {
                    return stop;
                }

                // Only these codes lead on to activation. VALID goes straight on to check-out,
                // every other listed code maps to a terminal state, and any code not listed here
                // is Refused.
                switch (result.ValidationCode)
                {
                    case "NO_MACHINES":
                    case "NO_MACHINE":
                    case "FINGERPRINT_SCOPE_MISMATCH":
                        (result, stop) = await ActivateAsync(licenceKey, fingerprint, result, budget.Token);
                        if (stop is not null)
                        {
                            return stop;
                        }
                        // The seat rung: this machine's seat is taken and re-sending the call
                        // cannot change it.
                        if (result.State == OnlineLicenceState.SeatLimitReached)
                        {
                            return result;
                        }
                        // The activation was refused for a reason other than the seat limit, so
                        // there is no machine to check out.
                        if (result.State == OnlineLicenceState.NotActivated)
                        {
                            return result;
                        }
                        break;

                    case "FINGERPRINT_SCOPE_REQUIRED":
                        // The body shape has regressed: the scope WAS sent.
                        System.Diagnostics.Trace.WriteLine("[LICENCE-NET] 🔴 FINGERPRINT_SCOPE_REQUIRED — the scope WAS sent, so the request body shape has regressed");
                        return result with
                        {
                            State = OnlineLicenceState.Refused,
                            Detail = "fingerprint scope rejected — request shape regressed",
                        };

                    case "EXPIRED":
                        return result with { State = OnlineLicenceState.LicenceExpired };

                    case "SUSPENDED":
                    case "BANNED":
                        return result with { State = OnlineLicenceState.LicenceSuspended };

                    case "NOT_FOUND":
                        return result with { State = OnlineLicenceState.KeyNotFound };

                    case "TOO_MANY_MACHINES":
                        return result with { State = OnlineLicenceState.SeatLimitReached };

                    case "VALID":
                        break;

                    default:
                        return result with { State = OnlineLicenceState.Refused };
                }

                string machineId;
                // Activation through FINGERPRINT_TAKEN, or a plain VALID result, may leave no
                // machine id. The fingerprint lookup fills it in before check-out.
                if (string.IsNullOrEmpty(result.MachineId))
                {
                    (machineId, stop) = await FindMachineIdAsync(licenceKey, fingerprint, budget.Token);
                    if (stop is not null)
                    {
                        return stop;
                    }
                    result = result with { MachineId = machineId };
                }

                // A lookup that completed but matched no machine ends the run here, before any TTL
                // is computed.
                if (string.IsNullOrEmpty(result.MachineId))
                {
                    return result with { State = OnlineLicenceState.NotActivated, Detail = "no machine on this licence matches this fingerprint" };
                }

                (var ttl, var ttlNote) = ClampTtl(result.LicenceExpiry);
                result = result with { TtlSeconds = ttl, TtlClamp = ttlNote };
                // A clamped TTL under one hour cannot be checked out. This returns Valid without a
                // check-out, so the machine file on disk stays as it was. Example: expiry 30
                // minutes away gives a TTL of 1800, which is under 3600, so the check-out is
                // skipped.
                if (ttl < MinimumTtlSeconds)
                {
                    return result with
                    {
                        State = OnlineLicenceState.Valid,
                        Detail = $"checkout skipped — clamped ttl {ttl}s is under Keygen's {MinimumTtlSeconds}s minimum",
                    };
                }

                (result, stop) = await CheckOutAsync(licenceKey, result, ttl, budget.Token);
                // A failed check-out returns its stop result, which carries the failure state.
                // Otherwise the check-out result is returned.
                return stop ?? result;
            }
            catch (Exception ex)
            {
                // This tells the two cancellations apart. It is true only when the 10-second
                // budget ran out while the caller had not cancelled; a per-request timeout or the
                // caller's own cancellation leaves it false.
                var budgetExpired = budget.IsCancellationRequested && !outerCt.IsCancellationRequested;
                return new OnlineLicenceResult
                {
                    State = OnlineLicenceState.NetworkUnavailable,
                    Detail = DescribeTransport(ex, budgetExpired),
                };
            }
        }

        /// <summary>
        /// POST /licenses/actions/validate-key with the fingerprint scope, sent without
        /// authorization; Accept and body are both vnd.api+json.
        /// </summary>
        private static async System.Threading.Tasks.Task<(OnlineLicenceResult Result, OnlineLicenceResult Stop)> ValidateAsync(
            string licenceKey, string fingerprint, System.Threading.CancellationToken ct)
        {
            var body = JsonSerializer.Serialize(new
            {
                meta = new
                {
                    key = licenceKey,
                    scope = new { fingerprint },
                },
            });

            // Validation passes a null key, so no Authorization header is sent. The licence key
            // travels only in the request body.
            var response = await SendAsync(HttpMethod.Post, ApiBase + "/licenses/actions/validate-key", null, JsonApiMediaType, body, ct);
            if (!response.Ok)
            {
                return (null, new OnlineLicenceResult { State = response.Failure, ValidationSent = true, Detail = response.Detail });
            }

            var result = new OnlineLicenceResult { ValidationSent = true };
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    result = result with
                    {
                        ValidationValid = meta.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True,
                        ValidationCode = ReadString(meta, "code"),
                    };
                }

                if (root.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("attributes", out var attrs)
                    && attrs.ValueKind == JsonValueKind.Object)
                {
                    result = result with
                    {
                        LicenceId = ReadString(data, "id"),
                        LicenceExpiry = ReadDate(attrs, "expiry"),
                        MaxSlots = attrs.TryGetProperty("metadata", out var metadata)
                                   && metadata.ValueKind == JsonValueKind.Object
                                   && metadata.TryGetProperty("maxSlots", out var ms)
                                    && ms.TryGetInt32(out var msValue)
                                    && msValue > 0 ? msValue : (int?)null,
                        PolicyId = data.TryGetProperty("relationships", out var rels)
                                   && rels.ValueKind == JsonValueKind.Object
                                   && rels.TryGetProperty("policy", out var pol)
                                   && pol.ValueKind == JsonValueKind.Object
                                   && pol.TryGetProperty("data", out var polData)
                                   && polData.ValueKind == JsonValueKind.Object
                                   && polData.TryGetProperty("id", out var polId)
                            ? polId.GetString() : null,
                    };
                }
            }
            catch (JsonException jx)
            {
                // A response that is not JSON is treated as unavailable rather than as a refusal,
                // so it is read like a transport problem.
                return (null, new OnlineLicenceResult { State = OnlineLicenceState.NetworkUnavailable, ValidationSent = true, Detail = $"validate response was not JSON: {jx.Message}" });
            }

            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE-NET] validate → valid={result.ValidationValid} code='{result.ValidationCode}' " +
                $"licence={result.LicenceId ?? "(none)"} expiry={result.LicenceExpiry?.ToString("u") ?? "(none)"} " +
                $"maxSlots={(result.MaxSlots is { } ? result.MaxSlots.ToString() : "(absent)")} " +
                $"policy={result.PolicyId ?? "(absent)"} plan={LicencePlan.DescribePolicy(result.PolicyId)}");

            return (result, null);
        }

        /// <summary>
        /// POST /machines: activates this machine on the licence validate returned.
        /// </summary>
        private static async System.Threading.Tasks.Task<(OnlineLicenceResult Result, OnlineLicenceResult Stop)> ActivateAsync(
            string licenceKey, string fingerprint, OnlineLicenceResult sofar, System.Threading.CancellationToken ct)
        {
            // Activation needs the licence id from validate. Without it nothing is posted.
            if (string.IsNullOrEmpty(sofar.LicenceId))
            {
                // Activating needs the licence id, and validate did not return one — no useful step to take.
                return (null, sofar with { State = OnlineLicenceState.Refused, ActivationStep = "skipped — validation returned no licence id" });
            }

            var body = JsonSerializer.Serialize(new
            {
                data = new
                {
                    type = "machines",
                    attributes = new { fingerprint, name = Environment.MachineName },
                    relationships = new { license = new { data = new { type = "licenses", id = sofar.LicenceId } } },
                },
            });

            var response = await SendAsync(HttpMethod.Post, ApiBase + "/machines", licenceKey, JsonApiMediaType, body, ct);
            if (!response.Ok)
            {
                // The failure state comes from the HTTP mapping, so quota exhaustion and
                // throttling during activation keep their own states.
                return (null, sofar with { State = response.Failure, ActivationStep = "failed: " + response.Detail });
            }

            // Only a 201 means a machine was created. Any other Ok status, including 422, falls
            // through and is judged by its error codes.
            if (response.Status == System.Net.HttpStatusCode.Created)
            {
                string machineId = null;
                try
                {
                    using var doc = JsonDocument.Parse(response.Body);
                    if (doc.RootElement.TryGetProperty("data", out var data))
                    {
                        machineId = ReadString(data, "id");
                    }
                }
                catch (JsonException)
                { }

                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] activate → created machine={machineId ?? "(id unreadable)"} name='{Environment.MachineName}'");
                // The machine id can be null when the body is unreadable. The caller then looks
                // the machine up by fingerprint before checking out.
                return (sofar with { State = OnlineLicenceState.Valid, ActivationStep = "activated", MachineId = machineId }, null);
            }

            // An unreadable error body yields no codes, and the refusal detail then falls back to
            // the HTTP status.
            var errorCodes = ReadErrorCodes(response.Body);

            // FINGERPRINT_TAKEN is NOT an error here: this machine is already on the licence.
            if (errorCodes.Contains("FINGERPRINT_TAKEN"))
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE-NET] activate → FINGERPRINT_TAKEN: this machine is already on the licence (normal path, treated as success)");
                return (sofar with { State = OnlineLicenceState.Valid, ActivationStep = "already activated" }, null);
            }

            // The licence is at its machine limit.
            if (errorCodes.Contains("MACHINE_LIMIT_EXCEEDED"))
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE-NET] activate → MACHINE_LIMIT_EXCEEDED with no FINGERPRINT_TAKEN: the licence is at maxMachines");
                return (sofar with { State = OnlineLicenceState.SeatLimitReached, ActivationStep = "refused — seat limit" }, null);
            }

            return (sofar with
            {
                State = OnlineLicenceState.NotActivated,
                ActivationStep = "refused: " + (errorCodes.Count > 0 ? string.Join('+', errorCodes) : response.Status.ToString()),
            }, null);
        }

        /// <summary>
        /// GET /machines?fingerprint= — needed as a fallback when the validate response does not
        /// carry the machine id, because check-out is a per-machine action.
        /// </summary>
        private static async System.Threading.Tasks.Task<(string MachineId, OnlineLicenceResult Stop)> FindMachineIdAsync(
            string licenceKey, string fingerprint, System.Threading.CancellationToken ct)
        {
            var response = await SendAsync(
                HttpMethod.Get,
                ApiBase + "/machines?fingerprint=" + Uri.EscapeDataString(fingerprint),
                licenceKey, JsonApiMediaType, null, ct);

            if (!response.Ok)
            {
                return (null, new OnlineLicenceResult { State = response.Failure, Detail = "machine lookup failed: " + response.Detail });
            }

            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var machine in data.EnumerateArray())
                    {
                        // The first machine listed wins. Its id reads as an empty string when it
                        // has none.
                        return (ReadString(machine, "id"), null);
                    }
                }
            }
            catch (JsonException jx)
            {
                return (null, new OnlineLicenceResult { State = OnlineLicenceState.NetworkUnavailable, Detail = "machine lookup response was not JSON: " + jx.Message });
            }

            // A successful lookup with no machines returns no id and no stop. Callers read that as
            // "not on this licence".
            return (null, null);
        }

        // ── ttl clamp ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Ask for 30 days, but never overshoot the licence's own expiry. Floored at zero — a
        /// licence already past its expiry must not produce a negative TTL.
        /// </summary>
        private static (long Ttl, string Note) ClampTtl(DateTimeOffset? licenceExpiry)
        {
            // A missing expiry asks for the full 30 days.
            if (licenceExpiry is not { } expiry)
            {
                // No expiry at all means a lifetime licence, so the desired TTL goes through
                // untouched.
                return (DesiredTtlSeconds, "not clamped — licence has no expiry (lifetime policy)");
            }

            // Whole seconds left on the licence, rounded down. Once the expiry has passed this
            // goes negative, and the next line floors it at zero. Example: expiry 10 days away
            // gives 864000, which is under 2592000, so the TTL is clamped to 864000.
            var remaining = (long)Math.Floor((expiry - DateTimeOffset.UtcNow).TotalSeconds);
            var overshoot = Math.Max(remaining, 0L);

            if (overshoot < DesiredTtlSeconds)
            {
                return (overshoot, $"CLAMPED from {DesiredTtlSeconds}s (30d) to {overshoot}s by licence expiry {expiry:u}");
            }

            // Example: 40 days left is 3456000 seconds, which is more than 2592000, so the full 30
            // days are requested.
            return (DesiredTtlSeconds, $"not clamped — {remaining}s remain, more than the {DesiredTtlSeconds}s asked for");
        }

        /// <summary>
        /// POST /machines/{id}/actions/check-out, then writes the returned certificate to the
        /// machine file.
        /// </summary>
        private static async System.Threading.Tasks.Task<(OnlineLicenceResult Result, OnlineLicenceResult Stop)> CheckOutAsync(
            string licenceKey, OnlineLicenceResult sofar, long ttl, System.Threading.CancellationToken ct)
        {
            // encrypt=true makes the certificate the encrypted, signed envelope that Verify
            // expects. include=license puts the licence object into the payload's included array,
            // which is where Evaluate reads status, expiry, caps and policy.
            var url = ApiBase + "/machines/" + Uri.EscapeDataString(sofar.MachineId)
                      + $"/actions/check-out?ttl={ttl}&encrypt=true&include=license";

            // Plain JSON Accept for this action.
            var response = await SendAsync(HttpMethod.Post, url, licenceKey, PlainJsonMediaType, null, ct);
            if (!response.Ok)
            {
                return (null, sofar with { State = response.Failure, Detail = "checkout failed: " + response.Detail });
            }

            string certificate;
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                // The attributes object is required. When it is absent the check-out is refused
                // and the machine file is not touched.
                if (!doc.RootElement.TryGetProperty("data", out var data) || !data.TryGetProperty("attributes", out var attrs))
                {
                    return (null, sofar with { State = OnlineLicenceState.Refused, Detail = "checkout response has no data.attributes" });
                }

                certificate = ReadString(attrs, "certificate");
            }
            catch (JsonException jx)
            {
                return (null, sofar with { State = OnlineLicenceState.NetworkUnavailable, Detail = "checkout response was not JSON: " + jx.Message });
            }

            // ReadString returns an empty string for a missing or non-string certificate, so both
            // cases land here.
            if (certificate.Length == 0)
            {
                return (null, sofar with { State = OnlineLicenceState.Refused, Detail = "checkout returned an empty certificate — check Accept is application/json" });
            }

            var checkedOut = sofar with { State = OnlineLicenceState.Valid, CheckedOut = true };
            try
            {
                // The certificate goes through the temporary-file replace, so a concurrent Verify
                // never reads a half-written machine file.
                WriteFileAtomic(MachineFilePath, certificate);
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] checkout → wrote {certificate.Length} chars to {MachineFilePath} (ttl={ttl}s)");
                return (checkedOut with { FileWritten = true }, null);
            }
            catch (Exception ex)
            {
                // A failed write must surface as such — resolving the verdict as valid while the file
                // still holds the OLD certificate would make the UI claim a fresh lease that never took.
                System.Diagnostics.Trace.WriteLine($"[LICENCE-NET] checkout → certificate fetched but the WRITE FAILED: {ex.GetType().Name}: {ex.Message}");
                // This is returned as the result, not as a stop, so the run still reports
                // CheckedOut together with LeaseWriteFailed.
                return (checkedOut with { State = OnlineLicenceState.LeaseWriteFailed, Detail = $"machine file write failed: {ex.GetType().Name}: {ex.Message}" }, null);
            }
        }

        private static string ReadString(JsonElement parent, string name)
            => parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

        // ── shared HTTP + JSON helpers ─────────────────────────────────────────────────

        /// <summary>One request: Accept, the licence-key authorization when a key is given, and a
        /// JSON:API body when one is given. Returns the outcome as a value, never throws for
        /// an HTTP-level result — only for transport failure, which the caller maps to a state.</summary>
        private static async System.Threading.Tasks.Task<ApiCall> SendAsync(
            HttpMethod method, string url, string authKey, string acceptMediaType, string jsonBody, System.Threading.CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, url);
            try
            {
                request.Headers.Accept.ParseAdd(acceptMediaType);
                if (authKey is not null)
                {
                    // The "License" scheme is added without header validation, so the value goes
                    // out exactly as built.
                    request.Headers.TryAddWithoutValidation("Authorization", AuthScheme + " " + authKey);
                }
                if (jsonBody is not null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, JsonApiMediaType);
                }

                // The full body is read within the request, so the 5-second client timeout also
                // covers the download.
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                var status = (int)response.StatusCode;

                // 2xx is success; 422 carries Keygen's refusals in the body, so every caller still
                // gets to read it and decide. 402 means the ACCOUNT is out of quota and 429 is
                // throttling; both get their own states before the general rules.
                if ((status >= 200 && status < 300) || status == 422)
                {
                    return new ApiCall(true, response.StatusCode, body, OnlineLicenceState.Valid, "");
                }

                // 402 and 429 are matched before the general rules. This keeps quota and
                // throttling out of the NetworkUnavailable bucket.
                var failure = status switch
                {
                    402 => (OnlineLicenceState.QuotaExhausted, "402 — account quota exhausted; retrying will NOT clear this"),
                    429 => (OnlineLicenceState.RateLimited, "429 — throttled, Retry-After: " + (response.Headers.RetryAfter?.ToString() ?? "(absent)")),
                    401 or 403 => (OnlineLicenceState.Refused, $"{status} — the licence key was rejected as a credential"),
                    >= 500 => (OnlineLicenceState.NetworkUnavailable, $"{status} — server error"),
                    _ => (OnlineLicenceState.NetworkUnavailable, $"{status} {response.StatusCode}"),
                };

                return new ApiCall(false, response.StatusCode, body, failure.Item1, failure.Item2);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// The whole-sequence budget, deliberately separate from the per-request timeout: a
        /// sequence is several round trips and the budget has to outlive ONE of them.
        /// </summary>
        private static System.Threading.CancellationTokenSource CreateBudget(System.Threading.CancellationToken outerCt)
        {
            // Linked to the caller's token, so cancelling from outside also ends the whole
            // sequence. The budget then cuts it off after 10 seconds in any case.
            var budget = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(outerCt);
            budget.CancelAfter(SequenceBudget);
            return budget;
        }

        /// <summary>Describes a transport failure for the result's detail.</summary>
        private static string DescribeTransport(Exception ex, bool budgetExpired) => ex switch
        {
            TaskCanceledException or OperationCanceledException
                => budgetExpired
                    ? $"abandoned — the {SequenceBudget.TotalSeconds:0}s whole-sequence budget was exhausted"
                    : $"abandoned — a request exceeded the {RequestTimeout.TotalSeconds:0}s per-request timeout",
            // HttpRequestException covers DNS failure, a refused connection and captive-portal
            // interference.
            HttpRequestException hre => $"transport failure (DNS, captive portal or refused connection): {hre.Message}",
            _ => $"{ex.GetType().Name}: {ex.Message}",
        };

        /// <summary>Keygen error codes from a JSON:API error body (errors[].code), empty on any parse failure.</summary>
        private static List<string> ReadErrorCodes(string body)
        {
            var codes = new List<string>();
            try
            {
                // An empty or non-JSON body throws JsonException here, and the catch below turns
                // that into an empty list.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var err in errors.EnumerateArray())
                    {
                        var code = ReadString(err, "code");
                        if (code.Length > 0)
                        {
                            codes.Add(code);
                        }
                    }
                }
            }
            catch (JsonException)
            { }

            return codes;
        }

        /// <summary>
        /// Writes through a temporary file flushed to disk, then moves it over the target. On
        /// failure the temporary file is removed and the exception rethrown.
        /// </summary>
        private static void WriteFileAtomic(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tempPath = path + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(contents);
                    writer.Flush();
                    // Flush(true) pushes the bytes to disk before the move. Otherwise the replaced
                    // file could be empty or partial after a crash.
                    stream.Flush(true);
                }

                // The replace overwrites the target. A reader therefore sees either the old
                // complete file or the new one, never a half-written file.
                File.Move(tempPath, path, true);
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // best effort
                }

                // The original exception is rethrown after cleanup, so callers such as
                // CheckOutAsync can report the write as failed.
                throw;
            }
        }

        /// <summary>
        /// Keeps the licence log to the last <see cref="LicenceLogMaxLines"/> lines, then drops
        /// the oldest lines until it fits in <see cref="LicenceLogMaxBytes"/>.
        /// </summary>
        private static void TrimLicenceLog()
        {
            var info = new FileInfo(LicenceLogPath);
            if (!info.Exists)
            {
                return;
            }

            var lines = File.ReadAllLines(LicenceLogPath);
            // When the file is within both the line cap and the byte cap, it is left untouched and
            // nothing is rewritten.
            if (lines.Length <= LicenceLogMaxLines && info.Length <= LicenceLogMaxBytes)
            {
                return;
            }

            var kept = lines.Length > LicenceLogMaxLines ? lines[^LicenceLogMaxLines..] : lines;
            var skip = 0;
            // Drops the oldest lines one at a time until the joined text fits in 1 MiB. The loop
            // stops at the last line, so the log never becomes empty even if one line is over the
            // cap.
            while (skip < kept.Length - 1
                   && Encoding.UTF8.GetByteCount(string.Join(Environment.NewLine, kept[skip..])) > LicenceLogMaxBytes)
            {
                skip++;
            }

            // The rewrite goes through the same temporary-file replace as the machine file, so a
            // failed trim leaves the previous log intact.
            WriteFileAtomic(LicenceLogPath, string.Join(Environment.NewLine, kept[skip..]) + Environment.NewLine);
        }

        /// <summary>One ONLINE line of the licence log. Carries no licence key and no certificate.</summary>
        private static string FormatLogLine(OnlineLicenceResult r)
        {
            var validate = r.ValidationSent
                ? $"{(r.ValidationCode.Length > 0 ? r.ValidationCode : "(no code)")}(valid={r.ValidationValid})"
                : "not-sent";
            var ttl = r.TtlSeconds is { } seconds ? $"{seconds}s" : "-";

            return $"ONLINE  state={r.State} " +
                   $"validate={validate} " +
                   $"activate={r.ActivationStep} " +
                   $"machine={r.MachineId ?? "-"} " +
                   $"ttl={ttl} " +
                   $"clamp=[{(r.TtlClamp.Length > 0 ? r.TtlClamp : "n/a")}] " +
                   $"checkout={(r.CheckedOut ? "ok" : "no")} " +
                   $"file={(r.FileWritten ? "written" : "unchanged")} " +
                   $"verdict-from={r.Source} " +
                   $"elapsed={r.ElapsedMs}ms"
                   + (r.Detail.Length > 0 ? " detail=\"" + r.Detail + "\"" : "");
        }

        /// <summary>Outcome of <see cref="DeactivateMachineAsync"/>.</summary>
        public enum DeactivateResult
        {
            /// <summary>The machine was removed and its seat freed.</summary>
            Removed = 0,

            /// <summary>Keygen had no such machine; nothing was freed.</summary>
            AlreadyGone = 1,

            /// <summary>The request was refused or could not run.</summary>
            Refused = 2,
        }

        /// <summary>Outcome of <see cref="SignOutThisDeviceAsync"/>.</summary>
        public enum SignOutResult
        {
            /// <summary>This machine's seat was released.</summary>
            Released = 0,

            /// <summary>No machine on the licence matches this fingerprint.</summary>
            AlreadyGone = 1,

            /// <summary>There is no licence key to sign out with.</summary>
            NoKey = 2,

            /// <summary>Nothing answered the request.</summary>
            NoNetwork = 3,

            /// <summary>Answered, and refused; nothing changed.</summary>
            Refused = 4,

            /// <summary>The licence is suspended.</summary>
            LicenceSuspended = 5,

            /// <summary>The licence key is no longer known.</summary>
            KeyGone = 6,
        }
    }
}
