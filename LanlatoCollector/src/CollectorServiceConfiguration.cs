/*
 * Loads the collector service's JSON settings and checks them before the service uses them. Load
 * accepts files of 1 to 16 KiB, rejects unknown JSON members and missing required constructor
 * values, and requires the three data paths to be fully qualified. A nonzero StoreInstallationId
 * must come with a Scope whose organization and server ids are both set. It then creates the
 * parent folders of the three paths and returns a copy that records the full path of the file it
 * was read from.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

internal sealed record CollectorServiceConfiguration(
    string HeartbeatPath,
    string CheckpointPath,
    string SpoolPath,
    Guid StoreInstallationId = default,
    ExpectedPipePeer? StorePeer = null,
    ServerScope? Scope = null,
    DateTimeOffset? CollectionNotBeforeUtc = null)
{
    /// <summary>
    /// Excluded from JSON so the file itself cannot set it, and only Load fills it in.
    /// </summary>
    [JsonIgnore]
    public string ConfigPath { get; init; } = string.Empty;

    public static CollectorServiceConfiguration Load(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file or one of 16385 bytes is rejected here, before any parsing.
        if (file.Length is < 1 or > 16 * 1024) throw new InvalidDataException("Invalid collector configuration.");
        var options = new JsonSerializerOptions
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        };
        // The third argument lets a byte order mark override UTF-8 detection.
        using var reader = new StreamReader(file, Encoding.UTF8, true);
        var configuration = JsonSerializer.Deserialize<CollectorServiceConfiguration>(reader.ReadToEnd(), options)
            ?? throw new InvalidDataException("Missing collector configuration.");
        foreach (var value in new[] { configuration.HeartbeatPath, configuration.CheckpointPath, configuration.SpoolPath })
            if (!Path.IsPathFullyQualified(value)) throw new InvalidDataException("Collector paths must be absolute.");
        if (configuration.StoreInstallationId != Guid.Empty &&
            (configuration.Scope is null || configuration.Scope.OrganizationId == Guid.Empty || configuration.Scope.ServerId == Guid.Empty))
            throw new InvalidDataException("Incomplete Store IPC configuration.");
        // Creating the folders here means later writers to these paths, such as the error log in
        // Program, find them in place.
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.HeartbeatPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.CheckpointPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.SpoolPath)!);
        return configuration with { ConfigPath = Path.GetFullPath(path) };
    }
}
