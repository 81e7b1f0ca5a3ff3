using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SpookyDispatch;

/// <summary>
/// What waits to be delivered: one list per user, kept encrypted beside the other small files, and edited
/// under a lock that holds across processes (Garrolia's commands and its agent both edit it).
/// </summary>
static class SendQueue
{
    public class Item
    {
        public string FilePath { get; set; } = "";
        public string Email { get; set; } = "";
        public string Until { get; set; } = "";        // round-trip UTC text; "" means no end
        public string Added { get; set; } = "";
        public string Ticket { get; set; } = "";
        public string Group { get; set; } = "";
        public string Devices { get; set; } = "";      // SPookY IDs to ring, comma-separated; "" emails a link
        public string DeviceNames { get; set; } = "";
        public bool Verify { get; set; }
        public bool Invited { get; set; }
    }

    const string File = "queue.lst", Purpose = "SPookY-queue-wrap-v1";
    const string LockName = @"Local\GarroliaSendQueue";

    public static List<Item> Load() => SecretFile.Load<List<Item>>(File, Purpose);

    /// <summary>Load, change and save, with every other editor kept out meanwhile.</summary>
    public static void Edit(Action<List<Item>> change)
    {
        using var gate = new Mutex(false, LockName);
        bool held = false;
        try { held = gate.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { held = true; }
        try
        {
            var list = Load();
            change(list);
            if (!SecretFile.Save(File, Purpose, list)) throw new InvalidOperationException("the send queue couldn't be saved on this computer");
        }
        finally { if (held) gate.ReleaseMutex(); }
    }

    static DateTime? Time(string s) =>
        DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : null;

    /// <summary>How long it keeps trying: "for 7 days", "for 2 hours", "until Dec 14, 5:30 PM", or no end.</summary>
    public static string WhenText(Item it)
    {
        if (Time(it.Until) is not { } until) return "with no end date, until you cancel it";
        var span = until - (Time(it.Added) ?? DateTime.UtcNow);
        string For(int n, string unit) => "for " + n + " " + unit + (n == 1 ? "" : "s");
        if (span.TotalMinutes >= 1 && span.TotalDays <= 30)
        {
            var rounded = TimeSpan.FromMinutes(Math.Round(span.TotalMinutes));
            if (rounded.TotalDays >= 1 && rounded.TotalHours % 24 == 0) return For((int)rounded.TotalDays, "day");
            if (rounded.TotalHours >= 1 && rounded.TotalMinutes % 60 == 0) return For((int)rounded.TotalHours, "hour");
            if (rounded.TotalHours < 1) return For((int)rounded.TotalMinutes, "minute");
        }
        return "until " + until.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
    }
}
