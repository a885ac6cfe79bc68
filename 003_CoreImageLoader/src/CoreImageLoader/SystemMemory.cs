using System.Globalization;
using System.Runtime.InteropServices;

namespace CoreImageLoader;

/// <summary>
/// One reading of system memory in Windows' terms: the physical MemoryLoad percentage, free
/// physical memory and the commit limit (RAM plus page file) with what is left of it. Windows reads
/// GlobalMemoryStatusEx; Linux reads /proc/meminfo (swap standing for the page file) and takes the
/// load from LinuxMemoryLoad so container limits count. Other platforms give no reading.
/// </summary>
public static class SystemMemory
{
    public readonly record struct Snapshot(
        uint LoadPercent,
        ulong AvailablePhysicalBytes,
        ulong CommitLimitBytes,
        ulong AvailableCommitBytes)
    {
        /// <summary>
        /// Commit still free once the page-file float (CommitReserveBytes) is kept back; never
        /// below 0.
        /// </summary>
        public ulong SpareCommitBytes
        {
            get
            {
                ulong reserve = CommitReserveBytes(this.CommitLimitBytes);
                return this.AvailableCommitBytes > reserve ? this.AvailableCommitBytes - reserve : 0;
            }
        }
    }

    /// <summary>
    /// Commit kept free for the rest of the system: a tenth of the commit limit, at most 2 GiB;
    /// e.g. a 16 GiB limit keeps 1.6 GiB back.
    /// </summary>
    public static ulong CommitReserveBytes(ulong commitLimitBytes) => Math.Min(commitLimitBytes / 10, 2UL << 30);

    public static bool TryRead(out Snapshot snapshot)
    {
        snapshot = default;
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref status))
                return false;
            snapshot = new Snapshot(status.MemoryLoad, status.AvailPhys, status.TotalPageFile, status.AvailPageFile);
            return true;
        }

        if (!OperatingSystem.IsLinux() || !LinuxMemoryLoad.TryRead(out uint load))
            return false;

        string meminfo;
        try { meminfo = File.ReadAllText("/proc/meminfo"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        // Values are in kB: "MemAvailable:   8123456 kB".
        var values = new Dictionary<string, ulong>();
        foreach (var line in meminfo.Split('\n'))
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var kb))
                values[parts[0].TrimEnd(':')] = kb * 1024;
        }

        if (!values.TryGetValue("MemTotal", out var total) || !values.TryGetValue("MemAvailable", out var available))
            return false;
        values.TryGetValue("SwapTotal", out var swapTotal);
        values.TryGetValue("SwapFree", out var swapFree);
        snapshot = new Snapshot(load, available, total + swapTotal, available + swapFree);
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
