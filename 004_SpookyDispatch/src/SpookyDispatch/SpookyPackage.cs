using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;

namespace SpookyDispatch;

// SPookY package and split package: the same framing and the same two-viewgrant unlock
// as app.js. The secret's two halves are split into two packages, two gates issue a
// viewgrant each, both routed to this one computer, and the content key is HKDF of
// the two halves, so neither gate alone holds the secret.
public static class SpookyPackage
{
    public static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("SPKPKG");
    private static readonly byte[] SPLIT_INFO = Encoding.ASCII.GetBytes("SPookY-split-v1");

    /// <summary>
    /// Stepping 56, 48 and so on down to 0 writes the 8 length bytes high byte first.
    /// </summary>
    public const int HEADER_LEN = 56; // the top shift of an item's 8-byte big-endian length
    // One shared HTTP client, so requests reuse pooled connections: 10 seconds of idle
    // a connection may hold, one minute of total life before it is closed and opened
    // again, and 15 seconds to make the connection itself.
    private static readonly HttpClient Http = MakeHttp();

    private static HttpClient MakeHttp()
    {
        var h = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            ConnectTimeout = TimeSpan.FromSeconds(15),
        });
        // 30 seconds per request in all; a timeout throws, and Post counts it as a failed request.
        h.Timeout = TimeSpan.FromSeconds(30);
        h.DefaultRequestHeaders.UserAgent.ParseAdd("SPookY-Garrolia/1.0");
        return h;
    }

    // The SPookY server, which SPOOKY_SERVER can override.
    public static string Server => (Environment.GetEnvironmentVariable("SPOOKY_SERVER") ?? "https://server.example").TrimEnd('/');

    public static bool IsPackage(byte[] head)
    {
        // Only the six magic bytes are checked, so head may be just the start of a file.
        if (head == null || head.Length < 6) return false;
        for (int i = 0; i < 6; i++) if (head[i] != MAGIC[i]) return false;
        return true;
    }

    // From the two keys a split package's parts carried: HKDF of their
    // concatenation, halfA then halfB in the order the envelope named its gates, the
    // same key app.js derives from the same two packages.
    public static byte[] ContentKey(byte[] halfA, byte[] halfB)
    {
        // Only the first 32 bytes of each half are used; swapping halfA and halfB gives a
        // different key.
        byte[] both = new byte[64];
        Array.Copy(halfA, 0, both, 0, 32);
        Array.Copy(halfB, 0, both, 32, 32);
        byte[] ck = HKDF.DeriveKey(HashAlgorithmName.SHA256, both, 32, null, SPLIT_INFO);
        // The 64 joined bytes are cleared; the halves belong to the caller.
        Array.Clear(both, 0, both.Length);
        return ck;
    }

    public static byte[] Frame(List<string> paths)
    {
        // Each file goes under its bare file name, so files of the same name from different
        // folders are framed under the same name.
        var items = new List<(string, string)>();
        foreach (var p in paths)
            items.Add((p, Path.GetFileName(p)));
        return Frame(items);
    }

    // Frame a file list, with each item's own path to read and the name it is framed
    // under.
    public static byte[] Frame(List<(string path, string name)> items)
    {
        // The count is written in 2 bytes, so 65,535 is the most it can hold.
        if (items.Count > 65535) throw new Exception("too many files in one package (65,535 is the limit)");
        using var outp = new MemoryStream();
        // Package layout: a 2-byte big-endian count, then for each item a 2-byte name length, the
        // UTF-8 name, an 8-byte big-endian data length and the data.
        outp.WriteByte((byte)(items.Count >> 8));
        outp.WriteByte((byte)items.Count);
        foreach (var (path, framedName) in items)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(framedName);
            byte[] data = File.ReadAllBytes(path);
            outp.WriteByte((byte)(nameBytes.Length >> 8));
            outp.WriteByte((byte)nameBytes.Length);
            outp.Write(nameBytes, 0, nameBytes.Length);
            ulong n = (ulong)data.Length;
            for (int i = HEADER_LEN; i >= 0; i -= 8) outp.WriteByte((byte)(n >> i));
            outp.Write(data, 0, data.Length);
            // The file bytes are cleared once written; the stream keeps its own copy.
            Array.Clear(data, 0, data.Length);
        }
        return outp.ToArray();
    }

    // Every item under its bare file name, made safe as a name.
    public static List<KeyValuePair<string, byte[]>> Unframe(byte[] p)
    {
        var ret = new List<KeyValuePair<string, byte[]>>();
        int count = (p[0] << 8) | p[1];
        int off = 2;
        for (int i = 0; i < count; i++)
        {
            int nl = (p[off] << 8) | p[off + 1];
            off += 2;
            string name = Encoding.UTF8.GetString(p, off, nl);
            off += nl;
            ulong len = 0;
            for (int b = 0; b < 8; b++) len = (len << 8) | p[off + b];
            off += 8;
            // Checked before the casts below: a length no larger than what is left always fits in
            // an int.
            if (len > (ulong)(p.Length - off)) throw new Exception("damaged package");
            byte[] data = new byte[(int)len];
            Array.Copy(p, off, data, 0, (int)len);
            off += (int)len;
            // Only the last part of the name is kept, with \ read as /; a name left empty becomes
            // "file". Repeated names are kept as they come.
            string safe = SafeName(Path.GetFileName(name.Replace('\\', '/').Split('/').Last()));
            ret.Add(new KeyValuePair<string, byte[]>(safe.Length == 0 ? "file" : safe, data));
        }
        return ret;
    }

    // Every item under its relative path, with `\` read as `/` and each element of
    // the path made safe on its own.
    public static List<KeyValuePair<string, byte[]>> UnframePaths(byte[] p)
    {
        var ret = new List<KeyValuePair<string, byte[]>>();
        int count = (p[0] << 8) | p[1];
        int off = 2;
        for (int i = 0; i < count; i++)
        {
            int nl = (p[off] << 8) | p[off + 1];
            off += 2;
            string name = Encoding.UTF8.GetString(p, off, nl);
            off += nl;
            ulong len = 0;
            for (int b = 0; b < 8; b++) len = (len << 8) | p[off + b];
            off += 8;
            if (len > (ulong)(p.Length - off)) throw new Exception("damaged package");
            byte[] data = new byte[(int)len];
            Array.Copy(p, off, data, 0, (int)len);
            off += (int)len;
            // Empty, "." and ".." parts are dropped; every other part is made safe on
            // its own and loses any trailing dot or space, which Windows cannot keep.
            var outParts = new List<string>();
            foreach (string part in name.Replace('\\', '/').Split('/'))
            {
                if (part.Length == 0 || part == "." || part == "..") continue;
                string s = SafeName(part).TrimEnd('.', ' ');
                if (s.Length > 0) outParts.Add(s);
            }
            // For example "a\..\b." comes out as "a/b"; a name with no part left becomes "file".
            if (outParts.Count == 0) outParts.Add("file");
            ret.Add(new KeyValuePair<string, byte[]>(string.Join("/", outParts), data));
        }
        return ret;
    }

    // The server answers POST JSON: a message or {error}.
    public static JsonElement Post(string path, Dictionary<string, string> body, out int status, out string error)
    {
        status = 0;
        error = null;
        // At most two attempts.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                // A reply of any status is parsed and returned; only exceptions, timeouts among
                // them, lead to the retry. status is left for the caller to check.
                using var res = Http.PostAsync(Server + path, content).GetAwaiter().GetResult();
                status = (int)res.StatusCode;
                string text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Cloned, since the root element cannot outlive the disposed document.
                try { using var doc = JsonDocument.Parse(text); return doc.RootElement.Clone(); }
                catch { error = "unexpected reply from SPookY (HTTP " + status + ")"; return default; }
            }
            catch (Exception ex)
            {
                // A request that fails before SPookY answers goes around again once,
                // unless it was the split claim.
                if (attempt < 2 && path != "/api/split/claim")
                {
                    System.Threading.Thread.Sleep(1500);
                    continue;
                }
                // On failure the result is default, whose ValueKind is Undefined, and error says
                // why.
                error = ex.Message;
                return default;
            }
        }
    }

    public static string Message(JsonElement r)
        => r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out var v) ? v.GetString() : "no reason given";

    public static string Mask(string email)
    {
        // "ab@host" gives "a***@host"; with no '@', or '@' first, the result is "***".
        int at = email.IndexOf('@');
        if (at <= 0) return "***";
        return email.Substring(0, 1) + "***" + email.Substring(at);
    }

    public static string SafeName(string s)
    {
        // Characters the platform rejects in a file name become '_', and the name is cut to 120
        // characters.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 120 ? s.Substring(0, 120) : s;
    }

    // A name that is free, counting up from 2: "x (2).png", "x (3).png", and
    // "report (2).png.spooky" for a .spooky file, which keeps both its endings.
    public static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path);
        string f = Path.GetFileName(path), extra = "";
        // ".spooky" is 7 characters, held back so the number goes before the inner extension.
        if (f.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase))
        {
            extra = f.Substring(f.Length - 7);
            f = f.Substring(0, f.Length - 7);
        }
        string ext = Path.GetExtension(f), stem = Path.GetFileNameWithoutExtension(f);
        // When "report.png.spooky" is taken, "report (2).png.spooky" is tried, then (3) and so on
        // until a name is free.
        for (int n = 2; ; n++)
        {
            string c = Path.Combine(dir, stem + " (" + n + ")" + ext + extra);
            if (!File.Exists(c)) return c;
        }
    }
}
