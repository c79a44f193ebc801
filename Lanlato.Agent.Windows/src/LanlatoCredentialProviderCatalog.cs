namespace Lanlato.Agent.Windows;

/// <summary>
/// Where the Lanlato credential provider and its filter are registered. The CLSIDs are the ones the
/// recovery engine pins.
/// </summary>
public static class LanlatoCredentialProviderCatalog
{
    private const string ProviderClsid = "{B0670295-847C-433A-B2FC-1294D459510F}", FilterClsid = "{9469DADF-4679-4DFD-B2AE-89C0C4938290}";

    /// <summary>
    /// The provider DLL lives in the system directory, from which LogonUI loads it.
    /// </summary>
    public static string InstalledDllPath { get; } = Path.Combine(Environment.SystemDirectory, "LanlatoCredentialProvider.dll");

    /// <summary>
    /// HKLM-relative, in the order a backup holds them: the two LogonUI registrations, then the COM
    /// classes they name.
    /// </summary>
    public static IReadOnlyList<string> BackupPaths { get; } =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\" + ProviderClsid,
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters\" + FilterClsid,
        @"SOFTWARE\Classes\CLSID\" + ProviderClsid,
        @"SOFTWARE\Classes\CLSID\" + FilterClsid,
    ];

    /// <summary>
    /// Removing the LogonUI registrations is enough to keep the provider and its filter out of the
    /// next logon; the COM classes stay, so restoring needs only these two.
    /// </summary>
    public static IEnumerable<string> DisablePaths => BackupPaths.Take(2);
}
