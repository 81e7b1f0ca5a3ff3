using System;
using System.Security.Cryptography;
using SpookyKeys;

namespace SpookyDispatch;

/// <summary>
/// This computer's SPookY identity for the app: the node key kept by the chip (ChipKey), the device's
/// signing key (DeviceKey, the one GarroliaLink signs with: the chip's on Windows), and the safety-code prompt.
/// </summary>
static class Platform
{
    public static string? NodeKey() => Program.FindNodeKey();

    /// <summary>The signing key's public half (SubjectPublicKeyInfo), or null when this computer isn't set up.</summary>
    public static byte[]? MyPublicKey()
    {
        if (NodeKey() == null) return null;
        return DeviceKey.Load() ? DeviceKey.PublicKey : null;
    }

    /// <summary>Signs with the device's key: P-256 ECDSA over SHA-256, in IEEE P1363 form, as the call pages check it.</summary>
    public static bool SignForCall(byte[] data, out byte[] signature, out byte[] publicKey, out string error)
    {
        signature = Array.Empty<byte>(); publicKey = Array.Empty<byte>(); error = "";
        if (NodeKey() == null) { error = "this computer isn't set up with SPookY yet"; return false; }
        try
        {
            if (!DeviceKey.Load()) { error = DeviceKey.Problem; return false; }
            signature = DeviceKey.Sign(data);
            publicKey = DeviceKey.PublicKey;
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
