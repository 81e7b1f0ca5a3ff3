using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

#pragma warning disable CA1416

// == libdatachannel callbacks ================================================
//
// The delegates live in static fields so they outlive every native call that
// may still invoke them.

static class Cb
{
    public static volatile bool Lost;
    public static volatile int Channel = -1;

    public static readonly ManualResetEventSlim GatheringDone = new ManualResetEventSlim();
    public static readonly ManualResetEventSlim Opened = new ManualResetEventSlim();

    static readonly string[] States = { "new", "connecting", "connected", "disconnected", "failed", "closed" };

    public static void Reset()
    {
        Channel = -1;
        GatheringDone.Reset();
        Opened.Reset();
        Lost = false;
    }

    public static void Hook(int dc)
    {
        Rtc.rtcSetOpenCallback(dc, Open);
        Rtc.rtcSetMessageCallback(dc, Message);
    }

    public static readonly Rtc.LogFunc Log = (level, msg) =>
    {
        string line = Marshal.PtrToStringUTF8(msg) ?? "";
        // "network unreachable" on an unused interface is noise.
        if (line.Contains("errno=101"))
            return;
        Console.WriteLine("  [rtc] " + line);
    };

    public static readonly Rtc.GatheringFunc Gathering = (pc, state, ptr) =>
    {
        if (state == 2) // complete
            GatheringDone.Set();
    };

    public static readonly Rtc.StateFunc State = (pc, state, ptr) =>
    {
        // disconnected, failed or closed: wake everything that waits on the peer.
        if (state >= 3)
        {
            // Lost is set before the events are signalled, so a waiter woken by them already reads
            // it as true.
            Lost = true;
            Transfer.FileAck.Set();
            Transfer.PeerAnswered.Set();
        }
        // States 3 to 5 index the names disconnected, failed and closed. Anything out of range
        // prints as its number.
        Console.WriteLine("  Connection state: " +
                          (state >= 0 && state < States.Length ? States[state] : state.ToString()));
    };

    public static readonly Rtc.ChannelFunc IncomingChannel = (pc, dc, ptr) =>
    {
        // The channel id is stored before Opened is set, so whoever wakes on Opened can use
        // Channel at once.
        Channel = dc;
        Hook(dc);
        Opened.Set();
    };

    public static readonly Rtc.OpenFunc Open = (id, ptr) =>
    {
        Opened.Set();
    };

    // A negative size marks a text message.
    public static readonly Rtc.MessageFunc Message = (id, msg, size, ptr) =>
    {
        if (size < 0)
        {
            Transfer.OnText(id, Marshal.PtrToStringUTF8(msg) ?? "");
            return;
        }
        // Copied out so the bytes don't rely on the native buffer once the callback returns.
        byte[] data = new byte[size];
        Marshal.Copy(msg, data, 0, size);
        Transfer.OnBinary(id, data);
    };
}

// == Mailbox ================================================================
//
// The signaling side of a link between two devices on different networks:
// offers and answers travel through an HTTPS mailbox, while the connection
// itself is an ordinary WebRTC data channel (libdatachannel underneath).

static class Mailbox
{
    static string Server => SpookyDispatch.SpookyPackage.Server;

    // What WaitForAnswer hands back when the rung call was declined. The leading
    // NUL keeps it from ever being mistaken for a real answer.
    public const string Declined = "\0declined";

    static readonly HttpClient Http = MakeClient();


    // == mailbox =============================================================

    static HttpClient MakeClient()
    {
        // Every blocking .Result below can stall the calling thread up to this long.
        HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GarroliaLink/0.6");
        return client;
    }

    // Post our offer, hand back the id to read the answer from.
    public static string PostOffer(string sdp)
    {
        // Post throws on a non-success status, and a reply without "id" throws too.
        return Post("/api/link/offer", sdp)
            .GetProperty("id")
            .GetString()!;
    }

    public static void PostAnswer(string id, string sdp)
    {
        Post("/api/link/answer/" + id, sdp);
    }

