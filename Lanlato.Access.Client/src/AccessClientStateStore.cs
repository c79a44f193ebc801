using System.Text.Json;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

/// <summary>
/// The device registration of the current user, one JSON file. The CNG keys it names stay in the
/// user's key store; the file holds only ids, fingerprints and status.
/// </summary>
internal sealed class AccessClientStateStore
{
    private readonly string path;

    /// <summary>
    /// Null selects the per-user default, %LOCALAPPDATA%\Albelio\LanlatoAccess\access-client-state.json.
    /// </summary>
    internal AccessClientStateStore(string? path)
    {
        this.path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Albelio", "LanlatoAccess", "access-client-state.json");
    }

    /// <summary>
    /// Null when nothing is stored. An unreadable record is InvalidDataException, never null, so a
    /// damaged file is not taken for an unregistered device.
    /// </summary>
    internal AccessClientState? Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<AccessClientState>(File.ReadAllBytes(path))
                ?? throw new InvalidDataException("Access client state is empty.");
        }
        catch (JsonException error) { throw new InvalidDataException("Access client state is malformed.", error); }
    }

    /// <summary>
    /// Written to a sibling and moved over the record, so a crash leaves the old or the new record,
    /// never half of one.
    /// </summary>
    internal void Save(AccessClientState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(state));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the record only while it is still the one the caller read; a record written since
    /// is refused with InvalidOperationException. Nothing stored counts as deleted.
    /// </summary>
    internal void DeleteExact(AccessClientState state)
    {
        var stored = Load();
        if (stored is null) return;
        if (stored != state) throw new InvalidOperationException("Access client state changed.");
        File.Delete(path);
    }
}
