using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Charting
{
    /// <summary>
    /// Samples machine and CamMesh process-family load on demand. Refresh and the readers share one
    /// lock, so a reader never sees a sample that is only half written.
    /// </summary>
    sealed class ResourceMonitor : IDisposable
    {
        public double MachineCpu { get; private set; }
        public double CamMeshCpu { get; private set; }
        public double MachineGpu { get; private set; }
        public double CamMeshGpu { get; private set; }
        public double MachineMemoryUsed { get; private set; }
        public double MachineMemory { get; private set; }

        public double CamMeshMemory { get; private set; }
        /// <summary>Committed GPU local (VRAM) across CamMesh processes (MB).</summary>
        public double CamMeshGpuMemory { get; private set; }
        /// <summary>Committed GPU non-local (system-shared) across CamMesh processes (MB).</summary>
        public double CamMeshGpuShared { get; private set; }
        public double CamMeshThreads { get; private set; }
        public int CamMeshProcesses { get; private set; }
        /// <summary>
        /// CamMesh's current GPU utilization broken out by engine type (percent, clamped to 100).
        /// Empty when GPU is unmeasured.
        /// </summary>
        public IReadOnlyDictionary<string, double> CamMeshGpuByType { get; private set; } = new Dictionary<string, double>();

        /// <summary>True when this machine has GPU counters at all — when false the GPU figures show as unavailable, not zero.</summary>
        public bool GpuMeasured => gpuAvailable;

        /// <summary>
        /// CPU usage (percent) of one CamMesh process over the last sample, 0 when that process wasn't measured.
        /// </summary>
        public double GetProcessCpu(int pid)
        {
            lock (sync)
            {
                // A pid that was not measured in the last sample (new, exited or unknown) reads as
                // 0.
                return processCpu.GetValueOrDefault(pid);
            }
        }

        /// <summary>A rolling window of utilization samples, appended on each refresh.</summary>
        public IReadOnlyList<Sample> History
        {
            // Returns a copy, so callers can enumerate it while Refresh keeps adding samples.
            get { lock (sync) return history.ToArray(); }
        }

        /// <summary>How long samples stay in <see cref="History"/>.</summary>
        public static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(10);
        private static readonly int CurrentProcessId = Environment.ProcessId;

        private const uint PdhFmtDouble = 512u;
        private const int PdhMoreData = -2147481646;

        /// <summary>CPU usage per CamMesh process id from the last sample.</summary>
        private readonly Dictionary<int, double> processCpu = new();
        private readonly Queue<Sample> history = new();
        private readonly object sync = new();

        // ---- CPU sampling --------------------------------------------------

        private long prevIdle, prevKernel, prevUser;
        private Dictionary<int, double> prevProcessCpu = new();
        private DateTime prevSampleTime = DateTime.MinValue;

        // ---- GPU sampling --------------------------------------------------

        private IntPtr query, gpuCounter, gpuDedicatedCounter, gpuSharedCounter;
        private bool gpuAvailable, memoryPrimed;

        public ResourceMonitor()
        {
            // These baselines let the first Refresh report usage since construction instead of
            // since boot or process start.
            GetSystemTimes(out prevIdle, out prevKernel, out prevUser);
            prevProcessCpu = EnumerateCamMeshProcesses().ToDictionary(p => p.Key, p => p.Value.Cpu);
            prevSampleTime = DateTime.UtcNow;

            try
            {
                // GPU counts as measured only if the query opens, the utilization counter is added
                // and the first collection succeeds. The memory counters are optional, and the
                // non-short-circuit & still tries the second one when the first fails.
                if (PdhOpenQuery(null, IntPtr.Zero, out query) == 0
                    && PdhAddEnglishCounter(query,
                            "\x005C\x005C\x0047\x0050\x0055\x0020\x0045\x006E\x0067\x0069\x006E\x0065\x0028\x002A\x0065\x006E\x0067\x0074\x0079\x0070\x0065\x005F\x002A\x0029\x005C\x005C\x0055\x0074\x0069\x006C\x0069\x007A\x0061\x0074\x0069\x006F\x006E\x0020\x0050\x0065\x0072\x0063\x0065\x006E\x0074\x0061\x0067\x0065"
                        /* \\GPU Engine(*engtype_*)\\Utilization Percentage */, IntPtr.Zero, out gpuCounter) == 0)
                {
                    // Memory counters are added to the same query so one collection refreshes
                    // utilization and memory together.
                    memoryPrimed = PdhAddEnglishCounter(query,
                                "\x005C\x005C\x0047\x0050\x0055\x0020\x0041\x0064\x0061\x0070\x0074\x0065\x0072\x0020\x004D\x0065\x006D\x006F\x0072\x0079\x0028\x002A\x0029\x005C\x005C\x0044\x0065\x0064\x0069\x0063\x0061\x0074\x0065\x0064\x0020\x0055\x0073\x0061\x0067\x0065"
                            /* \\GPU Adapter Memory(*)\\Dedicated Usage */, IntPtr.Zero, out gpuDedicatedCounter) == 0
                        & PdhAddEnglishCounter(query,
                                "\x005C\x005C\x0047\x0050\x0055\x0020\x0041\x0064\x0061\x0070\x0074\x0065\x0072\x0020\x004D\x0065\x006D\x006F\x0072\x0079\x0028\x002A\x0029\x005C\x005C\x0053\x0068\x0061\x0072\x0065\x0064\x0020\x0055\x0073\x0061\x0067\x0065"
                            /* \\GPU Adapter Memory(*)\\Shared Usage */, IntPtr.Zero, out gpuSharedCounter) == 0;
                    // This first collection gives the next collection a baseline to compute
                    // utilization from.
                    gpuAvailable = PdhCollectQueryData(query) == 0;
                }
            }
            // GPU telemetry is best-effort: without a usable pdh.dll the GPU figures stay unmeasured.
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                gpuAvailable = false;
            }
        }

        public void Refresh()
        {
            lock (sync)
            {
                var now = DateTime.UtcNow;
                // Calls closer than 1.5 s apart return at once and change nothing, not even the
                // history. This also keeps the elapsed time used below above zero.
                if ((now - prevSampleTime) < TimeSpan.FromSeconds(1.5))
                    return;

                GetSystemTimes(out var idle, out var kernel, out var user);
                // GetSystemTimes reports kernel time *including* idle time.
                long system = (kernel - prevKernel) + (user - prevUser);
                // Guards against dividing by zero when the tick counts have not moved.
                if (system > 0)
                    MachineCpu = Math.Round(100.0 * (system - (idle - prevIdle)) / system, 1);
                prevIdle = idle; prevKernel = kernel; prevUser = user;

                var current = EnumerateCamMeshProcesses();
                // Scaled by core count so a family using every core reads 100. For example, 1500
                // ms × 8 cores = 12000 ms, and a process that used 3000 ms of CPU reads 25.0%.
                double elapsedMs = (now - prevSampleTime).TotalMilliseconds * Environment.ProcessorCount;
                processCpu.Clear();
                foreach (var (pid, process) in current)
                {
                    // A process with no baseline (started since the last sample) is skipped until
                    // the next sample. Otherwise its whole lifetime CPU would count as one
                    // interval.
                    if (!prevProcessCpu.TryGetValue(pid, out var previous) || elapsedMs <= 0) continue;
                    processCpu[pid] = Math.Round(100.0 * (process.Cpu - previous) / elapsedMs, 1);
                }
                CamMeshCpu = Math.Round(processCpu.Values.Sum(), 1);
                // Working set in bytes divided by 1 << 20 (1048576) gives whole MB.
                CamMeshMemory = Math.Round(current.Values.Sum(p => p.WorkingSet) / (double)(1 << 20));
                CamMeshThreads = current.Values.Sum(p => p.Threads);
                CamMeshProcesses = current.Count;
                // Rebuilt from the current set, so exited processes drop out of the baselines.
                prevProcessCpu = current.ToDictionary(kv => kv.Key, kv => kv.Value.Cpu);
                prevSampleTime = now;

                var ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (GlobalMemoryStatusEx(ref ms))
                {
                    MachineMemory = Math.Round(ms.TotalPhysical / (double)(1 << 20));
                    MachineMemoryUsed = Math.Round((ms.TotalPhysical - ms.AvailablePhysical) / (double)(1 << 20));
                }

                if (gpuAvailable)
                {
                    GpuAccounted(current.Keys.ToHashSet());
                }

                // History appends after every update this sample makes, so a point always
                // carries the fullest, most current picture — never a partial mix.
                history.Enqueue(new Sample(DateTime.Now, MachineCpu, MachineGpu, CamMeshCpu, CamMeshGpu));
                // The queue is in enqueue order, so trimming from the front removes only samples
                // older than the window.
                while (history.Count > 0 && (DateTime.Now - history.Peek().At) > HistoryWindow)
                    history.Dequeue();
            }
        }

        /// <summary>This process and its direct children running under the same process name, with CPU time (ms), working set and thread count.</summary>
        private static Dictionary<int, (double Cpu, long WorkingSet, int Threads)> EnumerateCamMeshProcesses()
        {
            var result = new Dictionary<int, (double Cpu, long WorkingSet, int Threads)>();
            // Only processes sharing this process's name are scanned. Of those, only this one and
            // its direct children are kept, so grandchildren are not counted.
            foreach (var process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                // A process that exits or cannot be opened or queried during the scan is left out
                // instead of failing the whole sample.
                try
                {
                    using (process)
                    {
                        if (process.Id == CurrentProcessId || GetParentProcessId(process) == CurrentProcessId)
                            result[process.Id] = (process.TotalProcessorTime.TotalMilliseconds, process.WorkingSet64, process.Threads.Count);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                }
            }
            return result;
        }

        private static int GetParentProcessId(Process process)
        {
            var info = default(ProcessBasicInformation);
            // On a failed query this returns 0, which never matches the current pid, so the
            // process is not treated as a child.
            if (NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0)
                return 0;
            return (int)info.InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Sums GPU engine utilization per engine instance for the whole machine and for the
        /// CamMesh processes in <paramref name="accounted"/>, and the GPU memory those processes hold.
        /// </summary>
        private void GpuAccounted(HashSet<int> accounted)
        {
            // If collection fails, every GPU figure keeps its previous value.
            if (PdhCollectQueryData(query) != 0) return;

            var agg = new Dictionary<string, double>();  // engtype → total utilization, all GPU work on the machine
            var cm = new Dictionary<string, double>();   // CamMesh-owned only — what CamMeshGpuByType is built from
            foreach (var (name, value) in ReadGpuCounter(gpuCounter))
            {
                // The key starts at the marker returned by oX(). If a name lacks the marker, the
                // whole name is used.
                var engtype = name[(name.IndexOf(Localization.StringTable.oX(), StringComparison.Ordinal) is var i && i >= 0 ? i : 0)..];
                agg[engtype] = agg.GetValueOrDefault(engtype) + value;
                if (ParsePid(name) is int pid && accounted.Contains(pid))
                    cm[engtype] = cm.GetValueOrDefault(engtype) + value;
            }

            // The busiest engine type is reported, not the sum across types. For example, 3D at 40
            // + 30 and copy at 10 give 70. DefaultIfEmpty yields 0 when there are no instances.
            // The clamp is needed because per-instance sums can go past 100.
            MachineGpu = Math.Round(Math.Min(100, agg.Values.DefaultIfEmpty().Max()), 1);
            CamMeshGpu = Math.Round(Math.Min(100, cm.Values.DefaultIfEmpty().Max()), 1);
            // Keys are regrouped by the text that follows the aqS() marker. Keys without that
            // marker share the bucket named by Rm(). Each group keeps its highest value.
            CamMeshGpuByType = cm
                .GroupBy(kv => kv.Key.IndexOf(Localization.StringTable.aqS(), StringComparison.Ordinal) is var idx && idx >= 0
                    ? kv.Key.Substring(idx + 9)
                    : Localization.StringTable.Rm())
                .ToDictionary(g => g.Key, g => Math.Round(Math.Min(100, g.Max(kv => kv.Value)), 1));

            if (memoryPrimed)
            {
                // Only instances whose name carries a CamMesh pid are summed, and bytes are
                // divided by 1 << 20 to give MB.
                CamMeshGpuMemory = Math.Round(ReadGpuCounter(gpuDedicatedCounter).Where(item => ParsePid(item.Name) is int pid && accounted.Contains(pid)).Sum(item => item.Value) / (double)(1 << 20));
                CamMeshGpuShared = Math.Round(ReadGpuCounter(gpuSharedCounter).Where(item => ParsePid(item.Name) is int pid && accounted.Contains(pid)).Sum(item => item.Value) / (double)(1 << 20));
            }
        }

        /// <summary>The process id in a counter instance name of the form <c>pid_&lt;n&gt;_…</c>, or null.</summary>
        private static int? ParsePid(string name)
        {
            if (!name.StartsWith(@"pid_", StringComparison.Ordinal)) return null;

            int underscore = name.IndexOf('_', 4);
            // For example, "pid_1234_x" gives 1234. "pid__x" (empty id), a name with no second
            // underscore, or a non-numeric id gives null.
            return underscore > 4 && int.TryParse(name.AsSpan(4, underscore - 4), out var pid) ? pid : null;
        }

        // ---- native helpers for the machine-wide numbers -------------------

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref ProcessBasicInformation info, int size, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        // ---- GPU sampling via PDH (no GPU vendor SDK needed) ---------------

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhOpenQuery(string? source, IntPtr userData, out IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);

        [DllImport("pdh.dll")]
        private static extern int PdhCollectQueryData(IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr items);

        [DllImport("pdh.dll")]
        private static extern int PdhCloseQuery(IntPtr query);

        /// <summary>Returns every valid instance of a wildcard counter as (instance name, value), unmerged; the caller decides how to fold them.</summary>
        private static List<(string Name, double Value)> ReadGpuCounter(IntPtr counter)
        {
            var items = new List<(string Name, double Value)>();
            uint size = 0;
            // The first call, with no buffer, must answer PdhMoreData with the needed size, which
            // covers the items and the name strings after them. Any other answer means there is
            // nothing to read.
            if (PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref size, out _, IntPtr.Zero) != PdhMoreData || size == 0)
                return items;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // The second call can fail, for example if instances changed between the two
                // calls. In that case nothing is returned.
                if (PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref size, out var read, buffer) != 0)
                    return items;

                int stride = Marshal.SizeOf<FormattedCounterItem>();
                for (int i = 0; i < read; i++)
                {
                    // szName points into this same buffer, so the names must be copied out before
                    // it is freed in the finally block.
                    var item = Marshal.PtrToStructure<FormattedCounterItem>(buffer + i * stride);
                    if (item.status == 0)
                    {
                        var name = Marshal.PtrToStringUni(item.szName);
                        if (name != null) items.Add((name, item.doubleValue));
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return items;
        }

        public void Dispose()
        {
            // Closing the query also releases its counters. Zeroing the handle makes a second
            // Dispose do nothing.
            if (query != IntPtr.Zero) { PdhCloseQuery(query); query = IntPtr.Zero; }
        }

        public sealed record Sample(DateTime At, double MachineCpu, double MachineGpu, double CamMeshCpu, double CamMeshGpu);

        // PdhGetFormattedCounterArray fills an array of these followed by the instance name strings.
        private struct FormattedCounterItem
        {
            public IntPtr szName;       // instance name
            public uint   status;       // the value is only valid when this is 0
            public double doubleValue;
        }

        /// <summary>
        /// Every field is pointer-sized so the layout matches the native basic-information record
        /// on both 32- and 64-bit.
        /// </summary>
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority,
                          UniqueProcessId, InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Field order and widths must match the native layout. Length has to be set before the
        /// call.
        /// </summary>
        private struct MemoryStatusEx
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }
    }
}
