/*
 * Runs one of six command-line modes against a fully qualified JSON configuration path. The
 * non-service modes validate the configuration, provision or roll back the signing key and state
 * database, check them, or verify a diagnostic bundle, and each returns at once. "--service"
 * instead hosts MfaWorker under the Service Control Manager. Exit codes are 2 for rejected
 * arguments, 1 for any exception, 3 for a failed check and 0 for success.
 * MfaServiceConfiguration.Load validates the configuration for every mode, and MfaProvisioning
 * creates the key before the store so that a failed store step can remove the key.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Lanlato.Agent.Core;
using Lanlato.Agent.Mfa;
using Lanlato.Agent.MfaService;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Three arguments are accepted only with --diagnose-bundle, where the third is the bundle
        // path; any other argument count must be exactly two.
        var diagnosticMode = args.Length == 3 && args[0] == "--diagnose-bundle";
        // Rejected arguments return 2 before any file is read, and so before the try block that
        // maps failures to 1.
        if (!OperatingSystem.IsWindows() ||
            !diagnosticMode && args.Length != 2 ||
            args[0] is not ("--validate-config" or "--initialize" or "--check" or "--rollback-initialize" or "--service" or "--diagnose-bundle") ||
            !Path.IsPathFullyQualified(args[1]) || diagnosticMode && !Path.IsPathFullyQualified(args[2]))
            return 2;

        try
        {
            // Every recognized non-service mode returns inside this block, so only --service
            // reaches the host setup below.
            if (args[0] != "--service")
            {
                var config = MfaServiceConfiguration.Load(args[1]);
                if (args[0] == "--validate-config") return 0;
                if (args[0] == "--initialize") { MfaProvisioning.Initialize(config); return 0; }
                if (args[0] == "--check")
                {
                    using var key = MfaCngKey.Open(config.KeyName);
                    using var store = MfaStateStore.Open(config.DatabasePath, config.Binding);
                    // The check passes only if the key opens at 3072 bits and the store reports
                    // "ok"; a failure to open either throws and yields 1 rather than 3.
                    return key.KeySize == 3072 && store.Integrity() == "ok" ? 0 : 3;
                }
                if (args[0] == "--diagnose-bundle")
                {
                    var bundle = File.ReadAllBytes(args[2]);
                    // The bundle must be between 2 and 45056 bytes inclusive before it is handed
                    // to the codec.
                    if (bundle.Length is < 2 or > 45056)
                        throw new InvalidDataException("MFA diagnostic bundle size rejected.");
                    using var key = MfaCngKey.Open(config.KeyName);
                    using var policyKey = PolicyPublicKey(config);
                    // Verify reports rejection by throwing, so the marker line is printed only for
                    // an accepted bundle. The catch then adds the exception message because this
                    // is diagnostic mode.
                    MfaProvisioningCodec.Verify(bundle, config.Binding, DateTimeOffset.UtcNow, true, policyKey, key);
                    Console.WriteLine("MFA_BUNDLE_VERIFIED");
                    return 0;
                }
                if (args[0] == "--rollback-initialize") { MfaProvisioning.RollbackInitialize(config); return 0; }
            }
            // Service mode refuses to run from an interactive console.
            if (!WindowsServiceHelpers.IsWindowsService()) throw new InvalidOperationException("MFA service mode requires SCM.");
            // With DisableDefaults and empty Args, the host adds no default configuration sources
            // or command-line values, and the content root is the executable's directory.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = Array.Empty<string>(),
                DisableDefaults = true,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoMfa");
            // All logging providers are removed, so host and worker log calls go nowhere.
            builder.Logging.ClearProviders();
            // If the worker faults, the host stops instead of continuing without it, and shutdown
            // waits at most five seconds.
            builder.Services.Configure<HostOptions>(options =>
            {
                options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
            });
            // The configuration is loaded again when the container first resolves it, and reaches
            // MfaWorker through dependency injection.
            builder.Services.AddSingleton(_ => OperatingSystem.IsWindows()
                ? MfaServiceConfiguration.Load(args[1])
                : throw new PlatformNotSupportedException("Windows service required."));
            builder.Services.AddHostedService<MfaWorker>();
            await builder.Build().RunAsync();
            return Environment.ExitCode;
        }
        catch (Exception exception)
        {
            // Outside diagnostic mode, only the exception's type name is written, never its
            // message.
            Console.Error.WriteLine("Lanlato MFA startup failed: " + exception.GetType().Name +
                                    (diagnosticMode ? ": " + exception.Message : string.Empty));
            return 1;
        }
    }

    /// <summary>
    /// Decodes the Base64 SubjectPublicKeyInfo and requires that the import consumes every byte and
    /// that the key is 3072 bits. The caller owns and must dispose the returned key. On any
    /// failure, including bad Base64, the key is disposed and the exception is rethrown.
    /// </summary>
    internal static RSA PolicyPublicKey(MfaServiceConfiguration config)
    {
        if (config.PolicyPublicKeySpki is null)
            throw new InvalidDataException("MFA policy authority is not configured.");
        var key = RSA.Create();
        try
        {
            var bytes = Convert.FromBase64String(config.PolicyPublicKeySpki);
            key.ImportSubjectPublicKeyInfo(bytes, out var read);
            if (read != bytes.Length || key.KeySize != 3072) throw new CryptographicException();
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }
}

internal sealed record MfaServiceConfiguration(
    string DatabasePath,
    string HeartbeatPath,
    string KeyName,
    Guid InstallationId,
    string OwnerSid,
    MfaStoreBinding Binding,
    long PolicyVersion,
    bool ActivationAllowed,
    ExpectedPipePeer? TransportPeer = null,
    string? PolicyPublicKeySpki = null)
{
    public static MfaServiceConfiguration Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked before parsing, so an empty file or one over 16 KiB is never parsed.
        if (stream.Length is < 1 or > 16_384) throw new InvalidDataException("Invalid MFA configuration.");
        // The cast to int cannot overflow because the length was already limited to 16 KiB.
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // StrictJson refuses duplicate names; unknown members and missing required constructor
        // parameters fail deserialization.
        using var document = StrictJson.ParseObject(bytes, 16_384);
        var configuration = document.Deserialize<MfaServiceConfiguration>(IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Missing MFA configuration.");
        // Relative paths would resolve against the working directory, so both paths must be
        // absolute.
        if (!Path.IsPathFullyQualified(configuration.DatabasePath) || !Path.IsPathFullyQualified(configuration.HeartbeatPath))
            throw new InvalidDataException("MFA paths must be absolute.");
        // The store binding names this installation, and the pipes and the key belong to the
        // LanlatoMfa service. Unavailable replies carry PolicyVersion, which must be at least 1.
        if (configuration.InstallationId == Guid.Empty || configuration.Binding?.InstallationId != configuration.InstallationId
            || string.IsNullOrWhiteSpace(configuration.KeyName) || configuration.PolicyVersion < 1
            || !string.Equals(configuration.OwnerSid, PipePeerIdentity.ServiceSid("LanlatoMfa"), StringComparison.Ordinal))
            throw new InvalidDataException("MFA service binding rejected.");
        // The provisioning listener starts whenever a policy key is set and admits only the
        // Transport service.
        if (configuration.PolicyPublicKeySpki is not null && configuration.TransportPeer is null
            || configuration.TransportPeer is not null && (!Path.IsPathFullyQualified(configuration.TransportPeer.ImagePath)
                || !string.Equals(configuration.TransportPeer.ServiceSid, PipePeerIdentity.ServiceSid("LanlatoTransport"), StringComparison.Ordinal)))
            throw new InvalidDataException("MFA Transport peer identity rejected.");
        // Activation requires a policy key, so every active configuration also runs the key check
        // below.
        if (configuration.ActivationAllowed && configuration.PolicyPublicKeySpki is null)
            throw new InvalidDataException("Active MFA requires a policy authority.");
        // A malformed policy key fails here, at configuration time, rather than at service start.
        if (configuration.PolicyPublicKeySpki is not null) Program.PolicyPublicKey(configuration).Dispose();
        // The heartbeat and the IPC audit share this directory.
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.HeartbeatPath)!);
        return configuration;
    }
}

[SupportedOSPlatform("windows")]
internal static class MfaProvisioning
{
    /// <summary>
    /// Refuses to run if the database file already exists. The key is created first, and if
    /// creating the store or its integrity check fails, the key is deleted. Errors from that
    /// deletion are swallowed so that the original exception is the one rethrown.
    /// </summary>
    public static void Initialize(MfaServiceConfiguration config)
    {
        if (File.Exists(config.DatabasePath)) throw new IOException("MFA database already exists.");
        var keyCreated = false;
        try
        {
            MfaCngKey.Create(config.KeyName, config.OwnerSid);
            // The flag stays false if Create itself throws, so a key this call did not create is
            // not deleted.
            keyCreated = true;
            using var store = MfaStateStore.Create(config.DatabasePath, config.Binding);
            if (store.Integrity() != "ok") throw new InvalidDataException("MFA database initialization failed.");
        }
        catch
        {
            if (keyCreated)
            {
                try { MfaCngKey.DeleteCreatedDuringRollback(config.KeyName); }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Both the key and the store must open and pass the same checks as --check before anything is
    /// deleted. Both are disposed before deletion begins.
    /// </summary>
    public static void RollbackInitialize(MfaServiceConfiguration config)
    {
        using (var key = MfaCngKey.Open(config.KeyName))
        using (var store = MfaStateStore.Open(config.DatabasePath, config.Binding))
        {
            if (key.KeySize != 3072 || store.Integrity() != "ok")
                throw new InvalidDataException("MFA rollback identity verification failed.");
        }
        MfaCngKey.DeleteCreatedDuringRollback(config.KeyName);
        // The empty suffix is the database file itself; the "-wal" and "-shm" files beside it are
        // removed when present.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = config.DatabasePath + suffix;
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
