/*
 * Reads how busy the machine is, as three percentages for each capture. CPU comes from
 * GetSystemTimes as the busy share of the time since the previous reading (since boot on the
 * first). RAM is the share of physical memory in use from GlobalMemoryStatusEx. GPU sums the 3D
 * engine utilisation counters through PDH, capped at 100; the query opens on the first reading,
 * which has no rate yet, and any missing counter gives 0. Nothing here blocks or sleeps.
 */
using System.Runtime.InteropServices;

namespace ValbeRia.Services;

public sealed class SystemMetricsService : ISystemMetricsService
{
    private const string _gpuCounterPath = @"\GPU Engine(*engtype_3D)\Utilization Percentage";
    private const uint _pdhFmtDouble = 0x00000200;
    private const int _pdhMoreData = unchecked((int)0x800007D2);

    private ulong _lastIdleTime;
    private ulong _lastTotalTime;
    private bool _gpuQueryOpened;
    private nint _gpuQuery;
    private nint _gpuCounter;

    public SystemMetrics GetCurrent() => new(ReadCpuPercent(), ReadRamPercent(), ReadGpuPercent());

    /// <summary>
    /// Kernel time includes idle time, so the busy share is 1 - idle / (kernel + user).
    /// </summary>
    private double ReadCpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
        {
            return 0;
        }

        var total = kernel + user;
        var idleDelta = idle - _lastIdleTime;
        var totalDelta = total - _lastTotalTime;
        _lastIdleTime = idle;
        _lastTotalTime = total;
        return totalDelta == 0 ? 0 : 100.0 * (totalDelta - idleDelta) / totalDelta;
    }

    private static double ReadRamPercent()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0)
        {
            return 0;
        }

        return 100.0 * (status.TotalPhys - status.AvailPhys) / status.TotalPhys;
    }

    private double ReadGpuPercent()
    {
        if (!_gpuQueryOpened)
        {
            _gpuQueryOpened = true;
            if (PdhOpenQuery(null, 0, out _gpuQuery) != 0 ||
                PdhAddEnglishCounter(_gpuQuery, _gpuCounterPath, 0, out _gpuCounter) != 0)
            {
                _gpuCounter = 0;
            }
        }

        if (_gpuCounter == 0 || PdhCollectQueryData(_gpuQuery) != 0)
        {
            return 0;
        }

        // The first call only asks for the buffer size the instances need.
        uint size = 0;
        if (PdhGetFormattedCounterArray(_gpuCounter, _pdhFmtDouble, ref size, out _, 0) != _pdhMoreData)
        {
            return 0;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(_gpuCounter, _pdhFmtDouble, ref size, out var count, buffer) != 0)
            {
                return 0;
            }

            var itemSize = Marshal.SizeOf<CounterItem>();
            var sum = 0.0;
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<CounterItem>(buffer + i * itemSize);
                if (item.Status is 0 or 1)
                {
                    sum += item.Value;
                }
            }

            return Math.Min(100, sum);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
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

    /// <summary>
    /// PDH_FMT_COUNTERVALUE_ITEM with a double value: the instance name pointer, the status, then
    /// the value at its natural 8-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CounterItem
    {
        public nint Name;
        public uint Status;
        public double Value;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint itemBuffer);
}
