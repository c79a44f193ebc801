/*
 * Searches Windows Update through its COM objects for assigned, uninstalled software updates, then
 * downloads and installs the ones that need no user input, reporting the outcome as a result
 * record. Each step runs in a fixed order on one update session, and result code 2 is the only
 * code treated as success. The start deadline limits only when installation may begin, so it is
 * checked before the search, after the search and after the download. Install itself runs without
 * a time limit.
 */
using System.Runtime.Versioning;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public static class WindowsUpdateInstaller
{
    public static WindowsUpdateInstallResult Install(DateTimeOffset startDeadline)
    {
        var mayHaveStarted = false;
        var updatesAttempted = 0;
        try
        {
            if (DateTimeOffset.UtcNow >= startDeadline)
                return new("rejected", "E_WINDOWS_UPDATE_WINDOW_CLOSED", 0, 0, false);
            // Create throws InvalidOperationException if the COM object can't be made, so the
            // catch reports it as unavailable.
            dynamic session = Create("Microsoft.Update.Session");
            dynamic searcher = session.CreateUpdateSearcher();
            searcher.ClientApplicationID = "Lanlato Access";
            searcher.CanAutomaticallyUpgradeService = false;
            searcher.Online = true;
            dynamic search = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software' and IsAssigned=1 and BrowseOnly=0");
            if ((int)search.ResultCode != 2) return new("failed", "E_WINDOWS_UPDATE_SEARCH_FAILED", 0, 0, false);
            // Catalogs of more than 512 updates are refused before any update is read.
            if ((int)search.Updates.Count > 512)
                return new("rejected", "E_WINDOWS_UPDATE_CATALOG_TOO_LARGE", 0, 0, false);
            dynamic filtered = Create("Microsoft.Update.UpdateColl");
            for (var i = 0; i < (int)search.Updates.Count; i++)
            {
                dynamic update = search.Updates.Item(i);
                // Only updates whose EULA is already accepted and that cannot ask for user input
                // are kept, so the install can run unattended.
                if ((bool)update.EulaAccepted && !(bool)update.InstallationBehavior.CanRequestUserInput) filtered.Add(update);
            }
            var count = (int)filtered.Count;
            updatesAttempted = count;
            dynamic installer = session.CreateUpdateInstaller();
            if ((bool)installer.IsBusy) return new("rejected", "E_WINDOWS_UPDATE_BUSY", count, 0, false);
            if ((bool)installer.RebootRequiredBeforeInstallation)
                return new("rejected", "E_WINDOWS_UPDATE_REBOOT_PENDING", count, 0, true);
            // An empty filtered list succeeds only after the busy and pending-reboot checks pass.
            if (count == 0) return new("succeeded", null, 0, 0, false);
            if (DateTimeOffset.UtcNow >= startDeadline)
                return new("rejected", "E_WINDOWS_UPDATE_WINDOW_CLOSED", count, 0, false);
            installer.AllowSourcePrompts = false;
            installer.ForceQuiet = true;
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = filtered;
            dynamic download = downloader.Download();
            if ((int)download.ResultCode != 2) return new("failed", "E_WINDOWS_UPDATE_DOWNLOAD_FAILED", count, 0, false);
            installer.Updates = filtered;
            if (DateTimeOffset.UtcNow >= startDeadline)
                return new("rejected", "E_WINDOWS_UPDATE_WINDOW_CLOSED", count, 0, false);
            // The busy and reboot checks are repeated after the possibly long download, just
            // before Install.
            if ((bool)installer.IsBusy) return new("rejected", "E_WINDOWS_UPDATE_BUSY", count, 0, false);
            if ((bool)installer.RebootRequiredBeforeInstallation)
                return new("rejected", "E_WINDOWS_UPDATE_REBOOT_PENDING", count, 0, true);
            // Set just before Install, so an exception from Install or from reading its results
            // maps to unknown_outcome rather than failed.
            mayHaveStarted = true;
            dynamic result = installer.Install();
            var rebootRequired = (bool)result.RebootRequired;
            var successful = 0;
            for (var index = 0; index < count; index++)
            {
                if ((int)result.GetUpdateResult(index).ResultCode == 2) successful++;
            }
            // With 3 updates attempted and 2 per-update successes, the result is failed with
            // counts 3 and 2, even if the overall code is 2.
            return (int)result.ResultCode == 2 && successful == count
                ? new("succeeded", null, count, successful, rebootRequired)
                : new("failed", "E_WINDOWS_UPDATE_INSTALL_INCOMPLETE", count, successful, rebootRequired);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or
            UnauthorizedAccessException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return mayHaveStarted
                ? new("unknown_outcome", "E_WINDOWS_UPDATE_OUTCOME_UNKNOWN", updatesAttempted, 0, false)
                : new("failed", "E_WINDOWS_UPDATE_UNAVAILABLE", updatesAttempted, 0, false);
        }
    }
    static object Create(string name) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(name, true)!) ??
            throw new InvalidOperationException("Windows Update COM interface unavailable.");
}
