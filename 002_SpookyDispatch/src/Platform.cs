using System;
using System.Security.Cryptography;
using SpookyKeys;

namespace SpookyDispatch;

/// <summary>
/// This computer's SPookY identity for the app: the node key and the signing key, both kept by the chip
/// (ChipKey), and the safety-code prompt.
/// </summary>
static class Platform
{
    public static string? NodeKey() => Program.FindNodeKey();

    /// <summary>The signing key's public half (SubjectPublicKeyInfo), or null when this computer isn't set up.</summary>
    public static byte[]? MyPublicKey()
    {
        if (NodeKey() == null) return null;
        using var key = ChipKey.SigningKey(out _);
        return key?.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Signs with the chip's key: P-256 ECDSA over SHA-256, in IEEE P1363 form, as the call pages check it.</summary>
    public static bool SignForCall(byte[] data, out byte[] signature, out byte[] publicKey, out string error)
    {
        signature = Array.Empty<byte>(); publicKey = Array.Empty<byte>(); error = "";
        if (NodeKey() == null) { error = "this computer isn't set up with SPookY yet"; return false; }
        try
        {
            using var key = ChipKey.SigningKey(out _);
            if (key == null) { error = "the security chip didn't answer"; return false; }
            signature = key.SignData(data, HashAlgorithmName.SHA256);
            publicKey = key.ExportSubjectPublicKeyInfo();
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>The safety-code prompt (Garrolia confirm, through Gui); the name and email typed when confirmed.</summary>
    public static (bool Ok, string Name, string Email) AskSafetyCode(string mode, string code, string device, string name, string email, string known)
    {
        Gui.Role = "call";
        Gui.Code = code;
        if (mode == "show") { Gui.PeerId = device; Gui.ShowCode(); Gui.Reset(); return (true, name, email); }
        return Gui.Ask(mode, device, name, email, known);
    }
}
