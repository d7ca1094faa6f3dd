using System.Net.Sockets;
using System.Runtime.InteropServices;
using Theater.ViewerHost;
using Theater.ViewerTransport;

// Per-monitor DPI aware before any display is listed: otherwise a scaled display reports scaled-down
// bounds while its device context copies physical pixels, and only its top-left part is served.
// The host opens no WPF window, so nothing else declares it. -4 is PER_MONITOR_AWARE_V2.
SetProcessDpiAwarenessContext(-4);
// Listens on every interface: the desk that shows these displays runs on another PC of the show network.
await using var server = new ViewerServer(new DesktopDisplayFrames(), Console.WriteLine, ViewerProtocol.Port);
var stopping = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the default termination lets the server finish its requests and release the port.
    e.Cancel = true;
    stopping.TrySetResult();
};
try
{
    server.Start();
}
catch (SocketException ex)
{
    // Usually a second host already holds the port: say so instead of dying with a stack trace.
    Console.Error.WriteLine($"Cannot listen on port {ViewerProtocol.Port}: {ex.Message}");
    return 1;
}
Console.WriteLine($"{ViewerProtocol.Name} {ViewerProtocol.Version} on {Environment.MachineName}, port {server.Port}. Press Ctrl+C to stop.");
// A failed listener ends the wait too; it has already logged why.
await Task.WhenAny(stopping.Task, server.Completion);
Console.WriteLine("Stopping.");
return server.Completion.IsFaulted ? 1 : 0;

[DllImport("user32.dll")]
static extern bool SetProcessDpiAwarenessContext(nint context);
