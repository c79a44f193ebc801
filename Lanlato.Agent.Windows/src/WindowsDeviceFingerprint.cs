using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Names this Windows installation to the portal without sending its raw identifier: the SHA-256
/// of the machine's MachineGuid under a Lanlato label, as lowercase hex.
/// </summary>
public static class WindowsDeviceFingerprint
{
    /// <summary>
    /// Null off Windows or when the value is missing or unreadable, so the caller omits the header
    /// instead of failing its requests.
    /// </summary>
    public static string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view reads the same value from a 32-bit process.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            if (key?.GetValue("MachineGuid") is not string value || !Guid.TryParse(value, out var machineGuid)) return null;
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("Lanlato3.DeviceFingerprint.v1\0" + machineGuid.ToString("D"))));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
