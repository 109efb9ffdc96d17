using System.Runtime.InteropServices;
using CamDiscovery;
using DeviceDiscovery;

namespace App.Cameras;

/// <summary>
/// Reads the machine's graphics cards (DXGI adapters, in the order DirectML numbers them),
/// physical memory and logical processor count.
/// </summary>
internal static class HardwareProbe
{
    public static HardwareSnapshot Probe() =>
        new HardwareSnapshot(ReadCards(), GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount);

    public static HardwareSnapshot Detect() => Probe();

    private static IReadOnlyList<GpuInfo> ReadCards()
    {
        var cards = new List<GpuInfo>();
        try
        {
            Guid factoryId = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref factoryId, out IDXGIFactory1 factory) < 0)
                return cards;
            // EnumAdapters1 answers a failure code (DXGI_ERROR_NOT_FOUND) past the last adapter.
            for (uint index = 0; factory.EnumAdapters1(index, out IDXGIAdapter1 adapter) >= 0; index++)
            {
                if (adapter.GetDesc1(out AdapterDescription description) >= 0)
                {
                    long dedicated = (long)description.DedicatedVideoMemory;
                    // A software adapter is never discrete; a card with at least 1 GiB of its own
                    // memory counts as discrete.
                    bool discrete = (description.Flags & SoftwareAdapterFlag) == 0 && dedicated >= (1L << 30);
                    cards.Add(new GpuInfo(description.Description, dedicated, description.VendorId, discrete, (int)index));
                }
                Marshal.ReleaseComObject(adapter);
            }
            Marshal.ReleaseComObject(factory);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException or InvalidCastException)
        {
        }
        return cards;
    }

    private const uint SoftwareAdapterFlag = 2;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IDXGIFactory1 factory);

    // Slots before the used ones keep the interface layout; they are never called.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        void EnumAdapters();
        void MakeWindowAssociation();
        void GetWindowAssociation();
        void CreateSwapChain();
        void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        void EnumOutputs();
        void GetDesc();
        void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out AdapterDescription description);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }
}
