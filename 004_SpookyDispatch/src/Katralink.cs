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
