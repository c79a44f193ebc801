using System.Runtime.InteropServices;

namespace ObneVan;

/// <summary>
/// Samples CPU, memory and fixed disks once. CPU and memory come from kernel32 and stay null off
/// Windows or when a call fails; null means unknown, never zero.
/// </summary>
public static class SystemResourceCollector
{
    /// <summary>
    /// CPU is the busy share of all processors over one second, so the call blocks that long; the
    /// transport runs it on a worker task.
    /// </summary>
    public static SystemResourceSnapshot Capture()
    {
        double? cpu = null;
        long? total = null, used = null;
        if (OperatingSystem.IsWindows())
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                Thread.Sleep(1000);
                // Kernel time includes idle time, so busy time is kernel plus user minus idle.
                if (GetSystemTimes(out var idleAfter, out var kernelAfter, out var userAfter) &&
                    kernelAfter - kernel + (userAfter - user) is > 0 and var elapsed)
                    cpu = Math.Clamp(100.0 * (elapsed - (idleAfter - idle)) / elapsed, 0, 100);
            }
            var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref memory))
            {
                total = (long)memory.TotalPhysical;
                used = (long)(memory.TotalPhysical - memory.AvailablePhysical);
            }
        }
        var disks = DriveInfo.GetDrives()
            .Where(static drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(static drive => new SystemDiskSnapshot(drive.Name, drive.VolumeLabel, drive.TotalSize, drive.TotalFreeSpace))
            .ToArray();
        return new SystemResourceSnapshot(cpu, total, used, disks, DateTime.UtcNow);
    }

    /// <summary>
    /// FILETIME is two little-endian DWORDs, read here as one 100-ns count.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    /// <summary>
    /// MEMORYSTATUSEX; Length must be set to the structure size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
