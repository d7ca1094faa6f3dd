using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Theater.ViewerTransport;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// Receives one NDI source through the NDI runtime's C API on its own thread and turns its BGRA
/// video into frozen bitmaps. Every native handle lives and dies on that thread, so a thread that
/// does not finish in time leaves nothing for anyone else to free.
/// </summary>
internal sealed class NdiReceiver
{
    private const string Library = "Processing.NDI.Lib.x64.dll";
    private const int FrameTypeVideo = 1, FrameTypeError = 4;
    private const int ColorFormatBgrxBgra = 0, BandwidthHighest = 100;
    private const uint FourCcBgra = 'B' | 'G' << 8 | 'R' << 16 | 'A' << 24;
    private const uint FourCcBgrx = 'B' | 'G' << 8 | 'R' << 16 | 'X' << 24;
    // Conversions are capped at the viewer protocol's rate; the counter still sees every frame.
    private static readonly long ShowInterval = Stopwatch.Frequency / ViewerProtocol.MaximumFramesPerSecond;

    /// <summary>null when the runtime is usable, otherwise the status text that says why not.</summary>
    private static readonly Lazy<string?> Runtime = new(() =>
    {
        try
        {
            // The NDI runtime installer names its folder in these variables instead of always
            // putting it on PATH.
            foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5" })
                if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } folder
                    && NativeLibrary.TryLoad(Path.Combine(folder, Library), out _)) break;
            return NDIlib_initialize() ? null : "NDI is not supported on this CPU";
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return "NDI runtime not installed";
        }
    });

    private readonly string name;
    private readonly Thread thread;
    private readonly FrameRateCounter rate = new(1.25, 1.5, null);
    private volatile bool stopping;
    private volatile string status;
    private ViewerFrame? frame;
    private long lastFrameTimestamp;

    public NdiReceiver(ViewerSourceReference source)
    {
        name = source.Name;
        status = $"NDI · connecting to {name}…";
        thread = new Thread(Run) { IsBackground = true, Name = "NDI receiver " + name };
    }

    public ViewerFrame? Frame => Volatile.Read(ref frame);
    public double FrameRate => rate.FramesPerSecond;

    public string Status =>
        frame is not null && Stopwatch.GetElapsedTime(Interlocked.Read(ref lastFrameTimestamp)) > TimeSpan.FromSeconds(2)
            ? $"NDI · waiting for {name}"
            : status;

    public void Start() => thread.Start();
    public void RequestStop() => stopping = true;

    /// <summary>Stops and waits at most <paramref name="timeout"/>; false when the thread still runs.</summary>
    public bool Stop(TimeSpan timeout)
    {
        RequestStop();
        return !thread.IsAlive || thread.Join(timeout);
    }

    public static IReadOnlyList<ExternalVideoSource> Discover()
    {
        if (Runtime.Value is not null) return [];
        var find = NDIlib_find_create_v2(0);
        if (find == 0) return [];
        try
        {
            // The wait returns early whenever the list changes, so it is repeated until the list
            // has been quiet for the rest of the time.
            var until = Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency;
            long left;
            while ((left = (until - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency) > 0
                   && NDIlib_find_wait_for_sources(find, (uint)left)) { }
            var sources = NDIlib_find_get_current_sources(find, out var count);
            var names = new List<string>();
            for (var index = 0; index < count; index++)
                if (Marshal.PtrToStringUTF8(Marshal.PtrToStructure<Source>(sources + index * Marshal.SizeOf<Source>()).Name) is { Length: > 0 } found)
                    names.Add(found);
            return names.Distinct().Select(found => new ExternalVideoSource
            {
                Kind = "ndi",
                Identifier = ViewerProtocol.NdiId(found),
                Name = found,
            }).ToArray();
        }
        finally { NDIlib_find_destroy(find); }
    }

    private void Run()
    {
        // With only the name, the SDK finds the source itself; the address is not stored.
        var sourceName = Marshal.StringToCoTaskMemUTF8(name);
        nint receiver = 0;
        // Everything stays inside the try: an exception escaping this thread would end the program.
        try
        {
            if (Runtime.Value is { } unavailable) { status = unavailable; return; }
            var settings = new RecvCreate { Source = new Source { Name = sourceName }, ColorFormat = ColorFormatBgrxBgra, Bandwidth = BandwidthHighest };
            receiver = NDIlib_recv_create_v3(ref settings);
            if (receiver == 0) { status = "NDI receiver could not be created"; return; }
            var lastShown = 0L;
            while (!stopping)
            {
                // The short timeout bounds how long a stop request waits.
                var type = NDIlib_recv_capture_v2(receiver, out var video, 0, 0, 200);
                if (type == FrameTypeError) status = $"NDI · {name} · connection lost";
                if (type != FrameTypeVideo) continue;
                try
                {
                    rate.Record();
                    Interlocked.Exchange(ref lastFrameTimestamp, Stopwatch.GetTimestamp());
                    if (Stopwatch.GetTimestamp() - lastShown < ShowInterval) continue;
                    lastShown = Stopwatch.GetTimestamp();
                    Show(video);
                }
                finally { NDIlib_recv_free_video_v2(receiver, ref video); }
            }
        }
        catch (Exception failure) { status = "NDI · " + failure.Message; }
        finally
        {
            if (receiver != 0) NDIlib_recv_destroy(receiver);
            Marshal.FreeCoTaskMem(sourceName);
        }
    }

    private void Show(VideoFrame video)
    {
        // BGRX carries no alpha, so its fourth byte must not be read as transparency.
        var format = video.FourCC == FourCcBgra ? PixelFormats.Bgra32 : video.FourCC == FourCcBgrx ? PixelFormats.Bgr32 : (PixelFormat?)null;
        if (format is null || video.Data == 0 || video.Width <= 0 || video.Height <= 0)
        {
            status = $"NDI · {name} · unsupported video format";
            return;
        }
        var image = BitmapSource.Create(video.Width, video.Height, 96, 96, format.Value, null,
            video.Data, checked(video.LineStride * video.Height), video.LineStride);
        image.Freeze();
        Volatile.Write(ref frame, ViewerFrame.FromBitmap(image));
        status = $"NDI · {name} · {video.Width} × {video.Height}";
    }

    // Layouts of NDIlib_source_t, NDIlib_recv_create_v3_t and NDIlib_video_frame_v2_t from the NDI
    // SDK's C headers (C bool is one byte).
    [StructLayout(LayoutKind.Sequential)]
    private struct Source { public nint Name; public nint UrlAddress; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecvCreate { public Source Source; public int ColorFormat; public int Bandwidth; public byte AllowVideoFields; public nint ReceiverName; }

    [StructLayout(LayoutKind.Sequential)]
    private struct VideoFrame
    {
        public int Width, Height;
        public uint FourCC;
        public int FrameRateN, FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        public long Timecode;
        public nint Data;
        public int LineStride;
        public nint Metadata;
        public long Timestamp;
    }

    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool NDIlib_initialize();
    [DllImport(Library)] private static extern nint NDIlib_find_create_v2(nint settings);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool NDIlib_find_wait_for_sources(nint find, uint timeoutMilliseconds);
    [DllImport(Library)] private static extern nint NDIlib_find_get_current_sources(nint find, out uint count);
    [DllImport(Library)] private static extern void NDIlib_find_destroy(nint find);
    [DllImport(Library)] private static extern nint NDIlib_recv_create_v3(ref RecvCreate settings);
    [DllImport(Library)] private static extern int NDIlib_recv_capture_v2(nint receiver, out VideoFrame video, nint audio, nint metadata, uint timeoutMilliseconds);
    [DllImport(Library)] private static extern void NDIlib_recv_free_video_v2(nint receiver, ref VideoFrame video);
    [DllImport(Library)] private static extern void NDIlib_recv_destroy(nint receiver);
}
