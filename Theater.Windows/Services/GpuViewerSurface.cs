/*
 * Publishes Direct3D 11 video frames to WPF. It creates one shared BGRA texture, opens it as a
 * Direct3D 9Ex surface on the same adapter, and hands that surface to a lazily built D3DImage.
 * Producers write the texture through CopyFrom (a direct copy, or a shader pass that reformats,
 * rescales or forces opaque alpha), UpdatePixels (a CPU upload) or UpdateUyvy (packed YUV
 * converted by a pixel shader); each flushes the context, bumps Sequence and sets the dirty flag.
 * Present consumes that flag and marks the whole D3DImage dirty so WPF recomposes it. Shaders are
 * compiled at runtime with D3DCompile and cached per process.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D9;
using Vortice.DXGI;
using Vortice.Mathematics;
using D3D9Format = Vortice.Direct3D9.Format;
using Format = Vortice.DXGI.Format;

namespace Theater.Windows.Services;

/// <summary>
/// Shares one GPU texture between Direct3D 11 and WPF's Direct3D 9Ex swap chain.
/// The Direct3D 11 texture is the source of truth; the D3D9 shared handle gives
/// <see cref="D3DImage"/> a shared back buffer without a CPU readback.
/// </summary>
internal sealed class GpuViewerSurface : IDisposable
{
    private readonly ID3D11Texture2D texture11;
    private readonly IDirect3D9Ex direct3D9;
    private readonly IDirect3DDevice9Ex device9;
    private readonly IDirect3DTexture9 texture9;
    private readonly IDirect3DSurface9 surface9;
    private readonly uint width;
    private readonly uint height;
    private readonly bool opaque;
    private ID3D11ShaderResourceView? rgbaSourceView;
    /// <summary>
    /// Native pointer of the texture rgbaSourceView was built for, compared on each conversion to
    /// detect that a different source texture arrived.
    /// </summary>
    private nint rgbaSourcePointer;
    private ID3D11RenderTargetView? rgbaTargetView;
    private ID3D11VertexShader? rgbaVertexShader;
    private ID3D11PixelShader? rgbaPixelShader;
    private ID3D11Texture2D? uyvySourceTexture;
    private ID3D11ShaderResourceView? uyvySourceView;
    private ID3D11RenderTargetView? uyvyTargetView;
    private ID3D11VertexShader? uyvyVertexShader;
    private ID3D11PixelShader? uyvyPixelShader;
    private ID3D11Texture2D? readbackTexture;
    /// <summary>
    /// Guards image and the callbacks that rebind it, since Present, the Image getter, the
    /// front-buffer event and Dispose all touch it.
    /// </summary>
    private readonly object imageGate = new();
    private D3DImage? image;
    /// <summary>
    /// 1 means the texture changed since the last Present; it starts at 1 so the first Present
    /// pushes a dirty rect even before any frame is written.
    /// </summary>
    private int dirty = 1;
    /// <summary>
    /// Counts written frames; read and written only through Interlocked, so it can be polled from
    /// another thread without tearing the 64-bit value.
    /// </summary>
    private long sequence;
    private bool disposed;

    private GpuViewerSurface(
        ID3D11Texture2D texture11,
        IDirect3D9Ex direct3D9,
        IDirect3DDevice9Ex device9,
        IDirect3DTexture9 texture9,
        IDirect3DSurface9 surface9,
        uint width,
        uint height,
        bool opaque)
    {
        this.texture11 = texture11;
        this.direct3D9 = direct3D9;
        this.device9 = device9;
        this.texture9 = texture9;
        this.surface9 = surface9;
        this.width = width;
        this.height = height;
        this.opaque = opaque;
        Frame = ViewerFrame.FromGpu(this);
    }

    public ViewerFrame Frame { get; }

    /// <summary>The backend-owned shared D3D11 texture; no CPU copy exists.</summary>
    public ID3D11Texture2D Texture => texture11;

    /// <summary>Monotonically increments each time the shared texture is updated, allowing
    /// idle renderer ticks to avoid redundant WPF invalidation work.</summary>
    public long Sequence => Interlocked.Read(ref sequence);

    /// <summary>A WPF image backed by the shared D3D9Ex texture.</summary>
    public ImageSource? Image
    {
        get
        {
            // Once disposed, no image is created or returned, so callers see null rather than a
            // surface that is about to be released.
            if (disposed) return null;
            lock (imageGate)
            {
                if (image is not null) return image;
                image = new D3DImage();
                // When WPF loses and later regains its Direct3D front buffer, the back buffer must
                // be set again and the frame re-pushed; setting dirty makes the next Present add a
                // dirty rect.
                image.IsFrontBufferAvailableChanged += (_, _) =>
                {
                    lock (imageGate)
                    {
                        if (!disposed && image is { IsFrontBufferAvailable: true })
                        {
                            BindBackBuffer(image);
                            Interlocked.Exchange(ref dirty, 1);
                        }
                    }
                };
                // Binding right away also adds a dirty rect, so a newly created image shows the
                // current texture contents without waiting for a new frame.
                BindBackBuffer(image);
                return image;
            }
        }
    }

    public static GpuViewerSurface Create(ID3D11Device device, uint width, uint height, bool opaque = false)
    {
        // A zero-sized texture cannot be created; either dimension being zero reports width as the
        // offending argument.
        if (width == 0 || height == 0) throw new ArgumentOutOfRangeException(nameof(width));
        // BGRA8 is chosen because its memory layout matches the Direct3D 9 A8R8G8B8 surface opened
        // over the same memory below.
        const Format sharedFormat = Format.B8G8R8A8_UNorm;
        var texture11 = device.CreateTexture2D(new Texture2DDescription(
            sharedFormat, width, height, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget,
            ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
            ResourceOptionFlags.Shared));
        IDirect3D9Ex? direct3D9 = null;
        IDirect3DDevice9Ex? device9 = null;
        IDirect3DTexture9? texture9 = null;
        IDirect3DSurface9? surface9 = null;
        try
        {
            // The DXGI shared handle is what lets Direct3D 9Ex open the same GPU memory, so
            // without ResourceOptionFlags.Shared this would be zero and creation fails.
            using var resource11 = ((ComObject)texture11).QueryInterface<IDXGIResource>();
            var sharedHandle = resource11.SharedHandle;
            if (sharedHandle == IntPtr.Zero) throw new InvalidOperationException("D3D11 did not create a shared texture handle.");
            long adapterLuid;
            // The adapter LUID of the Direct3D 11 device is recorded so the Direct3D 9Ex device
            // can be created on the same GPU; a shared handle can only be opened there.
            using (var dxgiDevice = ((ComObject)device).QueryInterface<IDXGIDevice>())
            {
                using var adapter = dxgiDevice.GetAdapter();
                adapterLuid = (long)adapter.Description.Luid;
            }

            direct3D9 = D3D9.Direct3DCreate9Ex();
            var adapter9Index = FindAdapter(direct3D9, adapterLuid);
            // The Direct3D 9Ex device only opens the shared texture and never presents, so it uses
            // the desktop window and a 1x1 back buffer.
            var osWindow = GetDesktopWindow();
            var parameters = new Vortice.Direct3D9.PresentParameters
            {
                Windowed = true,
                SwapEffect = Vortice.Direct3D9.SwapEffect.Discard,
                DeviceWindowHandle = osWindow,
                BackBufferWidth = 1,
                BackBufferHeight = 1,
                BackBufferCount = 1,
                BackBufferFormat = D3D9Format.Unknown,
                PresentationInterval = PresentInterval.Immediate,
            };
            // FpuPreserve keeps Direct3D 9 from switching the FPU to single precision, which would
            // otherwise change managed floating-point results.
            device9 = direct3D9.CreateDeviceEx(
                adapter9Index,
                DeviceType.Hardware,
                osWindow,
                CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded | CreateFlags.FpuPreserve,
                parameters);
            // Passing a non-zero shared handle makes CreateTexture open the existing Direct3D 11
            // texture instead of allocating new memory.
            texture9 = device9.CreateTexture(width, height, 1, Vortice.Direct3D9.Usage.RenderTarget, D3D9Format.A8R8G8B8, Pool.Default, ref sharedHandle);
            surface9 = texture9.GetSurfaceLevel(0);
            return new GpuViewerSurface(texture11, direct3D9, device9, texture9, surface9, width, height, opaque);
        }
        catch
        {
            // On any failure, every object created so far is released, newest first, along with
            // the Direct3D 11 texture, and the original exception is rethrown.
            surface9?.Dispose();
            texture9?.Dispose();
            device9?.Dispose();
            direct3D9?.Dispose();
            texture11.Dispose();
            throw;
        }
    }

    public void CopyFrom(ID3D11DeviceContext context, ID3D11Texture2D source, int representedFrames = 1)
    {
        if (disposed) return;
        var description = source.Description;
        // RGBA or BGRA 8-bit sources can be drawn through the conversion shader, which rescales
        // and reorders channels as needed.
        var supportedFormat =
            description.Format is Format.R8G8B8A8_UNorm or Format.R8G8B8A8_UNorm_SRgb or
                Format.B8G8R8A8_UNorm or Format.B8G8R8A8_UNorm_SRgb;
        // Same memory layout as the shared texture, so a plain CopyResource is possible when
        // nothing else differs.
        var matchingFormat =
            description.Format is Format.B8G8R8A8_UNorm or Format.B8G8R8A8_Typeless or Format.B8G8R8A8_UNorm_SRgb;
        var matchingDimensions = description.Width == width && description.Height == height;
        // A direct copy requires matching size and no alpha forcing; for example, an opaque
        // surface always goes through the shader so alpha becomes 1.
        if (matchingFormat && !opaque && matchingDimensions)
        {
            context.CopyResource(texture11, source);
        }
        else if (supportedFormat || matchingFormat)
        {
            // Also reached for a BGRA source of another size, which the shader scales by
            // nearest-pixel lookup.
            ConvertRgbaToBgra(context, source);
        }
        else
        {
            throw new NotSupportedException($"GPU source format {description.Format} is not an RGBA8/BGRA8 texture.");
        }
        // Flushing submits the work now, so the Direct3D 9 side composed by WPF sees it without
        // waiting for this context to fill up.
        context.Flush();
        // A caller can count several frames in one update; zero or negative still counts as one,
        // and for example 3 advances Sequence by 3.
        Interlocked.Add(ref sequence, Math.Max(1, representedFrames));
        Interlocked.Exchange(ref dirty, 1);
    }

    public System.Windows.Media.Imaging.BitmapSource? CaptureBitmap(ID3D11DeviceContext context)
    {
        if (disposed) throw new ObjectDisposedException(nameof(GpuViewerSurface));
        // The staging texture is created once on first capture and kept for later captures until
        // Dispose.
        if (readbackTexture is null)
        {
            using var device = texture11.Device;
            readbackTexture = device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, width, height, 1, 1, BindFlags.None,
                ResourceUsage.Staging, CpuAccessFlags.Read));
        }
        context.CopyResource(readbackTexture, texture11);
        var mapped = context.Map(readbackTexture, 0, MapMode.Read);
        try
        {
            // The mapped RowPitch can exceed width * 4, so rows are copied one by one into a
            // tightly packed buffer; for width 1000 each row copies 4000 bytes from its pitch
            // offset.
            var rowBytes = checked((int)width * 4);
            var pixels = new byte[checked(rowBytes * (int)height)];
            for (var row = 0; row < height; row++)
            {
                Marshal.Copy(
                    mapped.DataPointer + (row * (int)mapped.RowPitch),
                    pixels,
                    checked(row * rowBytes),
                    rowBytes);
            }
            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                checked((int)width), checked((int)height),
                96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                pixels, rowBytes);
            // Freezing makes the bitmap read-only so it can be used from threads other than the
            // one that created it.
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            context.Unmap(readbackTexture, 0);
        }
    }

    private void ConvertRgbaToBgra(ID3D11DeviceContext context, ID3D11Texture2D source)
    {
        // The target view and shaders are built once. The source view is rebuilt whenever another
        // source texture arrives, such as a pooled decoder output, and the old view and the texture
        // it holds are released.
        if (rgbaSourceView is null || rgbaSourcePointer != source.NativePointer)
        {
            using var device = texture11.Device;
            var (vertexShaderBytes, pixelShaderBytes) = opaque ? OpaqueConversionShaders.Value : RgbaConversionShaders.Value;
            rgbaSourceView?.Dispose();
            // A typeless texture has no format to read through, so its view names the BGRA one.
            rgbaSourceView = source.Description.Format == Format.B8G8R8A8_Typeless
                ? device.CreateShaderResourceView(source, new ShaderResourceViewDescription(source, ShaderResourceViewDimension.Texture2D, Format.B8G8R8A8_UNorm))
                : device.CreateShaderResourceView(source);
            rgbaSourcePointer = source.NativePointer;
            rgbaTargetView ??= device.CreateRenderTargetView(texture11);
            rgbaVertexShader ??= device.CreateVertexShader(vertexShaderBytes);
            rgbaPixelShader ??= device.CreatePixelShader(pixelShaderBytes);
        }
        // The vertex shader builds one triangle covering the viewport from the vertex ID, so no
        // vertex buffer or input layout is bound before drawing three vertices.
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(rgbaVertexShader);
        context.PSSetShader(rgbaPixelShader);
        context.PSSetShaderResource(0, rgbaSourceView!);
        context.OMSetRenderTargets(rgbaTargetView!);
        context.RSSetViewport(0, 0, width, height, 0, 1);
        context.Draw(3, 0);
        // The source and target are unbound after drawing so neither stays attached to the
        // pipeline once this method returns.
        context.PSUnsetShaderResource(0);
        context.UnsetRenderTargets();
    }

    /// <summary>
    /// Texture views return channels in logical RGBA order whatever the memory layout, so drawing
    /// an RGBA source into the BGRA target reorders the bytes. The pixel shader maps the target
    /// coordinate onto the source size and clamps to the last pixel, giving nearest-pixel scaling.
    /// </summary>
    private static readonly Lazy<(byte[] VertexShader, byte[] PixelShader)> RgbaConversionShaders = new(() => (
        CompileShader(
            """
            struct VertexOutput
            {
                float4 Position : SV_POSITION;
                float2 TexCoord : TEXCOORD0;
            };

            VertexOutput main(uint id : SV_VertexID)
            {
                VertexOutput output;
                float2 uv = float2((id << 1) & 2, id & 2);
                output.Position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
                output.TexCoord = uv;
                return output;
            }
            """,
            "vs_4_0"),
        CompileShader(
            """
            Texture2D<float4> SourceTexture : register(t0);
            float4 main(float4 position : SV_POSITION, float2 texCoord : TEXCOORD0) : SV_TARGET
            {
                uint sourceWidth;
                uint sourceHeight;
                SourceTexture.GetDimensions(sourceWidth, sourceHeight);
                int2 sourcePixel = int2(min(texCoord * float2(sourceWidth, sourceHeight),
                    float2(sourceWidth - 1, sourceHeight - 1)));
                return SourceTexture.Load(int3(sourcePixel, 0));
            }
            """,
            "ps_4_0")));

    /// <summary>
    /// Same full-viewport pass as the RGBA shaders, except alpha is forced to 1 so transparent
    /// source pixels appear opaque.
    /// </summary>
    private static readonly Lazy<(byte[] VertexShader, byte[] PixelShader)> OpaqueConversionShaders = new(() => (
        CompileShader(
            """
            struct VertexOutput
            {
                float4 Position : SV_POSITION;
                float2 TexCoord : TEXCOORD0;
            };

            VertexOutput main(uint id : SV_VertexID)
            {
                VertexOutput output;
                float2 uv = float2((id << 1) & 2, id & 2);
                output.Position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
                output.TexCoord = uv;
                return output;
            }
            """,
            "vs_4_0"),
        CompileShader(
            """
            Texture2D<float4> SourceTexture : register(t0);
            float4 main(float4 position : SV_POSITION, float2 texCoord : TEXCOORD0) : SV_TARGET
            {
                uint sourceWidth;
                uint sourceHeight;
                SourceTexture.GetDimensions(sourceWidth, sourceHeight);
                int2 sourcePixel = int2(min(texCoord * float2(sourceWidth, sourceHeight),
                    float2(sourceWidth - 1, sourceHeight - 1)));
                float4 color = SourceTexture.Load(int3(sourcePixel, 0));
                return float4(color.rgb, 1.0);
            }
            """,
            "ps_4_0")));

    /// <summary>
    /// Each R8G8B8A8 texel holds one packed pair as U, Y0, V, Y1 in r, g, b, a. Even output columns
    /// take Y0 and odd ones Y1, and luma and chroma are expanded from limited range. For example, Y
    /// 235 with U and V 128 gives c = 1 and u = v = 0, so white.
    /// </summary>
    private static readonly Lazy<(byte[] VertexShader, byte[] PixelShader)> UyvyConversionShaders =
        new(() => (
            CompileShader(
                """
                float4 main(uint id : SV_VertexID) : SV_POSITION
                {
                    float2 uv = float2((id << 1) & 2, id & 2);
                    return float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
                }
                """,
                "vs_4_0"),
            CompileShader(
                """
                Texture2D<float4> PackedUYVY : register(t0);
                float4 main(float4 position : SV_POSITION) : SV_TARGET
                {
                    uint2 pixel = uint2(position.xy);
                    float4 uyvy = PackedUYVY.Load(int3(pixel.x >> 1, pixel.y, 0));
                    float y = ((pixel.x & 1) == 0) ? uyvy.g : uyvy.a;
                    float c = max(0.0, (y * 255.0 - 16.0) / 219.0);
                    float u = (uyvy.r * 255.0 - 128.0) / 224.0;
                    float v = (uyvy.b * 255.0 - 128.0) / 224.0;
                    float3 rgb = float3(
                        c + 1.5748 * v,
                        c - 0.1873 * u - 0.4681 * v,
                        c + 1.8556 * u);
                    return float4(saturate(rgb), 1.0);
                }
                """,
                "ps_4_0")));

    /// <summary>
    /// Signatures of ID3DBlob GetBufferPointer and GetBufferSize, called by hand through the COM
    /// vtable.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetBlobBufferPointer(nint self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint GetBlobBufferSize(nint self);

    [DllImport("user32.dll")]
    private static extern nint GetDesktopWindow();

    /// <summary>
    /// Binds the system shader compiler directly; both returned blobs are COM objects that the
    /// caller must release.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int D3DCompile(
        [In] byte[] source, nuint sourceLength,
        [MarshalAs(UnmanagedType.LPStr)] string? sourceName,
        nint defines, nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1, uint flags2,
        out nint code,
        out nint errors);

    /// <summary>
    /// Compiles HLSL with entry point main for the given profile and returns the bytecode copied
    /// into managed memory, throwing with the compiler's message on failure.
    /// </summary>
    private static byte[] CompileShader(string source, string target)
    {
        // The shader sources above are plain ASCII, so this encoding keeps them byte for byte.
        var sourceBytes = System.Text.Encoding.ASCII.GetBytes(source);
        var result = D3DCompile(sourceBytes, (nuint)sourceBytes.Length, null, IntPtr.Zero, IntPtr.Zero, "main", target,
            0, 0, out var code, out var errors);
        try
        {
            if (result < 0 || code == IntPtr.Zero)
            {
                var message = errors == IntPtr.Zero ? $"HRESULT 0x{result:X8}" : BlobString(errors);
                throw new InvalidOperationException("D3D shader compilation failed: " + message);
            }
            var pointer = BlobBufferPointer(code);
            var size = checked((int)BlobBufferSize(code));
            var bytes = new byte[size];
            Marshal.Copy(pointer, bytes, 0, size);
            return bytes;
        }
        finally
        {
            // Both blobs are released whether compilation succeeded or threw, so no native memory
            // outlives the call.
            if (errors != IntPtr.Zero) Marshal.Release(errors);
            if (code != IntPtr.Zero) Marshal.Release(code);
        }
    }

    private static string BlobString(nint blob)
    {
        var pointer = BlobBufferPointer(blob);
        var size = checked((int)BlobBufferSize(blob));
        return Marshal.PtrToStringAnsi(pointer, size)?.TrimEnd('\0', '\r', '\n') ?? "unknown compiler error";
    }

    /// <summary>
    /// Index 3 is the first method after the three IUnknown slots, GetBufferPointer; index 4 is
    /// GetBufferSize.
    /// </summary>
    private static nint BlobBufferPointer(nint blob)
    {
        return BlobMethod<GetBlobBufferPointer>(blob, 3)(blob);
    }

    private static nuint BlobBufferSize(nint blob)
    {
        return BlobMethod<GetBlobBufferSize>(blob, 4)(blob);
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the given slot, and wraps it
    /// as a callable delegate.
    /// </summary>
    private static T BlobMethod<T>(nint blob, int index) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(blob);
        var method = Marshal.ReadIntPtr(vtable, index * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    /// <summary>
    /// Uploads a full frame from CPU memory; pixels must hold height rows of rowPitch bytes in BGRA
    /// order to match the shared texture.
    /// </summary>
    public void UpdatePixels(ID3D11DeviceContext context, IntPtr pixels, uint rowPitch)
    {
        if (disposed) return;
        context.UpdateSubresource(texture11, 0, null, pixels, rowPitch, 0);
        context.Flush();
        Interlocked.Increment(ref sequence);
        Interlocked.Exchange(ref dirty, 1);
    }

    /// <summary>
    /// Array overload of the same upload; the array must cover every row at the given pitch.
    /// </summary>
    public void UpdatePixels(ID3D11DeviceContext context, byte[] pixels, uint rowPitch)
    {
        if (disposed) return;
        context.UpdateSubresource<byte>(pixels.AsSpan(), texture11, 0, rowPitch);
        context.Flush();
        Interlocked.Increment(ref sequence);
        Interlocked.Exchange(ref dirty, 1);
    }

    public void UpdateUyvy(ID3D11DeviceContext context, IntPtr pixels, uint rowPitch)
    {
        // A null pointer skips the frame, leaving the dirty flag and Sequence unchanged.
        if (disposed || pixels == IntPtr.Zero) return;
        EnsureUyvyResources();
        // The packed frame is uploaded into the half-width texture first; the draw that follows
        // expands it into the full-size shared texture.
        context.UpdateSubresource(uyvySourceTexture!, 0, null, pixels, rowPitch, 0);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(uyvyVertexShader);
        context.PSSetShader(uyvyPixelShader);
        context.PSSetShaderResource(0, uyvySourceView);
        context.OMSetRenderTargets(uyvyTargetView);
        context.RSSetViewport(0, 0, width, height, 0, 1);
        context.Draw(3, 0);
        context.PSUnsetShaderResource(0);
        context.UnsetRenderTargets();
        context.Flush();
        Interlocked.Increment(ref sequence);
        Interlocked.Exchange(ref dirty, 1);
    }

    private void EnsureUyvyResources()
    {
        if (uyvySourceTexture is not null) return;
        using var device = texture11.Device;
        // Two output pixels share one packed texel, rounded up so an odd width keeps its last
        // column; width 5 gives 3 texels.
        var sourceWidth = (width + 1) / 2;
        uyvySourceTexture = device.CreateTexture2D(new Texture2DDescription(
            Format.R8G8B8A8_UNorm, sourceWidth, height, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None));
        uyvySourceView = device.CreateShaderResourceView(uyvySourceTexture);
        // This target view duplicates rgbaTargetView, so the UYVY and RGBA paths each own the view
        // they bind.
        uyvyTargetView = device.CreateRenderTargetView(texture11);
        var (vertexShader, pixelShader) = UyvyConversionShaders.Value;
        uyvyVertexShader = device.CreateVertexShader(vertexShader);
        uyvyPixelShader = device.CreatePixelShader(pixelShader);
    }

    /// <summary>Marks the shared texture dirty so WPF recomposes the image.</summary>
    public void Present()
    {
        // Exchanging dirty back to 0 means only the first Present after a write does any work.
        if (disposed || Interlocked.Exchange(ref dirty, 0) == 0) return;
        lock (imageGate)
        {
            // Going through Image creates the D3DImage on first use; nothing is pushed while WPF
            // has no front buffer, and the event handler redraws once it returns.
            if (Image is not D3DImage target || !target.IsFrontBufferAvailable) return;
            target.Lock();
            try
            {
                // The whole surface is marked dirty, as every update path rewrites the full
                // texture.
                target.AddDirtyRect(new Int32Rect(0, 0, checked((int)width), checked((int)height)));
            }
            finally { target.Unlock(); }
        }
    }

    /// <summary>
    /// Must be called with imageGate held, as both callers do; SetBackBuffer and AddDirtyRect are
    /// only allowed between Lock and Unlock.
    /// </summary>
    private void BindBackBuffer(D3DImage target)
    {
        target.Lock();
        try
        {
            target.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface9.NativePointer);
            target.AddDirtyRect(new Int32Rect(0, 0, checked((int)width), checked((int)height)));
        }
        finally { target.Unlock(); }
    }

    /// <summary>
    /// Returns the Direct3D 9Ex adapter index whose LUID equals the Direct3D 11 adapter's, or
    /// throws if none matches.
    /// </summary>
    private static uint FindAdapter(IDirect3D9Ex direct3D9, long adapterLuid)
    {
        for (uint i = 0; i < direct3D9.AdapterCount; i++)
        {
            if ((long)direct3D9.GetAdapterLuid(i) == adapterLuid) return i;
        }
        throw new InvalidOperationException("No Direct3D9Ex adapter matches the D3D11 source adapter.");
    }

    public void Dispose()
    {
        // The flag is set before releasing anything so the update methods and Image return early
        // from then on.
        if (disposed) return;
        disposed = true;
        lock (imageGate)
        {
            if (image is not null)
            {
                // The back buffer is cleared only when called on the image's dispatcher thread;
                // otherwise the image reference is just dropped.
                if (image.Dispatcher.CheckAccess())
                {
                    image.Lock();
                    try { image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero); }
                    finally { image.Unlock(); }
                }
                image = null;
            }
        }
        // Views and shaders are released before the textures they refer to, and the Direct3D 9
        // surface, texture and device before the Direct3D 9Ex factory.
        rgbaPixelShader?.Dispose();
        rgbaVertexShader?.Dispose();
        rgbaTargetView?.Dispose();
        rgbaSourceView?.Dispose();
        uyvyPixelShader?.Dispose();
        uyvyVertexShader?.Dispose();
        uyvyTargetView?.Dispose();
        uyvySourceView?.Dispose();
        uyvySourceTexture?.Dispose();
        readbackTexture?.Dispose();
        surface9.Dispose();
        texture9.Dispose();
        device9.Dispose();
        direct3D9.Dispose();
        texture11.Dispose();
    }
}
