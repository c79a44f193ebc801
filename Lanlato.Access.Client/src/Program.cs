namespace Lanlato.Access.Client;

using Lanlato.Agent.Windows;

using System.Security.Principal;
using System.ComponentModel;
using System.Diagnostics;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var identity = WindowsIdentity.GetCurrent();

        // Only the exact single argument selects the admin console.
        if (args.Length == 1 && args[0] == "--server-admin")
        {
            // The server-administration page changes global machine state;
            // elevate that launch only rather than making the whole enrollment
            // client administrative.
            var elevated = new WindowsPrincipal(identity).IsInRole(
                WindowsBuiltInRole.Administrator);
            if (!elevated)
            {
                try
                {
                    // The "runas" verb requires shell execution. The elevated copy reruns this
                    // branch, and this process exits.
                    using var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath!,
                        Arguments = "--server-admin",
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                    return;
                }
                catch (Win32Exception ex)
                    when (ex.NativeErrorCode == 1223)
                {
                    // UAC cancellation leaves the current process untouched.
                    return;
                }
            }
            using var console = new ServerAdminConsole();
            RunWithUpdateExit(console, console.Close);
            return;
        }

        var userSid = identity.User?.Value ?? throw new UnauthorizedAccessException("User SID unavailable.");
        var sessionId = Process.GetCurrentProcess().SessionId;
        // Local namespace plus user SID and session ID: one enrollment window per user per
        // session.
        var name = $@"Local\Albelio.Lanlato.Access.Client.{userSid}.{sessionId}";

        using var mutex = new Mutex(true, name, out var created);
        // The mutex was created owned, so created is false only when another process already holds
        // the name.
        if (!created)
        {
            // The running owner now owns a tray icon and normally hides its
            // window. Signal that window back to foreground instead of silently
            // exiting, while retaining the constant-time single-instance lock.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    using var restore = EventWaitHandle.OpenExisting(name + ".restore");
                    restore.Set();
                    return;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Thread.Sleep(50);
                }
            }
            return;
        }

        try
        {
            // Auto-reset, so each signal restores the window once.
            using var restoreSignal = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                name + ".restore");

            using var form = new EnrollmentForm();
            // Forces handle creation so thread-pool callbacks can BeginInvoke before
            // Application.Run.
            _ = form.Handle;
            // Not execute-once, so every later launch triggers a restore.
            var registration = ThreadPool.RegisterWaitForSingleObject(
                restoreSignal,
                (_, _) =>
                {
                    try
                    {
                        if (!form.IsDisposed) form.BeginInvoke(form.RestoreFromTray);
                    }
                    catch (InvalidOperationException)
                    {
                        // The window can close between the disposed-state check
                        // and marshal call; a second instance has no action left.
                    }
                },
                null,
                Timeout.Infinite,
                false);
            // Unregistering before the form is disposed stops callbacks from reaching a dead form.
            try { RunWithUpdateExit(form, form.RequestUpdateExitIfIdle); }
            finally { registration.Unregister(null); }
        }
        finally
        {
            // Mutex ownership is thread-affine, so it is released on the same main thread that
            // created it.
            mutex.ReleaseMutex();
        }
    }

    private static void RunWithUpdateExit(Form form, Action requestExit)
    {
        // Null when no update signal applies to this process; the form then runs without one.
        using var updateExit = AccessClientUpdateExit.CreateForCurrentProcess();
        _ = form.Handle;
        RegisteredWaitHandle? registration = null;
        if (updateExit is not null)
        {
            registration = ThreadPool.RegisterWaitForSingleObject(
                updateExit,
                (_, _) =>
                {
                    try
                    {
                        // requestExit always runs on the UI thread.
                        if (!form.IsDisposed) form.BeginInvoke(requestExit);
                    }
                    catch (InvalidOperationException)
                    {
                        // A user close can race the native handle; no exit
                        // is needed because the form is already closing.
                    }
                },
                null,
                Timeout.Infinite,
                false);
        }
        try { Application.Run(form); }
        finally { registration?.Unregister(null); }
    }
}
