using System.Text;
using SpookyDispatch;

/// <summary>
/// Under Mono, keeps a chip key (`chip`) and a PIN (`pin`), seals media (`media`, `pinmedia`) as Garrolia's lock does, or seals a file with the net48 core to the node key of this HOME, the three ways the
/// programs do: `box` (an SPKOUT1 body sealed to self and tagged, as `lock` makes), `pieces` (a
/// PieceLock file) and `tag` (SpookyOpener's box with a self-tag added).
/// </summary>
static class MonoCore
{
    static int Main(string[] args)
    {
        // `chip`: the chip key (TPM stand-in) from the recovery code typed in, as Garrolia's setup keeps it.
        // `hold <name>`: holds that named mutex until its input closes, as a running program does.
        if (args[0] == "hold") { using var m = new Mutex(true, args[1], out _); Console.WriteLine("held"); Console.ReadLine(); return 0; }
        if (args[0] == "chip") { SpookyKeys.ChipKey.KeepFromCode(Console.ReadLine()!); return 0; }
        // `pin <pin>`: the PIN set with the recovery code typed in; prints the key behind it, which
        // Garrolia hands to the player after its PIN window.
        if (args[0] == "pin")
        {
            SpookyKeys.ChipKey.SetPinWithCode(args[1], Console.ReadLine()!);
            SpookyKeys.ChipKey.UnlockPin(args[1], out var secret);
            Console.WriteLine(SpookyKeys.ChipKey.PinNode(SpookyKeys.ChipKey.Find()!, secret!));
            return 0;
        }
        var node = DeviceKey.FindNodeKey()!;
        var data = File.ReadAllBytes(args[1]);
        switch (args[0])
        {
            case "media":
                // A song or video as Garrolia's lock seals one: in pieces, to the chip key, self-tagged.
                var chip = DeviceKey.ReadNodeKey()!;
                File.WriteAllBytes(args[1] + ".SPookY", SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(data, chip, true), chip));
                break;
            case "box":
                var name = Encoding.UTF8.GetBytes(Path.GetFileName(args[1]));
                var body = new byte[9 + name.Length + data.Length];
                Encoding.ASCII.GetBytes("SPKOUT1").CopyTo(body, 0);
                body[7] = (byte)(name.Length >> 8); body[8] = (byte)name.Length;
                name.CopyTo(body, 9); data.CopyTo(body, 9 + name.Length);
                File.WriteAllBytes(args[1] + ".SPookY", SealBox.SealToSelfTagged(body, false));
                break;
            case "pinmedia":
                // Media locked with a PIN, as Garrolia's lock does it: sealed to the PIN's key, flag 0x04, tagged by the chip key.
                var pinned = SpookyOpener.SealToPublic(data, SpookyOpener.PublicOf(args[2]), true);
                pinned[7] |= 0x04;
                File.WriteAllBytes(args[1] + ".SPookY", SpookyStamp.AddSelfTag(pinned, DeviceKey.ReadNodeKey()!));
                break;
            case "pieces":
                using (var s = new MemoryStream(data)) PieceLock.LockStreamTo(args[1] + ".spk", s, data.Length, node, false);
                break;
            case "tag":
                File.WriteAllBytes(args[1] + ".tag", SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(data, node), node));
                break;
            default: return 2;
        }
        return 0;
    }
}
