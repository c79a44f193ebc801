using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The MFA service's RSA-3072 wrapping key: a machine key in the Microsoft software key storage
/// provider that never leaves it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MfaCngKey
{
    private const int Bits = 3072;
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    /// <summary>
    /// Opens the key whatever its size; callers check KeySize themselves. The caller disposes the
    /// returned RSA.
    /// </summary>
    public static RSA Open(string keyName)
    {
        // RSACng duplicates the handle, so this copy can be released at once.
        using var key = CngKey.Open(keyName, Provider, CngKeyOpenOptions.MachineKey);
        return new RSACng(key);
    }

    /// <summary>
    /// Refuses an existing key, so initialization never replaces or later deletes a key it did not
    /// create.
    /// </summary>
    public static void Create(string keyName, string ownerSid)
    {
        if (CngKey.Exists(keyName, Provider, CngKeyOpenOptions.MachineKey))
            throw new IOException("MFA machine key already exists.");
        var parameters = new CngKeyCreationParameters
        {
            Provider = Provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(Bits), CngPropertyOptions.None));
        // A protected DACL granting full access only to SYSTEM and the owning service SID.
        var raw = new RawSecurityDescriptor($"D:P(A;;GA;;;SY)(A;;GA;;;{new System.Security.Principal.SecurityIdentifier(ownerSid).Value})");
        var descriptor = new byte[raw.BinaryLength];
        raw.GetBinaryForm(descriptor, 0);
        parameters.Parameters.Add(new CngProperty("Security Descr", descriptor, CngPropertyOptions.Persist | DaclSecurityInformation));
        using var created = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
    }

    public static void DeleteCreatedDuringRollback(string keyName)
    {
        using var key = CngKey.Open(keyName, Provider, CngKeyOpenOptions.MachineKey);
        key.Delete();
    }
}
