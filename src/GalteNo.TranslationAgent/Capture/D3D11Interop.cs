using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// The Direct3D 11 calls the capture reads frames back with, made on raw COM pointers: the
/// device, the WinRT wrapper the frame pool needs, the texture behind a frame, and a CPU-readable
/// staging copy of it.
/// </summary>
internal static unsafe class D3D11Interop
{
    private const int DriverTypeHardware = 1;
    private const uint CreateDeviceBgraSupport = 0x20;
    private const uint SdkVersion = 7;
    private const uint FormatB8G8R8A8Unorm = 87;
    private const uint UsageStaging = 3;
    private const uint CpuAccessRead = 0x20000;
    private const uint MapTypeRead = 1;

    // Slots in the COM tables used below.
    private const int DeviceCreateTexture2D = 5;
    private const int TextureGetDesc = 10;
    private const int ContextMap = 14;
    private const int ContextUnmap = 15;
    private const int ContextCopyResource = 47;
    private const int DxgiAccessGetInterface = 3;

    private static readonly Guid DxgiDeviceId = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid Texture2DId = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid DxgiInterfaceAccessId = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>The device, its immediate context and its DXGI face.</summary>
    internal struct NativeDevice
    {
        public IntPtr Device;
        public IntPtr Context;
        public IntPtr DxgiDevice;

        public void Release()
        {
            SafeRelease(DxgiDevice);
            SafeRelease(Context);
            SafeRelease(Device);
            DxgiDevice = Context = Device = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CpuAccessFlags;
        public uint MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MappedSubresource
    {
        public IntPtr Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    public static NativeDevice CreateDevice()
    {
        Check(D3D11CreateDevice(IntPtr.Zero, DriverTypeHardware, IntPtr.Zero, CreateDeviceBgraSupport, IntPtr.Zero, 0, SdkVersion,
            out var device, out _, out var context));
        var id = DxgiDeviceId;
        Check(Marshal.QueryInterface(device, in id, out var dxgi));
        return new NativeDevice { Device = device, Context = context, DxgiDevice = dxgi };
    }

    public static IDirect3DDevice CreateDirect3DDevice(IntPtr dxgiDevice)
    {
        Check(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var inspectable));
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }

    /// <summary>The texture behind a frame's surface; the caller releases it.</summary>
    public static IntPtr GetUnderlyingTexture(IDirect3DSurface surface)
    {
        var abi = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var accessId = DxgiInterfaceAccessId;
            Check(Marshal.QueryInterface(abi, in accessId, out var access));
            try
            {
                var textureId = Texture2DId;
                IntPtr texture;
                Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Slot(access, DxgiAccessGetInterface))(access, &textureId, &texture));
                return texture;
            }
            finally
            {
                Marshal.Release(access);
            }
        }
        finally
        {
            Marshal.Release(abi);
        }
    }

    public static (int Width, int Height) GetTextureSize(IntPtr texture)
    {
        Texture2DDesc desc;
        ((delegate* unmanaged[Stdcall]<IntPtr, Texture2DDesc*, void>)Slot(texture, TextureGetDesc))(texture, &desc);
        return ((int)desc.Width, (int)desc.Height);
    }

    /// <summary>A texture of the frame's format the CPU can map and read.</summary>
    public static IntPtr CreateStagingTexture(IntPtr device, int width, int height)
    {
        var desc = new Texture2DDesc
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = FormatB8G8R8A8Unorm,
            SampleCount = 1,
            Usage = UsageStaging,
            CpuAccessFlags = CpuAccessRead,
        };
        IntPtr texture;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Texture2DDesc*, IntPtr, IntPtr*, int>)Slot(device, DeviceCreateTexture2D))(device, &desc, IntPtr.Zero, &texture));
        return texture;
    }

    public static void CopyResource(IntPtr context, IntPtr destination, IntPtr source) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, void>)Slot(context, ContextCopyResource))(context, destination, source);

    public static (IntPtr Data, uint RowPitch) MapRead(IntPtr context, IntPtr texture)
    {
        MappedSubresource mapped;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint, uint, uint, MappedSubresource*, int>)Slot(context, ContextMap))(context, texture, 0, MapTypeRead, 0, &mapped));
        return (mapped.Data, mapped.RowPitch);
    }

    public static void Unmap(IntPtr context, IntPtr texture) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint, void>)Slot(context, ContextUnmap))(context, texture, 0);

    public static void SafeRelease(IntPtr pointer)
    {
        if (pointer != IntPtr.Zero)
        {
            Marshal.Release(pointer);
        }
    }

    private static IntPtr Slot(IntPtr comObject, int index) => (*(IntPtr**)comObject)[index];

    private static void Check(int hresult)
    {
        if (hresult < 0)
        {
            Marshal.ThrowExceptionForHR(hresult);
        }
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, IntPtr featureLevels, uint featureLevelCount,
        uint sdkVersion, out IntPtr device, out int featureLevel, out IntPtr immediateContext);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);
}
