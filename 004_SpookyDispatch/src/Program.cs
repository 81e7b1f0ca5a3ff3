using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SpookyKeys;
using static Rtc;

/*
 * SPookY Link: send a sealed SPookY file directly between two computers.
 * USAGE:
 *   ElsaLor send <file>              (prints the Link ID to give them)
 *   ElsaLor receive <LINK ID>
 * The two computers find each other through the SPookY mailbox (it holds the
 * setup text the two exchange: the offer, then the answer) and then talk
 * directly to each other. The file itself never goes through the mailbox, and
 * the setup text is signed with each device's SPookY signing key so the
 * mailbox can't hand either side a fake one.
 */
partial class Program
{
    /// <summary>
    /// Flags are stripped from args as they are read, so that afterwards args[0] is the mode and
    /// args[1], args[2] are its operands, wherever the flags appeared.
    /// </summary>
    static void Main(string[] args)
    {
        // --quiet: nobody is watching. A device that would need a person to
        // confirm it stops the run instead of asking.
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        if (quiet) args = Array.FindAll(args, x => x != "--quiet");
        // --ticket <code>: posted with the offer, so the server hears whether
        // the file arrived or was stopped.
        string ticket = "";
        int ti = Array.IndexOf(args, "--ticket");
        if (ti >= 0 && ti + 1 < args.Length)
        {
            // Stored trimmed and lower-cased, the same way the Link ID is normalised on the
            // receive side.
            ticket = args[ti+1].Trim().ToLowerInvariant();
            args = Array.FindAll(args, x => x != "--ticket" && x != args[ti+1]);
        }
        // --invite: together with --ticket, the server also emails an
        // invitation to the address given (not when devices are being rung).
        bool invite = Array.IndexOf(args, "--invite") >= 0;
        if (invite) args = Array.FindAll(args, x => x != "--invite");
        // --verify: compare the safety code and say YES, even with a device
        // that is already in the Rolodex.
        bool verifyToo = Array.IndexOf(args, "--verify") >= 0;
        if (verifyToo) args = Array.FindAll(args, x => x != "--verify");
        // --devices ID[,ID]: the SPookY IDs to ring once the offer is posted.
        var ringDevices = new List<string>();
        int rd = Array.IndexOf(args, "--devices");
        if (rd >= 0 && rd + 1 < args.Length)
        {
            // Only IDs of the exact form XXXX-XXXX-XXXX in upper-case hex are kept, and each only
            // once. Lower-case or malformed entries are dropped without a message, so "--devices"
            // with nothing valid rings nobody.
            foreach (var x in args[rd+1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Regex.IsMatch(x, "^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$") && !ringDevices.Contains(x))
                    ringDevices.Add(x);
            // Taken into a local before args is reassigned, so the filter compares against the
            // original value.
            string dv = args[rd+1];
            args = Array.FindAll(args, x => x != "--devices" && x != dv);
        }
        // --ask: the prompts go through Gui instead of being typed on this
        // console. It implies --quiet.
        Gui.On = Array.IndexOf(args, "--ask") >= 0;
        // Because --ask sets quiet, the "nobody is watching" stop further down is skipped only by
        // the Gui.On test.
        if (Gui.On) { args = Array.FindAll(args, x => x != "--ask"); quiet = true; }

        // One local command: print this device's SPookY ID. Nothing sent.
        string mode = args.Length > 0 ? args[0].ToLower() : "";
        if (mode == "id")
        {
            if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
            Console.WriteLine(DeviceKey.Id);
            return;
        }

        // SPookY first-run on a Linux computer: "setup" makes a recovery code
        // and your key; "setup restore" makes your key again from a recovery
        // code. On Windows, SPookY's own setup window does this. Setup isn't
        // the mailbox, so it runs before it.
        if (mode == "setup")
        {
            if (OperatingSystem.IsWindows())
            {
                Console.WriteLine("On Windows, SPookY's own setup window does this.");
                return;
            }
            // --replace is only seen as the third word, e.g. "setup new --replace" or "setup
            // restore --replace". Any second word other than "restore" makes a new key.
            if (LinuxKey.HasKeyFile()
                && (args.Length <= 2 || args[2] != "--replace"))
            {
                Console.WriteLine("This user already has a SPookY key. (To replace it: ElsaLor setup "
                    + (args.Length > 1 ? args[1] + " " : "new ") + "--replace)");
                return;
            }
            string recoveryCode;
            if (args.Length > 1 && args[1].ToLower() == "restore")
            {
                // Restore: take the code from the terminal and check it.
                Console.Write("Type your recovery code: ");
                recoveryCode = Console.ReadLine() ?? "";
                try { RecoveryCode.Verify(recoveryCode); }
                catch (Exception e) { Console.WriteLine(e.Message); return; }
            }
            else
            {
                recoveryCode = RecoveryCode.New();
                Console.WriteLine();
                Console.WriteLine("Your SPookY recovery code. SHOWN ONCE. WRITE IT DOWN:");
                Console.WriteLine();
                Console.WriteLine("    " + recoveryCode);
                Console.WriteLine();
                Console.Write("Type it back to check you wrote it down right: ");
                // Both strings go through RecoveryCode.Clean, so only what Clean keeps has to
                // match. A mismatch returns before any key is made.
                if (RecoveryCode.Clean(Console.ReadLine() ?? "") != RecoveryCode.Clean(recoveryCode))
                { Console.WriteLine("That doesn't match. Nothing was set up; run ElsaLor setup again."); return; }
            }
            Console.WriteLine("Making your key (a second or so)...");
            LinuxKey.KeepFromCode(recoveryCode);
            // Reloading proves the key just kept can be used before its ID is printed.
            if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
            Console.WriteLine("Done. This device is " + DeviceKey.Id + ".");
            return;
        }
        // "outbox <dest> <file>...": write the listed files into a test
        // .SPookY outbox file in the chosen folder, and nothing else (nothing
        // sent or deleted).
        if (mode == "outbox" && args.Length > 2)
        {
            if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
            var list = new List<(string Name, Func<Stream> Open, long Size)>();
            // f is declared inside the loop, so each lambda opens its own file. Files are opened
            // only when Write calls Open, but their sizes are read now.
            for (int i = 2; i < args.Length; i++) { var f = Path.GetFullPath(args[i]); list.Add((Path.GetFileName(f), () => File.OpenRead(f), new FileInfo(f).Length)); }
            Directory.CreateDirectory(args[1]);
            // The name has one-second resolution, so two runs into the same folder within a second
            // give the same path.
            string outPath = Path.Combine(Path.GetFullPath(args[1]), "test-" + DateTime.Now.ToString("HHmmss") + ".SPookY");
            SpookyDispatch.SpookyOutbox.Write(outPath, list.Count + " test files", list, DeviceKey.FindNodeKey());
            Console.WriteLine(outPath);
            return;
        }
        // "lock <file>": make a locked .SPookY outbox file for one file.
        if (mode == "lock")
        {
            if (args.Length < 2 || !File.Exists(args[1])) { Console.WriteLine("Usage: ElsaLor lock <file>"); return; }
            if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
            var source = Path.GetFullPath(args[1]);
            var bytes = File.ReadAllBytes(source);
            var nm = Encoding.UTF8.GetBytes(Path.GetFileName(source));
            // The name length is stored in two bytes, so 65535 is the most it can hold.
            if (nm.Length > 65535) { Console.WriteLine("That file name is too long."); return; }
            // Layout: 7-byte "SPKOUT1", 2-byte big-endian name length, name, contents. For a name
            // of 5 bytes, bytes 7 and 8 are 0 and 5, the name fills 9 to 13, and the contents
            // start at 14.
            var outBytes = new byte[9 + nm.Length + bytes.Length];
            Encoding.ASCII.GetBytes("SPKOUT1").CopyTo(outBytes, 0);
            outBytes[7] = (byte)(nm.Length >> 8); outBytes[8] = (byte)nm.Length;
            nm.CopyTo(outBytes, 9);
            bytes.CopyTo(outBytes, 9 + nm.Length);
            // Plaintext copies are wiped as soon as they have been used; only the sealed box stays
            // in memory.
            CryptographicOperations.ZeroMemory(bytes);
            var box = SealBox.SealToSelfTagged(outBytes, false);
            CryptographicOperations.ZeroMemory(outBytes);
            string dest = source + ".SPookY";
            File.WriteAllBytes(dest, box);
            // The written box is read back. If it does not load, it is deleted so that no
            // unreadable .SPookY file is left beside the original.
            if (Outbox.TryLoad(dest) == null) { File.Delete(dest); Console.WriteLine("Locking didn't check out; nothing was made."); return; }
            Console.WriteLine("Locked: " + dest);
            Console.WriteLine("The original is still there, unlocked. Send the .SPookY file: ./ElsaLor send \"" + Path.GetFileName(dest) + "\"");
            return;
        }
        // "contacts": show your Rolodex. "contacts test" runs a save-and-read
        // round trip and removes the test entry at the end; "contacts remove
        // <email>" takes a person out.
        if (mode == "contacts")
        {
            if (!Rolodex.Load()) { Console.WriteLine("SPookY: " + Rolodex.Problem); return; }
            if (args.Length > 1 && args[1].ToLower() == "test")
            {
                if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
                Console.WriteLine("Rolodex self-test: adding a test entry, saving it locked...");
                Rolodex.Add("Test Entry", "test@example.invalid", DeviceKey.PublicKey);
                Rolodex.Save();
                Console.WriteLine("Reading it back from disk and unlocking it...");
                if (!Rolodex.Load()) { Console.WriteLine("FAILED: " + Rolodex.Problem); return; }
                Rolodex.Show();
                // Success means the entry read back from disk carries this device's own ID.
                bool ok = Rolodex.ByEmail("test@example.invalid")?.DeviceId == DeviceKey.Id;
                Rolodex.Remove("test@example.invalid");
                Rolodex.Save();
                Console.WriteLine(ok ? "Self-test PASSED. The test entry has been removed again." : "Self-test FAILED: the entry didn't come back the same.");
                return;
            }
            if (args.Length > 2 && args[1].ToLower() == "remove")
            {
                var found = Rolodex.ByEmail(args[2]);
                if (found == null) { Console.WriteLine("Nobody with the email " + args[2] + " is in your Rolodex."); return; }
                Rolodex.Remove(args[2]); Rolodex.Save();
                Console.WriteLine($"Removed {found.Name} <{found.Email}> from your Rolodex.");
                return;
            }
            Rolodex.Show();
            return;
        }
        if ((mode != "send" && mode != "receive") || args.Length < 2)
        {
            Console.WriteLine("Usage: ElsaLor send <file> [their email]");
            Console.WriteLine("       ElsaLor receive <link id>");
            Console.WriteLine("       ElsaLor contacts");
            Console.WriteLine("       ElsaLor id");
            Console.WriteLine("       ElsaLor setup [restore]   (Linux)");
            Console.WriteLine("       ElsaLor lock <file>       (Linux)");
            Console.WriteLine("       ElsaLor contacts remove <email>");
            return;
        }

        bool sending = mode == "send";
        // A failure unless something sets it otherwise: 2 nobody answered,
        // 3 not confirmed, 4 they said no thanks.
        Environment.ExitCode = 1;
        // Which side this is, for the Gui prompts.
        Gui.Role = sending ? "send" : "receive";
        string path = sending ? Path.GetFullPath(args[1]) : "";
        // Optional: the email address this is meant for. The device that
        // answers is checked against that contact's devices.
        string toEmail = sending && args.Length > 2 ? args[2].Trim() : "";
        if (toEmail != "" && !IsEmail(toEmail))
        {
            Console.WriteLine("That doesn't look like an email address: " + toEmail);
            return;
        }
        if (sending && !File.Exists(path)) { Console.WriteLine("File not found: " + path); return; }

        // Only sealed SPookY files are sent. A sealed box is loaded now, so
        // the transfer knows what it is delivering.
        if (sending)
        {
            string sealedKind = DetectSealed(path);
            if (sealedKind == "")
            {
                Console.WriteLine("ElsaLor only sends sealed SPookY files, and this one isn't sealed:");
                Console.WriteLine("  " + path);
                Console.WriteLine("Seal it first: right-click the file > Send to > SPookY. Then send the .SPookY file it makes.");
                return;
            }
            // Only a sealed box is loaded into Transfer.Pending. A split-key package leaves
            // Pending null, and the message shows its kind instead.
            if (sealedKind == "sealed box") Transfer.Pending = Outbox.TryLoad(path);
            Console.WriteLine(Transfer.Pending != null
                ? "Sealed file check: OK (ready for delivery: " + Transfer.Pending.Name + ")"
                : "Sealed file check: OK (" + sealedKind + ")");
        }

        Console.WriteLine("ElsaLor: " + (sending ? "SEND" : "RECEIVE") + " (via the SPookY mailbox, signed)");

        // This device must have a SPookY signing key.
        if (!DeviceKey.Load()) { Console.WriteLine("SPookY: " + DeviceKey.Problem); return; }
        Console.WriteLine("This device's SPookY ID:  " + DeviceKey.Id + (DeviceKey.Created ? "   (new signing key created)" : ""));

        rtcInitLogger(3, Cb.Log);
        // A one-element native array of UTF-8 string pointers, as the configuration expects. Both
        // allocations must stay alive until cleanup frees them after the connection is deleted.
        var stun = Marshal.StringToCoTaskMemUTF8("stun:stun.l.google.com:19302");
        var servers = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(servers, stun);
        var config = new Configuration { iceServers = servers, iceServersCount = 1 };
        var pc = rtcCreatePeerConnection(ref config);
        if (pc < 0) { Console.WriteLine($"Create failed, error {pc}"); return; }
        rtcSetGatheringStateChangeCallback(pc, Cb.Gathering);
        rtcSetStateChangeCallback(pc, Cb.State);

        byte[] peerKey = Array.Empty<byte>();    // the other side's SPookY signing key

        if (sending)
        {
            // The channel exists before gathering finishes, so the offer made from the local
            // description includes it.
            Cb.Channel = rtcCreateDataChannel(pc, "spooky");
            Cb.Hook(Cb.Channel);
            // Wait for the setup to gather its addresses, then sign it and post
            // it in the mailbox: the receiver checks the signature before it
            // connects, and both people read the same short safety code.
            Cb.GatheringDone.Wait(TimeSpan.FromSeconds(15));
            // The trimmed text is what gets signed. The "\r\n" is added back only when a
            // description is handed to the library, so both sides sign and check the same bytes.
            string offerCore = LocalDesc(pc).TrimEnd();
            string linkId;
            try { linkId = Mailbox.PostOffer(Signed.Pack(offerCore, Signed.OfferData(offerCore))); }
            catch (Exception e) { Console.WriteLine($"SPookY's website can't be reached right now ({e.Message}). Nothing was sent; trying again shortly."); Environment.ExitCode = 1; cleanup(); return; }
            Console.WriteLine("Offer posted to the SPookY mailbox.");
            // A ticket links this offer to the server, so it hears how the
            // send ends. With --invite and an email (and nobody to ring), the
            // server also emails an invitation.
            if (ticket != "")
            {
                Mailbox.PostTicket(ticket, linkId, verifyToo);
                // An invitation email goes out only when no devices are being rung.
                if (invite && toEmail != "" && ringDevices.Count == 0)
                    Console.WriteLine(Mailbox.Invite(ticket, toEmail)
                        ? "Invitation emailed to " + toEmail + ": they click Receive on the computer where they want it."
                        : "Couldn't email the invitation this time; it will be tried again with the next offer.");
            }
            Console.WriteLine();
            Console.WriteLine("  LINK ID:  " + linkId);
            Console.WriteLine();
            Console.WriteLine("On the other computer, run:");
            Console.WriteLine("  ElsaLor receive " + linkId);
            // Ring the listed devices, so a card comes up there to accept
            // the files.
            if (ringDevices.Count > 0)
            {
                if (Mailbox.Ring(linkId, ringDevices))
                    Console.WriteLine("Ringing " + string.Join(", ", ringDevices) + ": a card comes up there to accept the files. No email.");
                else
                    Console.WriteLine("Couldn't ring their device this time; it will be tried again with the next offer.");
            }
            Console.WriteLine("Waiting for the receiver (up to 10 minutes)...");
            // The last argument tells the mailbox whether devices were rung.
            string answer = Mailbox.WaitForAnswer(linkId, TimeSpan.FromMinutes(10), ringDevices.Count > 0);
            // The decline marker is checked before null and before the signature check; otherwise
            // a "No thanks" would be reported as a failed signature.
            if (answer == Mailbox.Declined) { Console.WriteLine("They clicked No thanks. Nothing was sent."); Environment.ExitCode = 4; cleanup(); return; }
            if (answer == null) { Console.WriteLine("No answer arrived."); Environment.ExitCode = 2; cleanup(); return; }
            // The answer is checked against data built from this offer as well as the answer, so
            // an answer that was not made for this offer fails.
            if (!Signed.Unpack(answer, core => Signed.AnswerData(offerCore, core), out var answerDesc, out var theirKey, out string whyA))
            { Console.WriteLine($"REFUSED: the receiver's answer failed its signature check ({whyA}). Not connecting."); cleanup(); return; }
            // From here on, peerKey is only a key whose signature has been checked.
            peerKey = theirKey;
            Console.WriteLine("Receiver found: device " + DeviceKey.IdOf(theirKey) + ", signature OK. Connecting...");
            rtcSetRemoteDescription(pc, answerDesc + "\r\n", "answer");
        }
        else
        {
            rtcSetDataChannelCallback(pc, Cb.IncomingChannel);
            // Lower-cased to match the form the sender printed.
            string linkId = args[1].Trim().ToLower();
            string offer;
            try { offer = Mailbox.GetOffer(linkId); }
            catch (Exception e) { Console.WriteLine($"SPookY's website can't be reached right now ({e.Message}). Nothing was received; try again in a moment."); Environment.ExitCode = 1; cleanup(); return; }
            if (offer == null) { Console.WriteLine("That link ID wasn't found. It may have expired (10 minutes) or been mistyped."); cleanup(); return; }
            if (!Signed.Unpack(offer, core => Signed.OfferData(core), out var offerDesc, out var theirKey, out string whyO))
            { Console.WriteLine($"REFUSED: the sender's offer failed its signature check ({whyO}). Not connecting."); cleanup(); return; }
            peerKey = theirKey;
            Console.WriteLine("Offer received from device " + DeviceKey.IdOf(theirKey) + ", signature OK. Creating answer...");
            // The remote offer has to be set before an answer can be gathered and read back.
            rtcSetRemoteDescription(pc, offerDesc + "\r\n", "offer");
            Cb.GatheringDone.Wait(TimeSpan.FromSeconds(15));
            string answerCore = LocalDesc(pc).TrimEnd();
            // Signed over the offer text exactly as the sender signed it, so the sender's
            // AnswerData check rebuilds the same data.
            try { Mailbox.PostAnswer(linkId, Signed.Pack(answerCore, Signed.AnswerData(offerDesc, answerCore))); }
            catch (Exception e) { Console.WriteLine($"SPookY's website can't be reached right now ({e.Message}). Nothing was received; try again in a moment."); Environment.ExitCode = 1; cleanup(); return; }
            Console.WriteLine("Answer posted to the mailbox. Waiting for the connection...");
        }

        if (!Cb.Opened.Wait(TimeSpan.FromSeconds(30)))
        { Console.WriteLine("No connection within 30 seconds."); cleanup(); return; }

        Console.WriteLine();
        Console.WriteLine("*** DATA CHANNEL OPEN. The two sides are connected. ***");
        DescribePath(pc);   // prints the full candidate path, so you can SEE if a relay is involved
        // Computed only once the channel is open, from this connection, so both ends show the code
        // for the same session.
        string code = SafetyCode(pc);
        Gui.Code = code;
        Gui.PeerId = DeviceKey.IdOf(peerKey);

        // Decide how to proceed. A contact is remembered by their SPookY ID on
        // this computer, so a device already confirmed is recognized
        // automatically on the next send.
        if (!Rolodex.Load()) { Console.WriteLine("SPookY: " + Rolodex.Problem); cleanup(); return; }
        var known = Rolodex.ByKey(peerKey);
        // Who this is meant for: the devices on file for that email, or an
        // entry for that email with no device yet.
        var targets = toEmail != "" ? Rolodex.DevicesOf(toEmail) : new List<Rolodex.Entry>();
        // An entry with an empty PublicKey is an email card with no device yet. Emails are
        // compared ignoring case.
        var fallback = toEmail != "" ? Rolodex.Entries.Find(e => e.PublicKey == "" && string.Equals(e.Email, toEmail, StringComparison.OrdinalIgnoreCase)) : null;
        var intended = targets.Count > 0 ? targets[0] : fallback;
        bool unknownOfKnown = targets.Count == 0 && fallback != null;              // email is a contact, device is not
        // Rolodex keys are compared as Base64 strings of the raw key.
        bool newDeviceForKnown = targets.Count > 0 && !targets.Exists(t => t.PublicKey == Convert.ToBase64String(peerKey));   // this exact key isn't one of theirs
        string knownDevices = string.Join(", ", targets.ConvertAll(e => e.DeviceId));
        // The other side holds this device's own key: sent to yourself.
        bool self = CryptographicOperations.FixedTimeEquals(peerKey, DeviceKey.PublicKey);
        // No question only for yourself, or for a device already in the
        // Rolodex that belongs to the intended contact (or when nobody in
        // particular was named), and when --verify wasn't given. Everything
        // else asks, and --quiet without Gui stops there: nobody is watching.
        bool ask = !(self || (!verifyToo && !newDeviceForKnown && !unknownOfKnown && known != null && (targets.Count == 0 || targets.Contains(known))));
        // When ask is false and this is not self, known is non-null, so the note can use
        // known.Name.
        Gui.WillAsk = ask;

        // Same codes on both screens = nobody in the middle of the connection.
        // The read-aloud line changes with what's actually needed.
        var note = self
            ? "  This is this same computer and Windows account (you sent it to yourself).\n  No need to compare codes."
            : !ask
            ? $"  Verified automatically: this is the device you confirmed for {known.Name} on {known.Confirmed}.\n  No need to compare codes."
            : "  Read it to the other person. If both screens show the same code,\n  nobody is sitting in the middle of this connection.";
        // Red for a new device of a known contact, green when nothing is asked (self included),
        // yellow otherwise.
        WriteCode(code, newDeviceForKnown ? ConsoleColor.Red : !ask ? ConsoleColor.Green : ConsoleColor.Yellow, note);

        if (quiet && ask && !Gui.On)
        {
            // Nobody is here to confirm this device: stop, and tell the
            // other side.
            Console.WriteLine("  BACKGROUND SEND STOPPED: this device needs a person to confirm it first.");
            Console.WriteLine("  Nothing was sent; your copy was kept.");
            Transfer.SendControl(Cb.Channel, "NO");
            // Half a second lets the NO message leave before cleanup tears the channel down.
            Thread.Sleep(500);
            Environment.ExitCode = 3;
            cleanup();
            return;
        }
        bool proceed;
        if (self)
        {
            Console.WriteLine("  Sending to yourself on this computer: no code to compare.");
            proceed = true;
        }
        // A device never confirmed for the contact this is meant for stops
        // the line, naming who the answer claims to be and what is on file,
        // so "someone else is pretending to be them" is impossible to miss.
        else if (newDeviceForKnown && intended != null && known == null)
        {
            // Reached only for a contact with devices on file whose device list lacks this key,
            // and the key is in nobody's card.
            Console.WriteLine();
            Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            Console.WriteLine("  !!               NEW DEVICE FOR SOMEONE YOU KNOW                    !!");
            Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            Console.WriteLine($"  You meant to send to {intended.Name} <{intended.Email}>.");
            Console.WriteLine($"  The devices you've confirmed for them: {knownDevices}.");
            Console.WriteLine($"  The device that answered is {DeviceKey.IdOf(peerKey)}.");
            if (known != null) Console.WriteLine($"  That device is in your Rolodex as {known.Name} <{known.Email}>.");
            Console.WriteLine("  It may be their new computer, or it may be someone pretending to be them.");
            Console.WriteLine("  Call them or see them in person, and compare the safety code above.");
            Console.WriteLine();
            // Handed to the Gui prompt, which shows the devices already on file.
            Gui.Known = knownDevices;
            proceed = AskConsent(peerKey, intended.Email, intended.Name, strict: true);
        }
        else if ((intended == null || unknownOfKnown || newDeviceForKnown) && toEmail != "" && known != null)
        {
            // The device is known, but under another person than the email this is meant for.
            Console.WriteLine($"  Note: this device is in your Rolodex as {known.Name} <{known.Email}>, not {toEmail}.");
            // CHECKING keeps the other side waiting while this prompt is open.
            Transfer.SendControl(Cb.Channel, "CHECKING");
            if (Gui.On) proceed = Gui.Ask("other", peerKey, intended != null && intended.Name != "" ? intended.Name : toEmail, toEmail, known.Name + " <" + known.Email + ">").Ok;
            else
            {
                Console.Write("  Do the safety codes match? (Y/N): ");
                string ans = (Console.ReadLine() ?? "").Trim().ToUpper();
                proceed = ans == "Y" || ans == "YES";
            }
            if (proceed)
            {
                // YES adds this device to that email's card too. The Rolodex
                // is re-read first, so changes made meanwhile are kept.
                Rolodex.Load();
                // Falls back to the email as the name when there is no named card for it.
                Rolodex.Add(intended != null && intended.Name != "" ? intended.Name : toEmail, toEmail, peerKey);
                Rolodex.Save();
                Console.WriteLine($"  Sending. Device {DeviceKey.IdOf(peerKey)} is on {toEmail}'s card now too, and stays on {known.Name}'s.");
            }
            if (!proceed) Console.WriteLine("  Not sending.");
        }
        else if (known != null && verifyToo)
        {
            // YOU asked for verification: let the codes be compared and take
            // a YES, instead of waving it past.
            Console.WriteLine($"  Connected to {known.Name} <{known.Email}>. Verify-with-a-safety-code was asked for: compare the code above.");
            Transfer.SendControl(Cb.Channel, "CHECKING");
            if (Gui.On) proceed = Gui.Ask("verify", peerKey, known.Name, known.Email, "").Ok;
            else
            {
                Console.Write("  Have you compared THIS safety code with them by phone or in person? Type YES to continue: ");
                proceed = (Console.ReadLine() ?? "").Trim().ToUpper() == "YES";
            }
            if (!proceed) Console.WriteLine("  Not confirmed. Disconnecting; nothing was sent.");
        }
        else if (known != null)
        {
            // A known device of the intended contact, or no contact named: sent without a
            // question.
            Console.WriteLine($"  Connected to {known.Name} <{known.Email}>: in your Rolodex, verified {known.Confirmed}.");
            proceed = true;
        }
        else
        {
            // Unknown device: confirm the safety code, then save the person.
            proceed = AskConsent(peerKey, toEmail, unknownOfKnown ? intended.Name : "");
        }
        if (!proceed)
        {
            Transfer.SendControl(Cb.Channel, "NO");   // tell the other side, so nothing lingers
            // Half a second for NO to be delivered before the channel is deleted.
            Thread.Sleep(500);
            // Not confirmed: distinct from a transport failure.
            Environment.ExitCode = 3;
            // Only the sender reports a stop to the server; the ticket belongs to the offer.
            if (sending && ticket != "") Mailbox.TicketStopped(ticket);
            cleanup();
            return;
        }

        if (sending)
        {
            // Both sides confirm the code. The sending side waits for the
            // other computer's answer before anything is sent.
            Console.WriteLine("  Waiting for the other side to confirm too...");
            // Both a reply and a positive one are needed. Waiting gives up after five minutes.
            if (!Transfer.PeerAnswered.Wait(TimeSpan.FromMinutes(5)) || !Transfer.PeerReady)
            {
                Console.WriteLine("  The other side did not confirm the safety code. Nothing was sent; your copy was kept.");
                // Exit 3 only when the other side really said no; a silent timeout keeps exit 1.
                if (Transfer.PeerAnswered.IsSet && !Transfer.PeerReady) { Environment.ExitCode = 3; if (ticket != "") Mailbox.TicketStopped(ticket); }
                cleanup(); return;
            }
            Console.WriteLine("  Both sides confirmed.");
            Console.WriteLine();
            Transfer.SendFile(Cb.Channel, path);
            // A confirmed delivery over a ticketed send: tell the server.
            if (Transfer.Confirmed && ticket != "") Mailbox.TicketDone(ticket);
        }
        else
        {
            // Tell the sender what this receiver can do, then that it is
            // ready for the file.
            Transfer.SendControl(Cb.Channel, "CAPS pieces1 resume1");
            Transfer.SendControl(Cb.Channel, "READY");

            Console.WriteLine("Waiting for the file...");
            // Wait as long as the file keeps arriving; give up after 5
            // minutes of nothing.
            if (!Transfer.WaitWhileBusy(TimeSpan.FromMinutes(5)))
                Console.WriteLine("The file stopped arriving (nothing for 5 minutes).");
            else
                Console.WriteLine(Transfer.Result);
            Thread.Sleep(1000);   // let the peer handle the description close cleanly
        }
        cleanup();
        return;

        void cleanup()
        {
            // Only a channel handle that was actually set (non-negative) is deleted.
            if (Cb.Channel >= 0) rtcDeleteDataChannel(Cb.Channel);
            rtcDeletePeerConnection(pc);
            // The library is shut down before the native strings its configuration pointed at are
            // freed.
            rtcCleanup();
            Marshal.FreeHGlobal(servers);
            Marshal.FreeCoTaskMem(stun);
            Console.WriteLine("Done.");
        }
    }
}
