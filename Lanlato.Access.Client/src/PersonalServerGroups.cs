/*
 * Reads and writes per-user server grouping layouts and per-server display names as string values
 * under the current user's registry hive, keyed by GUID. Load returns an empty layout whenever the
 * stored JSON is missing, oversized, malformed or fails validation. Update takes a named mutex
 * built from the user's SID and the profile, loads the layout, applies the caller's change and
 * writes the result back. The layout validation reuses PersonalServerNames.IsValid for group
 * names.
 */
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Lanlato.Access.Client;

/// <summary>
/// Names maps group keys to display names, Placements maps server ids to group keys, and Order
/// lists group keys; all three are mutable so that Update callbacks can edit them in place.
/// </summary>
internal sealed record PersonalGroupLayout(
    Dictionary<string, string> Names,
    Dictionary<Guid, string> Placements,
    List<string> Order)
{
    internal static PersonalGroupLayout Empty() => new([], [], []);
}

/// <summary>
/// Stores the personal server group layout of each profile in the current
/// user's registry hive. A stored layout that fails validation is replaced
/// by an empty one.
/// </summary>
internal static class PersonalServerGroups
{
    internal const string Ungrouped = "ungrouped";

    private const string Subkey = @"Software\Albelio\LanlatoAccess\ServerGroups";
    /// <summary>
    /// The same character limit is checked when a stored value is read and before a new value is
    /// written.
    /// </summary>
    private const int MaximumCharacters = 256 * 1024;

    internal static PersonalGroupLayout Load(Guid profile)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Subkey);
            var raw = key?.GetValue(profile.ToString("D")) as string;
            if (raw is null || raw.Length is 0 or > MaximumCharacters)
                return PersonalGroupLayout.Empty();
            var layout = JsonSerializer.Deserialize<PersonalGroupLayout>(raw);
            // Order entries must not be blank, and every group key must start with "personal:" and
            // have a non-empty valid name; any failure discards the whole stored layout.
            if (layout is null || layout.Names is null || layout.Placements is null || layout.Order is null
                || layout.Order.Any(string.IsNullOrWhiteSpace)
                || layout.Names.Any(pair => !pair.Key.StartsWith("personal:", StringComparison.Ordinal)
                    || pair.Value is null || pair.Value.Length == 0 || !PersonalServerNames.IsValid(pair.Value)))
                return PersonalGroupLayout.Empty();
            return layout;
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return PersonalGroupLayout.Empty();
        }
    }

    internal static PersonalGroupLayout Update(Guid profile, Action<PersonalGroupLayout> change)
    {
        if (profile == Guid.Empty)
            throw new ArgumentException("profile");
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new UnauthorizedAccessException("User SID unavailable.");
        // The Global prefix with the SID and the profile id serializes edits to one profile by the
        // same user across all sessions.
        var mutexName = $@"Global\Albelio.LanlatoAccess.ServerGroups.{sid}.{profile:N}";
        using var mutex = new Mutex(false, mutexName);
        bool held;
        // If no lock is obtained within 700 ms, the update fails with an IOException; an abandoned
        // mutex is still owned by this thread, so it counts as held.
        try { held = mutex.WaitOne(TimeSpan.FromMilliseconds(700)); }
        catch (AbandonedMutexException) { held = true; }
        if (!held)
            throw new IOException("Personal groups are being edited in another session.");
        try
        {
            // Because Load returns an empty layout for invalid stored data, an update after such a
            // failure overwrites the invalid value.
            var layout = Load(profile);
            change(layout);
            var raw = JsonSerializer.Serialize(layout);
            // The size is checked before the key is opened, so an oversized layout leaves the
            // stored value unchanged.
            if (raw.Length > MaximumCharacters)
                throw new IOException("Personal server groups exceed their storage budget.");
            using var key = Registry.CurrentUser.CreateSubKey(Subkey);
            key.SetValue(profile.ToString("D"), raw, RegistryValueKind.String);
            return layout;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}

/// <summary>
/// Personal display names for servers, stored per user. Names containing
/// control characters or bidirectional formatting characters are rejected.
/// </summary>
internal static class PersonalServerNames
{
    private const string Subkey = @"Software\Albelio\LanlatoAccess\ServerNames";
    internal const int MaximumLength = 120;

    internal static bool IsValid(string name)
    {
        // An empty name passes, and Save relies on that to delete a stored name; the listed code
        // points cover the Arabic letter mark, left-to-right and right-to-left marks, line and
        // paragraph separators, directional embeddings and overrides, and isolates.
        return name.Length <= MaximumLength
            && !name.Any(c => char.IsControl(c)
                || c is '\u061C' or '\u200E' or '\u200F'
                    or >= '\u2028' and <= '\u202E'
                    or >= '\u2066' and <= '\u2069');
    }

    internal static string? Load(Guid resourceId)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Subkey);
            // Environment variable references are left unexpanded, and the value is trimmed before
            // it is validated.
            var value = (key?.GetValue(resourceId.ToString("D"), null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) as string)
                ?.Trim();
            // An empty or invalid stored name reads as null, the same result as having no stored
            // name.
            return !string.IsNullOrEmpty(value) && IsValid(value) ? value : null;
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    internal static void Save(Guid resourceId, string? name)
    {
        if (resourceId == Guid.Empty || !IsValid(name!))
            throw new ArgumentException("name");
        using var key = Registry.CurrentUser.CreateSubKey(Subkey);
        // An empty name removes the stored value, and a missing value is not treated as an error.
        if (name!.Length == 0)
            key.DeleteValue(resourceId.ToString("D"), throwOnMissingValue: false);
        else
            key.SetValue(resourceId.ToString("D"), name, RegistryValueKind.String);
    }
}
