using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Google.Play.Games.Service.HardwareInfo;

/// <summary>
/// Lists the host's hardware display adapters through DXGI.
/// </summary>
internal static class DxgiAdapters
{
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
    private const uint DxgiAdapterFlagSoftware = 2;

    /// <summary>One hardware adapter as DXGI describes it.</summary>
    internal sealed record Adapter(
        string Description, uint VendorId, uint DeviceId, ulong DedicatedVideoMemory, long Luid, string DriverVersion,
        ulong DedicatedSystemMemory);

    /// <summary>The hardware adapters, software ones (the Basic Render Driver) left out.</summary>
    internal static IReadOnlyList<Adapter> Read()
    {
        var iid = typeof(IDXGIFactory1).GUID;
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref iid, out var factoryObject));
        var factory = (IDXGIFactory1)factoryObject;
        var adapters = new List<Adapter>();
        try
        {
            for (uint i = 0; ; i++)
            {
                var hr = factory.EnumAdapters1(i, out var adapter);
                if (hr == DxgiErrorNotFound)
                {
                    break;
                }

                Marshal.ThrowExceptionForHR(hr);
                try
                {
                    Marshal.ThrowExceptionForHR(adapter.GetDesc1(out var desc));
                    if ((desc.Flags & DxgiAdapterFlagSoftware) != 0)
                    {
                        continue;
                    }

                    var deviceIid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c"); // IDXGIDevice
                    var driverVersion = adapter.CheckInterfaceSupport(ref deviceIid, out var umdVersion) >= 0
                        ? FormatDriverVersion(umdVersion)
                        : "";
                    adapters.Add(new Adapter(desc.Description, desc.VendorId, desc.DeviceId,
                        (ulong)desc.DedicatedVideoMemory, ((long)desc.LuidHighPart << 32) | desc.LuidLowPart,
                        driverVersion, (ulong)desc.DedicatedSystemMemory));
                }
                finally
                {
                    Marshal.ReleaseComObject(adapter);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(factory);
        }

        return adapters;
    }

    /// <summary>
    /// The user-mode driver version DXGI packs in 64 bits, four 16-bit parts from the top, as "a.b.c.d".
    /// </summary>
    internal static string FormatDriverVersion(long umdVersion) =>
        $"{(umdVersion >> 48) & 0xFFFF}.{(umdVersion >> 32) & 0xFFFF}.{(umdVersion >> 16) & 0xFFFF}.{umdVersion & 0xFFFF}";

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DxgiAdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLowPart;
        public int LuidHighPart;
        public uint Flags;
    }

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        // IDXGIObject
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();

        // IDXGIFactory
        void EnumAdapters();
        void MakeWindowAssociation();
        void GetWindowAssociation();
        void CreateSwapChain();
        void CreateSoftwareAdapter();

        // IDXGIFactory1
        [PreserveSig]
        int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        // IDXGIObject
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();

        // IDXGIAdapter
        void EnumOutputs();
        void GetDesc();

        [PreserveSig]
        int CheckInterfaceSupport(ref Guid interfaceName, out long umdVersion);

        // IDXGIAdapter1
        [PreserveSig]
        int GetDesc1(out DxgiAdapterDesc1 desc);
    }
}