    // Register `id` under `ticket`.
    public static bool PostTicket(string ticket, string id, bool verify = false)
    {
        try
        {
            StringContent body = new StringContent(JsonSerializer.Serialize(new { ticket, id, verify }),
                                                   Encoding.UTF8, "application/json");
            // Any failure, including a network error, comes back as false.
            return Http.PostAsync(Server + "/api/link/ticket", body).Result.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Tell the mailbox the ticket's link is up.
    public static void TicketDone(string ticket)
    {
        try
        {
            StringContent body = new StringContent(JsonSerializer.Serialize(new { ticket }),
                                                   Encoding.UTF8, "application/json");
            // Waits at most ten seconds and never reports the outcome. Errors are swallowed.
            Http.PostAsync(Server + "/api/link/ticket/done", body).Wait(TimeSpan.FromSeconds(10));
        }
        catch { }
    }

    // Tell the mailbox the ticket's link has dropped.
    public static void TicketStopped(string ticket)
    {
        try
        {
            StringContent body = new StringContent(JsonSerializer.Serialize(new { ticket }),
                                                   Encoding.UTF8, "application/json");
            Http.PostAsync(Server + "/api/link/ticket/stopped", body).Wait(TimeSpan.FromSeconds(10));
        }
        catch { }
    }

    // Invite `to` to the ticket.
    public static bool Invite(string ticket, string to)
    {
        try
        {
            StringContent body = new StringContent(JsonSerializer.Serialize(new { ticket, to }),
                                                   Encoding.UTF8, "application/json");
            return Http.PostAsync(Server + "/api/link/invite", body).Result.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Ask another device to come take the call posted under `id`.
    // Returns true when the mailbox accepted the request.
    public static bool Notify(string toDevice, string fromDevice, string id)
    {
        try
        {
            StringContent body = new StringContent(
                JsonSerializer.Serialize(new { toDevice, fromDevice, id }),
                Encoding.UTF8, "application/json");
            return Http.PostAsync(Server + "/api/link/notify", body).Result.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static string GetOffer(string id)
    {
        // A 404/410 means the offer is gone. Network errors and other statuses
        // are retried, two seconds apart, up to four times.
        for (int attempts = 0; ; attempts++)
        {
            try
            {
                using (HttpResponseMessage resp = Http.GetAsync(Server + "/api/link/offer/" + id).Result)
                {
                    if (resp.IsSuccessStatusCode)
                        return Parse(resp).GetProperty("sdp").GetString()!;

                    // On the last attempt a network error is not caught and reaches the caller
                    // instead of returning null. Worst case is five requests of up to 20 s each
                    // plus four 2 s sleeps, about 108 s.
                    if (resp.StatusCode == HttpStatusCode.NotFound ||
                        resp.StatusCode == HttpStatusCode.Gone || attempts >= 4)
                        return null!;
                }
            }
            catch when (attempts < 4) { }

            Thread.Sleep(2000);
        }
    }

    // Ring the given devices for the call posted under `id`.
    public static bool Ring(string id, List<string> devices)
    {
        try
        {
            StringContent body = new StringContent(JsonSerializer.Serialize(new { id, devices }),
                                                   Encoding.UTF8, "application/json");
            using (HttpResponseMessage resp = Http.PostAsync(Server + "/api/link/ring", body).Result)
                return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // The answer half - polled once a second.
    // A dead id (404/410), or running past `limit`, ends the wait with null.
    //
    // When the call was rung, also ask whether it was `declined` - and stop
    // waiting the moment it is. Checked every fifth pass: decline is the rare
    // path.
    public static string WaitForAnswer(string id, TimeSpan limit, bool rung = false)
    {
        DateTime deadline = DateTime.UtcNow + limit;
        int passes = 0;

        // The deadline is tested only here, so a request already under way can overrun it by up to
        // the 20 s client timeout.
        while (DateTime.UtcNow < deadline)
        {
            // Decline is checked on passes 5, 10, 15..., so the first check comes about four
            // seconds in.
            if (rung && ++passes % 5 == 0)
            {
                try
                {
                    using (HttpResponseMessage resp = Http.GetAsync(Server + "/api/call/live/" + id).Result)
                    {
                        if (resp.IsSuccessStatusCode &&
                            Parse(resp).GetProperty("status").GetString() == "declined")
                            return Declined;
                    }
                }
                catch { }
            }

            try
            {
                using (HttpResponseMessage resp = Http.GetAsync(Server + "/api/link/answer/" + id).Result)
                {
                    // Only 200 counts as an answer. Other success codes keep the poll going.
                    if (resp.StatusCode == HttpStatusCode.OK)
                        return Parse(resp).GetProperty("sdp").GetString()!;

                    if (resp.StatusCode == HttpStatusCode.NotFound ||
                        resp.StatusCode == HttpStatusCode.Gone)
                        return null!;
                }
            }
            catch { }

            Thread.Sleep(1000);
        }
        // Callers must expect null despite the string return type.
        return null!;
    }

    static JsonElement Post(string path, string sdp)
    {
        StringContent body = new StringContent(JsonSerializer.Serialize(new { sdp }),
                                               Encoding.UTF8, "application/json");
        HttpResponseMessage resp = Http.PostAsync(Server + path, body).Result;
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Mailbox said {(int)resp.StatusCode}: {resp.Content.ReadAsStringAsync().Result}");
        return Parse(resp);
    }

    // Clone so the element outlives the response that owns the JSON text.
    static JsonElement Parse(HttpResponseMessage resp)
    {
        return JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }
}


// == The device's signing key ======================================================
//
// Every GarroliaLink is signed with the key that lets this device act for this user to
// the mailbox.
//
// On Windows the SPookY Helper supplies it when it has one. Otherwise the key is a
// local file, sealed with AES-GCM under a key derived from this machine's node key.

static class DeviceKey
{
    static ECDsa _key = null!;

    public static byte[] PublicKey = System.Array.Empty<byte>(); // SubjectPublicKeyInfo
    public static string Id = "";                   // short fingerprint, the one people read
    public static bool Created;
    public static string Problem = "";

    public static bool Load()
    {
        string? nodeKey = FindNodeKey();
        if (nodeKey is null)
        {
            Problem = OperatingSystem.IsWindows()
                ? "this computer has no SPookY device key yet. Install the SPookY Helper first."
                : "this user has no SPookY device key yet. Run: ./GarroliaLink setup";
            return false;
        }

        // On Windows prefer the helper's key; without one, fall back to the sealed local file.
        if (OperatingSystem.IsWindows() && SpookyKeys.ChipKey.SigningKey(out bool newKey) is { } chipKey)
        {
            _key = chipKey;
            Created = newKey;
            PublicKey = _key.ExportSubjectPublicKeyInfo();
            Id = IdOf(PublicKey);
            return true;
        }

        byte[] material = System.Text.Encoding.UTF8.GetBytes(nodeKey);
        // The info string is part of the derivation. Changing it makes every existing cache.idx
        // fail to decrypt, which replaces the signing key.
        byte[] wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, material, 32, System.Array.Empty<byte>(),
                                        System.Text.Encoding.ASCII.GetBytes("SPookY-signkey-wrap-v1"));

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                  ".config", ".sys_core");
        string path = Path.Combine(dir, "cache.idx");

        try
        {
            if (File.Exists(path))
            {
                byte[] file = File.ReadAllBytes(path);
                // A file shorter than 28 bytes fails in these slices with an
                // ArgumentOutOfRangeException rather than a CryptographicException. It skips the
                // delete above, so Load reports Problem and returns false with the file left in
                // place.
                byte[] nonce = file[..12];
                byte[] tag = file[12..28];
                byte[] cipher = file[28..];
                byte[] plain = new byte[cipher.Length];
                try
                {
                    using AesGcm aes = new AesGcm(wrapKey, 16);
                    aes.Decrypt(nonce, cipher, tag, plain);

                    _key = ECDsa.Create();
                    _key.ImportPkcs8PrivateKey(plain, out _);
                }
                catch (CryptographicException)
                {
                    // Not sealed under this machine's key: drop it and make a fresh one.
                    _key?.Dispose();
                    _key = null!;
                    // Deleting here and falling through to a fresh key gives this device a new
                    // public key and Id. Contacts who confirmed the old key will no longer find it
                    // in their Rolodex.
                    File.Delete(path);
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }

            if (_key is null)
            {
                _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                byte[] pkcs8 = _key.ExportPkcs8PrivateKey();

                byte[] nonce = RandomNumberGenerator.GetBytes(12);
                byte[] tag = new byte[16];
                byte[] cipher = new byte[pkcs8.Length];
                using (AesGcm aes = new AesGcm(wrapKey, 16))
                    aes.Encrypt(nonce, pkcs8, cipher, tag);
                CryptographicOperations.ZeroMemory(pkcs8);

                Directory.CreateDirectory(dir);
                // Layout is a 12-byte nonce, a 16-byte tag, then the ciphertext, e.g. a 138-byte
                // PKCS#8 blob becomes a 166-byte file. Load slices at the same 12 and 28 offsets.
                byte[] sealed_ = new byte[12 + 16 + cipher.Length];
                nonce.CopyTo(sealed_, 0);
                tag.CopyTo(sealed_, 12);
                cipher.CopyTo(sealed_, 28);
                File.WriteAllBytes(path, sealed_);
                Created = true;
            }
        }
        catch (Exception)
        {
            Problem = "the signing key file (" + path + ") doesn't match this computer's device key, or is damaged.";
            return false;
        }
        finally
        {
            // Runs on every path, so the derived wrap key never outlives Load.
            CryptographicOperations.ZeroMemory(wrapKey);
        }

        PublicKey = _key.ExportSubjectPublicKeyInfo();
        Id = IdOf(PublicKey);
        return true;
    }

    public static byte[] Sign(byte[] data)
    {
        // Precondition: Load returned true. Before that _key is null.
        return _key.SignData(data, HashAlgorithmName.SHA256);
    }

    // A deterministic HKDF descendant of the node key for `purpose`, for data sealed on
    // this machine. Null when there is no node key.
    public static byte[]? LocalKey(string purpose)
    {
        string? nodeKey = FindNodeKey();
        if (nodeKey is null) return null;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 32,
                              System.Array.Empty<byte>(), Encoding.ASCII.GetBytes(purpose));
    }

    public static string IdOf(byte[] publicKey)
    {
        // The first 6 bytes of the hash give 12 upper-case hex digits, grouped 4-4-4 like
        // "1A2B-3C4D-5E6F".
        string hex = Convert.ToHexString(SHA256.HashData(publicKey), 0, 6);
        return hex[..4] + "-" + hex[4..8] + "-" + hex[8..12];
    }

    // Windows asks the SPookY Helper (SpookyKeys.ChipKey); other systems read
    // SpookyKeys.LinuxKey.
    internal static string? FindNodeKey()
    {
        return OperatingSystem.IsWindows()
            ? SpookyKeys.ChipKey.Find()
            : SpookyKeys.LinuxKey.Find();
    }
}

// == Signed directory messages ======================================================
//
// Every GarroliaLink carries the sender's public key and a signature, so the message
// carries its own proof of who sent it, regardless of which box served it.
//
// The signature covers a role, the core and - on the answer - which offer it
// answers, so it cannot be replayed as a different message.
//
// It proves nothing about MEANING. Until someone has compared keys in person,
// a valid signature only says the sender holds that key.

static class Signed
{
    const string KeyTag = "\r\na=x-spooky-key:";
    const string SigTag = "\r\na=x-spooky-sig:";

    // Signing over the core we already hold keeps the check independent of
    // any re-serialisation of the description.
    public static byte[] OfferData(string core)
    {
        return Encoding.UTF8.GetBytes("SPookY-offer-v1\n" + core);
    }

    public static byte[] AnswerData(string offerCore, string core)
    {
        // Binding to the 64-hex-digit SHA-256 of the offer core ties this answer to exactly one
        // offer.
        byte[] offerHash = SHA256.HashData(Encoding.UTF8.GetBytes(offerCore));
        return Encoding.UTF8.GetBytes("SPookY-answer-v1\n" + Convert.ToHexString(offerHash) + "\n" + core);
    }

    public static string Pack(string core, byte[] data)
    {
        // The tags start with CRLF and the result ends with one, so key and signature sit on their
        // own lines after the core. Callers must sign the same core they pass here.
        return core + KeyTag + Convert.ToBase64String(DeviceKey.PublicKey) +
               SigTag + Convert.ToBase64String(DeviceKey.Sign(data)) + "\r\n";
    }

    // Returns true when the message is signed AND the signature checks out.
    // On a false return the reason is in `problem`. Verification is done by
    // the library; there is no hand-rolled comparison here.
    public static bool Unpack(string packed, Func<string, byte[]> dataFor,
                              out string core, out byte[] theirKey, out string problem)
    {
        core = "";
        theirKey = System.Array.Empty<byte>();
        problem = "";

        int keyAt = packed.IndexOf(KeyTag, StringComparison.Ordinal);
        int sigAt = keyAt < 0 ? -1 : packed.IndexOf(SigTag, keyAt, StringComparison.Ordinal);
        if (keyAt < 0 || sigAt < 0) { problem = "it isn't signed"; return false; }

        // The core is everything before the first key tag. The signature is searched only after
        // it, and whatever follows the signature tag must be pure base64 or the message counts as
        // damaged.
        core = packed[..keyAt];

        try
        {
            // theirKey is filled before verification, so on a false return it may hold a key that
            // never verified.
            theirKey = Convert.FromBase64String(packed[(keyAt + KeyTag.Length)..sigAt].Trim());
            byte[] sig = Convert.FromBase64String(packed[(sigAt + SigTag.Length)..].Trim());

            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(theirKey, out _);
            // Only 256-bit keys are accepted, matching the P-256 keys this device creates.
            if (ecdsa.KeySize != 256) { problem = "wrong key type"; return false; }

            // dataFor picks the framing. Offers use OfferData, while answers need AnswerData with
            // the offer's core, so an answer signed for one offer fails against any other.
            if (!ecdsa.VerifyData(dataFor(core), sig, HashAlgorithmName.SHA256))
            {
                problem = "the signature doesn't match";
                return false;
            }
            return true;
        }
        catch
        {
            problem = "the signature is damaged";
            return false;
        }
    }
}

// == The Rolodex ==========================================================================
//
// Who this device has agreed, in person, holds which public key.
//
// The file is sealed with AES-GCM under a key derived from this machine's node key,
// so it is unreadable off a bare disk and on another device.

static class Rolodex
{
    const string Purpose = "SPookY-rolodex-wrap-v1";

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                           ".config", ".sys_core", "cache.lst");

    public static bool Load()
    {
        byte[]? wrapKey = DeviceKey.LocalKey(Purpose);
        if (wrapKey is null)
        {
            Problem = OperatingSystem.IsWindows()
                ? "this computer has no SPookY device key yet. Install the SPookY Helper first."
                : "this user has no SPookY device key yet. Run: ./GarroliaLink setup";
            return false;
        }

        try
        {
            // A missing file is a first run, an empty Rolodex rather than an error.
            if (!System.IO.File.Exists(FilePath))
            {
                Entries = new System.Collections.Generic.List<Entry>();
                return true;
            }

            byte[] file = System.IO.File.ReadAllBytes(FilePath);
            byte[] nonce = file[..12];
            byte[] tag = file[12..28];
            byte[] cipher = file[28..];
            byte[] plain = new byte[cipher.Length];

            using AesGcm aes = new AesGcm(wrapKey, 16);
            aes.Decrypt(nonce, cipher, tag, plain);

            // Entries is replaced only after decryption succeeds. On failure the previous list
            // stays.
            Entries = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Entry>>(plain)
                    ?? new System.Collections.Generic.List<Entry>();
            CryptographicOperations.ZeroMemory(plain);
            return true;
        }
        catch (Exception)
        {
            Problem = "the Rolodex file (" + FilePath + ") doesn't match this computer's device key, or has been altered.";
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    // Written to a temporary file first and moved over the old one, so a failed write
    // never leaves a half-written store behind.
    public static void Save()
    {
        // Precondition: a node key exists. Without one LocalKey returns null and the AesGcm
        // constructor throws.
        byte[] wrapKey = DeviceKey.LocalKey(Purpose)!;
        byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Entries);
        // The wrap key is the same on every save, so each save must draw a fresh nonce. Reusing
        // one under AES-GCM exposes the plaintext.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] cipher = new byte[plain.Length];
        using (AesGcm aes = new AesGcm(wrapKey, 16))
            aes.Encrypt(nonce, plain, cipher, tag);
        CryptographicOperations.ZeroMemory(plain);
        CryptographicOperations.ZeroMemory(wrapKey);

        byte[] sealed_ = new byte[12 + 16 + cipher.Length];
        nonce.CopyTo(sealed_, 0);
        tag.CopyTo(sealed_, 12);
        cipher.CopyTo(sealed_, 28);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string temp = FilePath + ".tmp";
        System.IO.File.WriteAllBytes(temp, sealed_);
        // Overwrites the old file in one step.
        System.IO.File.Move(temp, FilePath, true);
    }

    // Match on the key, not just the email: keys are the source of truth here, emails are just a
    // convenient way to look one up.
    public static Entry? ByKey(byte[] publicKey)
    {
        // Base64 of the same bytes is always the same string, so exact string equality matches
        // exact keys.
        string key = Convert.ToBase64String(publicKey);
        return Entries.Find(e => e.PublicKey == key);
    }

    public static Entry? ByEmail(string email)
    {
        // Returns only the first match. Someone with several devices needs DevicesOf.
        return Entries.Find(e => string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // Every device confirmed under `email` - a person can have more than one. Entries without a
    // key yet are skipped: there is nothing there to verify a link against.
    public static System.Collections.Generic.List<Entry> DevicesOf(string email)
    {
        return Entries.FindAll(e =>
            e.PublicKey != "" && string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Changes memory only; call Save to keep it.
    /// </summary>
    public static void Add(string name, string email, byte[] publicKey)
    {
        string key = Convert.ToBase64String(publicKey);

        // Keep the device name and type already recorded for this key.
        Entry? machine = Entries.Find(e => e.PublicKey == key && EmailMatches(e, email));

        string deviceName = machine?.DeviceName ?? "";
        // The device name is kept only for the same key under the same email. The type may come
        // from that key under any email.
        string deviceType = machine?.DeviceType
                         ?? Entries.Find(e => e.PublicKey == key)?.DeviceType ?? "";
        // Drops this email's placeholder with no key and any older entry for the same key. Other
        // devices under the email, and this key under other emails, are kept.
        Entries.RemoveAll(e => EmailMatches(e, email) && (e.PublicKey == key || e.PublicKey == ""));
        Entries.Add(new Entry
        {
            Name = name.Trim(),
            Email = email.Trim(),
            DeviceId = DeviceKey.IdOf(publicKey),
            PublicKey = key,
            Confirmed = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            DeviceName = deviceName,
            DeviceType = deviceType
        });
    }

    static bool EmailMatches(Entry e, string email)
    {
        return string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void Remove(string email)
    {
        // Removes every device and placeholder under the email.
        Entries.RemoveAll(e => string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static void Show()
    {
        if (Entries.Count == 0)
        {
            Console.WriteLine("Your Rolodex is empty. People are added after you confirm a safety code with them.");
            return;
        }

        System.Console.WriteLine();
        System.Console.WriteLine($"  {"Name / organization",-24} {"Email",-30} {"Device ID",-16} {"Status",-10} Confirmed");
        System.Console.WriteLine($"  {new string('-', 24)} {new string('-', 30)} {new string('-', 16)} {new string('-', 10)} {new string('-', 16)}");
        foreach (Entry e in Entries)
        {
            System.Console.WriteLine($"  {Cut(e.Name, 24),-24} {Cut(e.Email, 30),-30} {(e.DeviceId == "" ? "-" : e.DeviceId),-16} {(e.PublicKey == "" ? "not yet" : "verified"),-10} {e.Confirmed}");
        }
        System.Console.WriteLine();
    }

    // Shorten to `n` characters, marking the cut with "~".
    static string Cut(string s, int n)
    {
        // n must be at least 1, e.g. Cut("abcdef", 4) gives "abc~".
        return s.Length > n ? s[..(n - 1)] + "~" : s;
    }


    // The property names are the stored JSON's field names; renaming one would
    // orphan every entry already saved.
    public class Entry
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string Confirmed { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string DeviceType { get; set; } = "";
    }

    public static System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();
    public static string Problem = "";
}
