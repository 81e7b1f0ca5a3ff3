using System.Text;
using SpookyDispatch;

/// <summary>
/// Under Mono, seals a file with the net48 core to the node key of this HOME, the three ways the
/// programs do: `box` (an SPKOUT1 body sealed to self and tagged, as `lock` makes), `pieces` (a
/// PieceLock file) and `tag` (SpookyOpener's box with a self-tag added).
/// </summary>
static class MonoCore
{
    static int Main(string[] args)
    {
        var node = DeviceKey.FindNodeKey()!;
        var data = File.ReadAllBytes(args[1]);
        switch (args[0])
        {
            case "box":
                var name = Encoding.UTF8.GetBytes(Path.GetFileName(args[1]));
                var body = new byte[9 + name.Length + data.Length];
                Encoding.ASCII.GetBytes("SPKOUT1").CopyTo(body, 0);
                body[7] = (byte)(name.Length >> 8); body[8] = (byte)name.Length;
                name.CopyTo(body, 9); data.CopyTo(body, 9 + name.Length);
                File.WriteAllBytes(args[1] + ".SPookY", SealBox.SealToSelfTagged(body, false));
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
