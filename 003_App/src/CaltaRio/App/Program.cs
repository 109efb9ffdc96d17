/*
 * Starts the process either as an SDK worker, when the worker switch is among the arguments, or as
 * the WPF application, returning that path's exit code.
 */
using System.Runtime.InteropServices;
using Localization;

namespace CaltaRio.App;

internal static class Program
{
    private const nint DpiAwarenessContextSystemAware = -2;

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);

    [STAThread]
    public static int Main(string[] args)
    {
        int workerIndex = Array.IndexOf(args, StringTable.SdkWorkerSwitch());
        if (workerIndex >= 0)
        {
            // The value -2 is the Windows system-aware DPI context.
            SetProcessDpiAwarenessContext(DpiAwarenessContextSystemAware);
            return App.RunSdkWorker(args, workerIndex);
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
