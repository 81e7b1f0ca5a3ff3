using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace SpookyDispatch {

    // The call flow behind the call window. These handlers do what the page
    // may not do alone: sign with the user's key, inspect signed data from the
    // other end, and open the call window with no shell in between so the lists
    // are passed untransformed.
    internal static class Calls {

        /// <summary>
        /// The three tags start with CRLF so each is its own SDP attribute line. Sign refuses any
        /// SDP already containing "a=x-spooky-", so a signed description never holds one of these
        /// tags inside its body.
        /// </summary>
        private const string KeyTag = "\r\na=x-spooky-key:";
        private const string SigTag = "\r\na=x-spooky-sig:";
        private const string TypeTag = "\r\na=x-spooky-type:";

        public static (int Status, string Body) Start(string body) {
            using var doc = JsonDocument.Parse(body);
            string email = Str(doc.RootElement, "email").Trim();
            // 254 is the length cap. The pattern needs exactly one "@" and a dot after it, with no
            // whitespace or double quotes anywhere.
            if (email.Length > 254
                || !Regex.IsMatch(email, @"^[^@\s""]+@[^@\s""]+\.[^@\s""]+$")) {
                return Bad("That doesn't look like an email address.");
            }
            // What SPookY can reach on that email, from this computer's own
            // rolodex. Devices passed in are only opened if SPookY knows them.
            var reachable = new List<string>();
            foreach (var dev in Rolodex.DevicesOf(email)) reachable.Add(dev.Id);
            var targets = new List<string>();
            if (doc.RootElement.TryGetProperty("devices", out var devs)
                && devs.ValueKind == JsonValueKind.Array) {
                foreach (var d in devs.EnumerateArray()) {
                    if (d.ValueKind != JsonValueKind.String) continue;
                    // Only IDs the rolodex lists for this email survive. Duplicates are dropped
                    // and the page's order is kept, so ["b","a","b"] becomes "b,a" when both are
                    // known.
                    if (reachable.Contains(d.GetString() ?? "")
                        && !targets.Contains(d.GetString()!)) targets.Add(d.GetString()!);
                }
            }
            bool meet = doc.RootElement.TryGetProperty("meet", out var mt)
                && mt.ValueKind == JsonValueKind.True;
            // "connect" ranks above "meet" when both are set.
            bool knock = doc.RootElement.TryGetProperty("connect", out var kn)
                && kn.ValueKind == JsonValueKind.True;
            // The email has known devices, but none of them was picked.
            if (!knock && !meet && reachable.Count > 0 && targets.Count == 0) {
                return Bad("Pick which of their devices to call.");
            }
            try {
                // No shell and ArgumentList: each item reaches the relaunched executable as
                // exactly one argument, whatever characters the email holds.
                var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
                psi.ArgumentList.Add("call");
                psi.ArgumentList.Add(email);
                // At most one third argument is passed: "connect", "meet" or the comma-joined
                // device IDs.
                if (knock) psi.ArgumentList.Add("connect");
                else if (meet) psi.ArgumentList.Add("meet");
                else if (targets.Count > 0) psi.ArgumentList.Add(string.Join(",", targets));
                Process.Start(psi);
            } catch (Exception e) {
                return (500, Json(new { status = "error", error = "SPookY couldn't open the call window: " + e.Message }));
            }
            return (200, Json(new { status = "ok" }));
        }

        // Like `Start`, with the same refusal to open a device a page made up,
        // but it opens a text window and has no "meet" or "connect".
        public static (int Status, string Body) StartText(string body) {
            using var doc = JsonDocument.Parse(body);
            string email = Str(doc.RootElement, "email").Trim();
            if (email.Length > 254
                || !Regex.IsMatch(email, @"^[^@\s""]+@[^@\s""]+\.[^@\s""]+$")) {
                return Bad("That doesn't look like an email address.");
            }
            var reachable = new List<string>();
            foreach (var dev in Rolodex.DevicesOf(email)) reachable.Add(dev.Id);
            var targets = new List<string>();
            if (doc.RootElement.TryGetProperty("devices", out var devs)
                && devs.ValueKind == JsonValueKind.Array) {
                foreach (var d in devs.EnumerateArray()) {
                    if (d.ValueKind != JsonValueKind.String) continue;
                    if (reachable.Contains(d.GetString() ?? "")
                        && !targets.Contains(d.GetString()!)) targets.Add(d.GetString()!);
                }
            }
            // Unlike Start, there is no mode that lets an email with known devices go through
            // without a pick.
            if (reachable.Count > 0 && targets.Count == 0) return Bad("Pick which of their devices to text.");
            try {
                var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
                psi.ArgumentList.Add("text");
                psi.ArgumentList.Add(email);
                if (targets.Count > 0) psi.ArgumentList.Add(string.Join(",", targets));
                Process.Start(psi);
            } catch (Exception e) {
                return (500, Json(new { status = "error", error = "SPookY couldn't open the text window: " + e.Message }));
            }
            return (200, Json(new { status = "ok" }));
        }

        // The device type signed into a description after its last type tag,
        // or "" when it names none.
        private static string TypeIn(string core) {
            if (string.IsNullOrEmpty(core)) return "";
            // The last tag wins. Sign appends its tag at the very end, after refusing input that
            // already had one.
            int i = core.LastIndexOf(TypeTag, StringComparison.Ordinal);
            if (i < 0) return "";
            // Only the rest of that one line is the type; anything on later lines is ignored.
            var first = core.Substring(i + TypeTag.Length).Split('\r', '\n')[0].Trim();
            return DeviceKind.Clean(first);
        }

        private static string Json(object o) => JsonSerializer.Serialize(o);

        // What each end signs for. Prefixed, so a signature over one can't be
        // passed off as the other. The answer's data begins with a hash of the
        // offer it answers.
        private static byte[] OfferData(string core) =>
            Encoding.UTF8.GetBytes("SPookY-call-offer-v1\n" + core);

        /// <summary>
        /// The answer's signed data is bound to one offer through the uppercase hex SHA-256 of that
        /// offer's core. Replaying the answer against another offer changes the data and fails
        /// verification.
        /// </summary>
        private static byte[] AnswerData(string offerCore, string core) =>
            Encoding.UTF8.GetBytes("SPookY-call-answer-v1\n"
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(offerCore))) + "\n"
                + core);

        // Splits a packed exchange back apart and checks the signature against
        // the key it names, over the data `dataFor` builds from the description.
        private static bool Unpack(string? packed, Func<string, byte[]> dataFor,
                                   out string core, out byte[]? key) {
            core = ""; key = null;
            if (string.IsNullOrEmpty(packed)) return false;
            int k = packed.IndexOf(KeyTag, StringComparison.Ordinal);
            // The signature tag is searched only after the key tag, so the key must come first.
            // Everything before the key tag, type tag included, is the core that was signed.
            int s = k < 0 ? -1 : packed.IndexOf(SigTag, k, StringComparison.Ordinal);
            if (k < 0 || s < 0) return false;
            core = packed.Substring(0, k);
            try {
                // Trim drops the trailing CRLF that Sign appends after the signature.
                key = Convert.FromBase64String(packed.Substring(k + KeyTag.Length, s - k - KeyTag.Length).Trim());
                var sig = Convert.FromBase64String(packed.Substring(s + SigTag.Length).Trim());
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(key, out _);
                // Only 256-bit EC keys are accepted; any other size fails, even with a valid
                // signature.
                if (ec.KeySize != 256) return false;
                return ec.VerifyData(dataFor(core), sig, HashAlgorithmName.SHA256);
            } catch { return false; }
        }

        // A short device ID: the first six SHA-256 bytes of the public key,
        // as three groups of four hex digits.
        private static string IdOf(byte[] pub)
        {
            // Takes 12 uppercase hex digits from the first 6 hash bytes, e.g. 1FDD696D2521 becomes
            // 1FDD-696D-2521.
            var h = Convert.ToHexString(SHA256.HashData(pub), 0, 6);
            return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4);
        }

        // The fingerprint line a browser puts in its SDP.
        private static string Fingerprint(string sdp)
        {
            // Splitting on '\n' and trimming also removes the '\r' of CRLF lines. The first
            // fingerprint line is the one used, uppercased so that letter case can't change the
            // code.
            foreach (var line in sdp.Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("a=fingerprint:", StringComparison.OrdinalIgnoreCase))
                    return l.Substring("a=fingerprint:".Length).Trim().ToUpperInvariant();
            }
            return "";
        }

        // The readable safety code, from the fingerprints of both signed
        // descriptions.
        private static string Code(string offerCore, string answerCore)
        {
            var o = Fingerprint(offerCore);
            var a = Fingerprint(answerCore);
            if (o == "" || a == "") return "";
            // Order-independent, so both ends derive the same code whichever
            // of them holds which fingerprint when the screens are compared.
            var pair = string.CompareOrdinal(o, a) < 0 ? o + "|" + a : a + "|" + o;
            var d = SHA256.HashData(Encoding.ASCII.GetBytes("SPookY-safety-v1|" + pair));
            ulong v = 0;
            // The first 8 hash bytes are read big-endian. Modulo 10^12 keeps 12 decimal digits,
            // and D12 zero-pads them, so 42 becomes 0000-0000-0042.
            for (int k = 0; k < 8; k++) v = (v << 8) | d[k];
            var s = (v % 1000000000000UL).ToString("D12");
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4);
        }

        private static string Str(JsonElement r, string n) =>
            r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        private static (int, string) Bad(string m) => (400, Json(new { status = "bad", error = m }));

        public static (int Status, string Body) Hello() => (200, Json(new { status = "ok" }));

        public static (int Status, string Body) Sign(string body) {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // TrimEnd removes the browser's final CRLF, so the type tag's own CRLF gives exactly
            // one line break.
            string role = Str(r, "role"), sdp = Str(r, "sdp").TrimEnd();
            // An SDP and nothing else: it must carry a fingerprint, and none of
            // the tags that pack the signatures.
            if (!sdp.StartsWith("v=0") || sdp.Length > 15000 || sdp.Contains("a=x-spooky-")
                || Fingerprint(sdp) == "") {
                return Bad("That isn't a call SPookY can sign.");
            }
            // THIS end's own device type goes into what gets signed, so it
            // arrives at the other end exactly as signed.
            string type = DeviceKind.Mine();
            // The type is appended before signing, so it falls inside the core that Unpack returns
            // and TypeIn reads.
            sdp = sdp + TypeTag + type;
            byte[] data;
            if (role == "offer") data = OfferData(sdp);
            else if (role == "answer") {
                // The answer signs over the offer it answers, which must itself
                // check out.
                if (!Unpack(Str(r, "offer"), OfferData, out string offerCore, out _))
                    return Bad("The call's signature doesn't check out.");
                data = AnswerData(offerCore, sdp);
            }
            else return Bad("Unknown call step.");
            // 503 tells the page the key itself is unavailable, as opposed to a bad request.
            if (!Platform.SignForCall(data, out var sig, out var key, out var why))
                return (503, Json(new { status = "no-key", error = why }));
            return (200, Json(new { status = "ok",
                sdp = sdp + KeyTag + Convert.ToBase64String(key) + SigTag
                          + Convert.ToBase64String(sig) + "\r\n" }));
        }

        // ------------------------------------------------------------------
        // What a signed call amounts to: the one place the whole verification
        // lives, so Check and Confirm agree on who is on the other end.

        private class Look {
            public string? Problem;          // set when the call can't be trusted
            public string OfferCore = ""; public string? AnswerCore;
            public string Kind = "";         // auto | other | changed | new | pending
            public string? Name, Email, Known;
            public string Device = "";       // the other device's public ID, e.g. 1FDD-696D-2521
            public byte[]? Theirs;           // the other END's public key
            public string Type = "";         // the other end's signed device type, or ""
        }

        private static Look Analyze(string body) {
            // Null never equals anything, not even null. Keys of different lengths compare
            // unequal.
            bool same(byte[]? a, byte[]? b) =>
                a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            string role = Str(r, "role"), offer = Str(r, "offer"), answer = Str(r, "answer");
            var l = new Look { Email = Str(r, "email").Trim() };
            // The signed offer is required for both roles; without it nothing else is judged.
            if (!Unpack(offer, OfferData, out l.OfferCore, out var offerKey)) {
                l.Problem = "The caller's signature doesn't check out, so SPookY won't connect."; return l;
            }
            byte[]? answerKey = null;
            // An empty answer is allowed and leaves the answer key null, which makes a caller
            // "pending".
            if (answer != "") {
                if (!Unpack(answer, c => AnswerData(l.OfferCore, c), out l.AnswerCore, out answerKey)) {
                    l.Problem = "The answer's signature doesn't check out, so SPookY won't connect."; return l;
                }
            }
            var mine = Platform.MyPublicKey();
            if (mine == null) { l.Problem = "This Windows account has no SPookY key yet."; return l; }
            // Role is claimed by the page; the signer's own key says which end this is.
            if (role == "caller")      { if (!same(offerKey, mine)) { l.Problem = "That call wasn't started from this computer."; return l; } l.Theirs = answerKey; }
            else if (role == "callee") { if (answerKey != null && !same(answerKey, mine)) { l.Problem = "That answer wasn't made on this computer."; return l; } l.Theirs = offerKey; }
            else { l.Problem = "Unknown call step."; return l; }
            // Until the other end has signed, there is nobody to judge.
            if (l.Theirs == null) { l.Kind = "pending"; return l; }
            // Neither end may be this account's own key.
            if (same(l.Theirs, mine)) { l.Problem = "Both ends are this same Windows account. Call from a different computer or account."; return l; }
            l.Device = IdOf(l.Theirs);
            l.Type = TypeIn(role == "caller" ? l.AnswerCore : l.OfferCore);
            string theirs = Convert.ToBase64String(l.Theirs);
            var entries = Rolodex.Load();
            var byKey = entries.Find(e => e.PublicKey == theirs);
            // The caller's ranking: "auto" when the called email already has this key, "other"
            // when the key belongs to some other entry, "changed" when the email has keys but not
            // this one, "new" otherwise.
            if (role == "caller" && l.Email != "") {
                // The caller judges the key against the devices of the email
                // it called.
                var byEmail = entries.FindAll(e => e.PublicKey != ""
                    && string.Equals(e.Email, l.Email, StringComparison.OrdinalIgnoreCase));
                // This may match an entry without a key; it only supplies the display name.
                var known = entries.Find(e => string.Equals(e.Email, l.Email, StringComparison.OrdinalIgnoreCase));
                l.Name = known != null ? known.Name : l.Email;
                l.Known = string.Join(", ", byEmail.ConvertAll(e => e.DeviceId));
                if (byEmail.Exists(e => e.PublicKey == theirs)) l.Kind = "auto";
                else if (byKey != null) { l.Kind = "other"; l.Known = byKey.Name + " <" + byKey.Email + ">"; }
                else if (byEmail.Count > 0) l.Kind = "changed";
                else l.Kind = "new";
            } else if (byKey != null) {
                // Already known by key.
                l.Kind = "auto"; l.Name = byKey.Name; l.Email = byKey.Email;
            } else {
                // Unknown key on the callee side, or a caller with no email: nothing typed is
                // kept.
                l.Kind = "new"; l.Name = ""; l.Email = ""; // the typed email is just a hint
            }
            return l;
        }

        public static (int Status, string Body) Check(string body) {
            var l = Analyze(body);
            if (l.Problem != null) return Bad(l.Problem);
            // "save" is true for "auto" and "other", the kinds whose key is already in the
            // rolodex.
            return (200, Json(new { status = "ok", offer = l.OfferCore, answer = l.AnswerCore ?? "",
                auto = l.Kind == "auto", save = l.Kind == "auto" || l.Kind == "other", name = l.Name ?? "", email = l.Email ?? "", device = l.Device ?? "" }));
        }

        // show = false: only a rolodex match skips the prompt.
        // show = true:  the prompt is shown even when the rolodex already
        //   knows the key.
        public static (int Status, string Body) Confirm(string body, bool show) {
            var l = Analyze(body);
            if (l.Problem != null) return Bad(l.Problem);
            // With an answer present, Analyze never returns "pending", so every mode below has a
            // key in Theirs.
            if (l.AnswerCore == null) return Bad("The call isn't connected yet.");
            // The rolodex already vouches for this key: no prompt.
            if (l.Kind == "auto" && !show) { Rolodex.FillType(l.Theirs, l.Type); return (200, Json(new { status = "ok", name = l.Name, auto = "auto" })); }

            string code = Code(l.OfferCore, l.AnswerCore);
            if (code == "")
                return Bad("This call has no encryption fingerprint, so SPookY won't connect it.");
            // "show" replaces the kind, so a forced prompt never saves a device.
            string mode = show ? "show" : l.Kind;
            var (ok, name, email) = Platform.AskSafetyCode(mode, code, l.Device, l.Name ?? "", l.Email ?? "", l.Known ?? "");
            if (!ok) return (200, Json(new { status = "no" }));
            // For "other", what was typed in the prompt gives way to the called name and email,
            // unless no email was called.
            if (mode == "other") {
                // Keep the name and email the call was made to.
                if ((l.Email ?? "") != "") { name = l.Name ?? ""; email = l.Email; }
            }
            if (mode == "new" || mode == "changed" || mode == "other") {
                string pname = name != "" ? name : email;
                // An empty email or a failed add still answers "ok", but with saved = false.
                if (email == "" || !Rolodex.AddDevice(pname, email, l.Theirs, l.Type))
                    return (200, Json(new { status = "ok", name = pname, saved = false, kind = mode }));
                return (200, Json(new { status = "ok", name = pname, saved = true, kind = mode, known = l.Known ?? "" }));
            }
            return (200, Json(new { status = "ok", name = l.Name ?? "", email = l.Email ?? "", kind = mode }));
        }
    }
}
