// Stand-in for the Vortice.Direct3D9 package, which the package registry here does not serve.
// It declares only the members GpuViewerSurface calls, so the desk builds. It does no Direct3D
// work: creating a Direct3D 9Ex object through it throws NotSupportedException, so GPU viewer
// surfaces are unavailable and the viewer panes show frames through ViewerFrame.FromBitmap.
// Replace this folder with the real package reference where the package can be restored.
namespace Vortice.Direct3D9;

public static class D3D9
{
    public static IDirect3D9Ex Direct3DCreate9Ex() =>
        throw new NotSupportedException("Direct3D 9Ex is unavailable: Vortice.Direct3D9 is a build stand-in.");
}

// No instance of the classes below can exist (their constructors are private and nothing returns
// one), so their members are never reached.
public sealed class IDirect3D9Ex : IDisposable
{
    private IDirect3D9Ex() { }
    public uint AdapterCount => throw new NotSupportedException();
    public long GetAdapterLuid(uint adapter) => throw new NotSupportedException();
    public IDirect3DDevice9Ex CreateDeviceEx(uint adapter, DeviceType deviceType, nint focusWindow, CreateFlags flags, PresentParameters parameters) =>
        throw new NotSupportedException();
    public void Dispose() { }
}

public sealed class IDirect3DDevice9Ex : IDisposable
{
    private IDirect3DDevice9Ex() { }
    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format, Pool pool, ref nint sharedHandle) =>
        throw new NotSupportedException();
    public void Dispose() { }
}

public sealed class IDirect3DTexture9 : IDisposable
{
    private IDirect3DTexture9() { }
    public IDirect3DSurface9 GetSurfaceLevel(uint level) => throw new NotSupportedException();
    public void Dispose() { }
}

public sealed class IDirect3DSurface9 : IDisposable
{
    private IDirect3DSurface9() { }
    public nint NativePointer => throw new NotSupportedException();
    public void Dispose() { }
}

public struct PresentParameters
{
    public uint BackBufferWidth { get; set; }
    public uint BackBufferHeight { get; set; }
    public Format BackBufferFormat { get; set; }
    public uint BackBufferCount { get; set; }
    public SwapEffect SwapEffect { get; set; }
    public nint DeviceWindowHandle { get; set; }
    public bool Windowed { get; set; }
    public PresentInterval PresentationInterval { get; set; }
}

// Values as in d3d9types.h / d3d9.h.
public enum Format { Unknown = 0, A8R8G8B8 = 21 }
public enum SwapEffect { Discard = 1 }
public enum DeviceType { Hardware = 1 }
public enum Pool { Default = 0 }
[Flags] public enum Usage { RenderTarget = 0x1 }
[Flags] public enum CreateFlags { FpuPreserve = 0x2, Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }
[Flags] public enum PresentInterval : uint { Immediate = 0x80000000 }
