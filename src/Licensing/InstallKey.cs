using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;
using TalroTix.Station;

namespace TalroTix.Licensing;

/// <summary>
/// This install's device-bound key material: 32 random bytes kept in the state directory, sealed (AES-GCM) under
/// a key derived from the hardware fingerprint, so a copy moved to another machine does not open. Purpose keys
/// are derived from it per install id and label.
/// </summary>
internal static class InstallKey
{
    internal enum Found
    {
        /// <summary>No material existed; new material was created.</summary>
        Created,
        /// <summary>Material of this device was found.</summary>
        Existing,
        /// <summary>Material existed but does not open on this device; it was replaced.</summary>
        Invalid
    }

    private const string FileName = "install.key";
    private const int MaterialLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    /// <summary>Loads this device's material, creating (or replacing unreadable) material as needed.</summary>
    internal static (byte[] Material, Found Status) LoadOrCreate()
    {
        var path = StationRuntime.ResolveStatePath(FileName);
        Found status;
        if (File.Exists(path))
        {
            var existing = TryOpen(File.ReadAllBytes(path));
            if (existing != null)
                return (existing, Found.Existing);
            status = Found.Invalid;
            Log.Warning("Activation: the install key at {Path} does not belong to this device; replacing it.", path);
        }
        else
        {
            status = Found.Created;
        }

        var material = RandomNumberGenerator.GetBytes(MaterialLength);
        File.WriteAllBytes(path, Seal(material));
        return (material, status);
    }

    /// <summary>This device's material, or null when there is none (or it does not open here).</summary>
    internal static byte[]? Load()
    {
        try
        {
            var path = StationRuntime.ResolveStatePath(FileName);
            return File.Exists(path) ? TryOpen(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Activation: the install key could not be read.");
            return null;
        }
    }

    /// <summary>A 32-byte key for one purpose: HMAC-SHA256 of "label|installId" under the material.</summary>
    internal static byte[] Derive(byte[] material, string installId, string label)
    {
        using var hmac = new HMACSHA256(material);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(label + "|" + installId));
    }

    private static byte[] DeviceKey()
        => SHA256.HashData(Encoding.UTF8.GetBytes("install-key|" + HardwareFingerprint.Compute()));

    private static byte[] Seal(byte[] material)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var cipher = new byte[material.Length];
        var tag = new byte[TagLength];
        using (var aes = new AesGcm(DeviceKey(), TagLength))
            aes.Encrypt(nonce, material, cipher, tag);

        var sealedBytes = new byte[NonceLength + TagLength + cipher.Length];
        nonce.CopyTo(sealedBytes, 0);
        tag.CopyTo(sealedBytes, NonceLength);
        cipher.CopyTo(sealedBytes, NonceLength + TagLength);
        return sealedBytes;
    }

    private static byte[]? TryOpen(byte[] sealedBytes)
    {
        if (sealedBytes.Length != NonceLength + TagLength + MaterialLength)
            return null;

        try
        {
            var material = new byte[MaterialLength];
            using var aes = new AesGcm(DeviceKey(), TagLength);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceLength), sealedBytes.AsSpan(NonceLength + TagLength),
                sealedBytes.AsSpan(NonceLength, TagLength), material);
            return material;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
