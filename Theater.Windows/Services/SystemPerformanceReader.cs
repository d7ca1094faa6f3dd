using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Theater.Windows.Services;

/// <summary>
/// CPU, GPU (3D engines) and RAM use in percent. Counters are created on first use, and a figure
/// that cannot be read is null rather than an error.
/// </summary>
public sealed class SystemPerformanceReader : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<string, PerformanceCounter> gpuEngines = [];
    private PerformanceCounter? cpu;
    private bool disposed;

    /// <summary>Blocks while counters are created or sampled; call it off the UI thread.</summary>
    public SystemPerformanceSnapshot Read()
    {
        lock (gate) return disposed ? new(null, null, null) : new(Cpu(), Gpu(), Ram());
    }

    private double? Cpu()
    {
        try
        {
            if (cpu is null)
            {
                // A rate counter's first sample is always 0, so the first reading has no figure.
                cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                cpu.NextValue();
                return null;
            }
            return Math.Clamp(cpu.NextValue(), 0, 100);
        }
        catch (Exception)
        {
            cpu?.Dispose();
            cpu = null;
            return null;
        }
    }

    /// <summary>Engine instances come and go with the processes that use the GPU, so the set of
    /// counters follows the current instance names on each read.</summary>
    private double? Gpu()
    {
        try
        {
            var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(name => name.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase)).ToHashSet();
            foreach (var gone in gpuEngines.Keys.Where(name => !names.Contains(name)).ToList())
            {
                gpuEngines[gone].Dispose();
                gpuEngines.Remove(gone);
            }
            var total = 0.0;
            foreach (var name in names)
            {
                try
                {
                    if (!gpuEngines.TryGetValue(name, out var counter))
                        gpuEngines[name] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                    total += counter.NextValue();
                }
                // An engine whose process ended between listing and sampling counts as idle.
                catch (InvalidOperationException) { }
            }
            return Math.Min(100, total);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static double? Ram()
    {
        try
        {
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (!GlobalMemoryStatusEx(ref status) || status.TotalPhysical == 0) return null;
            return 100.0 * (status.TotalPhysical - status.AvailablePhysical) / status.TotalPhysical;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            cpu?.Dispose();
            foreach (var counter in gpuEngines.Values) counter.Dispose();
            gpuEngines.Clear();
        }
    }

    // MEMORYSTATUSEX
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
