/*
 * Starts and stops the desktop program. A per-session mutex allows one instance, and the command
 * line may move the data root. Start-up opens the track log and audit store, hooks the crash
 * handlers, loads settings, theme and access policy, and asks for sign-in before the main window
 * opens. RunSdkWorker instead runs the process as an SDK worker that reads only the data root.
 * Crash handlers write the crash file, the track log and a support report; exit logs to the audit
 * store, closes it and the track log, and frees the mutex.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Cameras;
using App.Licensing;
using Localization;
using Support;
using d;
using E;
using Playback;

namespace CaltaRio.App;

// 001's audit store and its encrypted track log, under the names App uses.
using AuditLog = global::AuditLog.AuditLogStore;
using TrackWriter = global::Display.RotatingLogWriter;

public partial class App : Application
{
    /// <summary>
    /// Held for the life of the program so a second start finds the name taken; disposed in OnExit.
    /// </summary>
    Mutex _instance;

    /// <summary>
    /// When the last unexpected-error message went out, so at most one is shown per five seconds.
    /// </summary>
    DateTime _lastUnexpected = DateTime.MinValue;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    void SayUnexpected(Exception ex)
    {
        // The time is stored before the owner check, so an error with no visible window still
        // starts the five-second quiet spell.
        if (VerificationRun || DateTime.UtcNow - _lastUnexpected < TimeSpan.FromSeconds(5)) return;
        _lastUnexpected = DateTime.UtcNow;
        // The active window owns the dialog, falling back to the main window; with no visible
        // owner nothing is shown.
        var owner = Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? MainWindow;
        if (owner == null || !owner.IsVisible) return;
        // Queued on the dispatcher, so the dialog opens after the current work instead of inside
        // the failing handler.
        _ = Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() => MessageDialog.Show(owner,
            StringTable.StringAt285() + global::CaltaRio.App.MainWindow.DescribeException(ex),
            StringTable.StringAt72(),
            MessageBoxButton.OK,
            MessageBoxImage.Warning,
            MessageBoxResult.None,
            null,
            null,
            null)));
    }

    /// <summary>
    /// Set from the command-line option or, in OnStartup, the default root; CustomDataRoot is true
    /// only when the option was given.
    /// </summary>
    public static string DataRoot { get; private set; }
    internal static bool CustomDataRoot { get; private set; }

    static bool WorkerMode { get; set; }

    internal static string[] OnlyHosts { get; private set; }
    internal static string[] OnlyNames { get; private set; }

    internal static bool VerificationRun { get; private set; }
    public static AuditLog Audit { get; private set; }
    public static TrackWriter Track { get; private set; }

    static void TrackCrash(string source, Exception exception)
    {
        var ex = exception;
        // Unwraps to the first exception that is neither wrapper type, e.g. an AggregateException
        // around a TargetInvocationException around an IOException yields the IOException.
        while (ex is System.Reflection.TargetInvocationException or AggregateException && ex.InnerException != null)
            ex = ex.InnerException;
        // Keeps only the source name's part before its first dot; Track is null until OnStartup
        // creates it, so earlier crashes write nothing here.
        Track?.Set(StringTable.StringAt335(), $"{ex.GetType().Name}{StringTable.StringAt336()}{ErrorFormatter.RootMessage(ex)}{StringTable.StringAt337()}{source.Split('.')[0]}");
    }

    static void KeepLogsShort()
    {
        // Runs on the thread pool for the life of the process: one cleanup pass now, then another
        // after each 24-hour wait.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Reads TrackLogDays anew each pass, so a changed setting counts from the next
                    // pass; the audit entry is written only when the returned number is above
                    // zero.
                    var dates = TrackWriter.DeleteExpiredFiles(Path.Combine(DataRoot, StringTable.StringAt353()), UserSettings.Current.TrackLogDays, DateTime.Today);
                    if (dates > 0) Audit?.Log(StringTable.TrackLogsAuditKind(), StringTable.TrackLogsAuditAction(), null, null, dates.ToString(CultureInfo.InvariantCulture), null);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
                await Task.Delay(TimeSpan.FromHours(24));
            }
        });
    }

    internal static int RunSdkWorker(string[] args, int workerIndex)
    {
        // Two arguments must follow the worker switch, e.g. workerIndex 3 needs at least 6
        // arguments; with fewer it returns 2 without starting.
        if (workerIndex + 2 >= args.Length) return 2;
        WorkerMode = true;
        ReadDataRootOption(args);
        // With no data-root option DataRoot is null, and a null value removes the variable.
        Environment.SetEnvironmentVariable(StringTable.StringAt339(), DataRoot);
        try
        {
            // The argument two places after the switch goes first, the one right after it second;
            // any exception becomes exit code 1.
            return Task.Run(() => SdkWorkerHost.Run(args[workerIndex + 2], args[workerIndex + 1])).GetAwaiter().GetResult();
        }
        catch { return 1; }
    }

    /// <summary>The data-root option of the command line (worker and program alike).</summary>
    static void ReadDataRootOption(string[] args)
    {
        // Stops one short of the end because the option needs a value after it; if given twice,
        // the last one wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == StringTable.StringAt338())
            {
                DataRoot = Path.GetFullPath(args[i + 1]);
                CustomDataRoot = true;
            }
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // One program per user session: a second start finds the mutex taken and ends before it
        // touches the logs, tools or files of the running one.
        _instance = new Mutex(true, @"Local\CaltaRio.App", out var first);
        // A second instance exits with code 0 at once.
        if (!first)
        {
            _instance.Dispose();
            _instance = null;
            Environment.Exit(0);
        }
        ReadDataRootOption(e.Args);
        // Keeps a root already set by the command line.
        DataRoot ??= StartupRegistration.DefaultDataRoot;
        Directory.CreateDirectory(DataRoot);
        Track = new TrackWriter(Path.Combine(DataRoot, StringTable.StringAt353()));
        Audit = new AuditLog(DataRoot, background: true) { Track = Track };
        // Hooked only after Track and Audit exist, so the handlers can write to both.
        RegisterCrashHandlers();
        // Settings load before the cleanup loop, which reads TrackLogDays.
        UserSettings.Load();
        KeepLogsShort();
        RegisterPackagedSdkRuntimes();
        // Publishes the decoding preference for this process and the ones it starts.
        EnvironmentSetup.ApplyRuntimeEnvironment();
        VlcInstanceProvider.SetInstanceTask(global::CaltaRio.App.MainWindow.LoadVlcAsync());
        ThemeManager.LoadTheme();
        DefineNamedResources();
        RegisterClassHandlers();
        AccessGuard.LoadPolicy();
        // While the accounts are on, someone signs in before the main window opens the camera store
        // they seal; closing the sign-in ends the program.
        if (!PermissionGate.SignInAutomatically())
        {
            // While only the sign-in dialog is open, closing it must not end the program by
            // itself; the last-window mode returns after sign-in succeeds.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The dialog task is waited on synchronously; any result but true ends the program.
            if (global::App.Charting.DialogHost.ShowOwnedDialogAsync(new global::App.Recovery.SignInDialog(), null).GetAwaiter().GetResult() != true)
            {
                Shutdown();
                return;
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        // The main window hooks the licence checks when its start-up completes.
        MainWindow = new MainWindow();
        MainWindow.Show();
        _ = UpdatePanel.CheckAsync();
    }

    void RegisterCrashHandlers()
    {
        // Each handler writes the crash file, then the track log entry, then the support report.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Crash.Write(StringTable.UnhandledExceptionSource(), ex);
                TrackCrash(StringTable.UnhandledExceptionSource(), ex);
                SupportReporter.ReportError(StringTable.UnhandledExceptionSource(), ex, e.IsTerminating);
            }
        };
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Crash.Write(StringTable.UnobservedTaskSource(), e.Exception);
            TrackCrash(StringTable.UnobservedTaskSource(), e.Exception);
            SupportReporter.ReportError(StringTable.UnobservedTaskSource(), e.Exception, false);
            e.SetObserved();
        };
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Crash.Write(StringTable.StringAt386(), e.Exception);
        TrackCrash(StringTable.StringAt386(), e.Exception);
        SupportReporter.ReportError(StringTable.StringAt386(), e.Exception, e.Exception is OutOfMemoryException or InsufficientExecutionStackException);
        // Out-of-memory and stack exhaustion stay unhandled so the program ends; every other
        // exception is marked handled and the program runs on.
        e.Handled = e.Exception is not (OutOfMemoryException or InsufficientExecutionStackException);
        try
        {
            // An IOException from the audit write is dropped so it cannot escape the handler.
            Audit?.Log(StringTable.StringAt387(), StringTable.StringAt388(), null, e.Exception.GetType().Name, null, null);
        }
        catch (IOException) { }
        // Only errors the program survives get a message.
        if (e.Handled) SayUnexpected(e.Exception);
    }

    /// <summary>
    /// The named styles and values the windows read with FindResource, in their plainest form: a
    /// style for the element type its readers set it on, based on that type's implicit style where
    /// App.xaml has one.
    /// </summary>
    void DefineNamedResources()
    {
        // The implicit Button style from App.xaml; FindResource throws if no resource has that
        // key.
        var button = (Style)FindResource(typeof(Button));
        // Each of the seven keys gets a fresh style with no setters, based on the button style, so
        // it looks like a plain button.
        foreach (var key in new[] { StringTable.AccentButtonStyle(), StringTable.ActiveToolButtonStyle(), StringTable.PrimaryButtonStyleKey(), StringTable.StringAt309(), StringTable.StringAt507(), StringTable.aje(), StringTable.et() })
            Resources[key] = new Style(typeof(Button), button);
        // The active tool button (the stream choice in use) takes the theme's highlight brush.
        ((Style)Resources[StringTable.ActiveToolButtonStyle()]).Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(StringTable.oc())));
        // These styles have no base, so an element that uses one loses the implicit style of its
        // type.
        Resources[StringTable.FP()] = new Style(typeof(TabControl));
        Resources[StringTable.Ki()] = new Style(typeof(TreeViewItem));
        Resources[StringTable.Kk()] = new Style(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
        Resources[StringTable.StringAt215()] = new Style(typeof(ListBoxItem));
        // A list item's padding: ListBoxItem's own, so the items look as they would without it.
        Resources[StringTable.ItemPaddingKey()] = Resources[StringTable.Lq()] = new Thickness(4, 1, 4, 1);
        // The field width; 190 is what FormRows takes when it is missing.
        Resources[StringTable.StringAt228()] = 190d;
    }

    void ScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        // Other senders are ignored.
        if (sender is ScrollViewer v) ScrollBarLayout.Apply(v);
    }

    static void RegisterPackagedSdkRuntimes()
    {
        // Runtime folders shipped beside the program; only those that exist are kept.
        var runtimes = Path.Combine(AppContext.BaseDirectory, StringTable.StringAt369());
        var packaged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.StringAt370()] = Path.Combine(runtimes, StringTable.StringAt370(), StringTable.StringAt371(), StringTable.StringAt372()),
            [StringTable.StringAt373()] = Path.Combine(runtimes, StringTable.StringAt373(), StringTable.StringAt371(), StringTable.StringAt372()),
            [StringTable.StringAt374()] = Path.Combine(runtimes, StringTable.StringAt373(), StringTable.StringAt375(), StringTable.StringAt372()),
            [StringTable.StringAt376()] = Path.Combine(runtimes, StringTable.StringAt376(), StringTable.StringAt371(), StringTable.StringAt372()),
            [StringTable.StringAt377()] = Path.Combine(runtimes, StringTable.StringAt377(), StringTable.StringAt371(), StringTable.StringAt372()),
            [StringTable.StringAt378()] = Path.Combine(runtimes, StringTable.StringAt378(), StringTable.StringAt371(), StringTable.StringAt372())
        }.Where(p => Directory.Exists(p.Value)).ToArray();
        // Nothing is written when no packaged runtime exists.
        if (packaged.Length == 0) return;
        var file = Path.Combine(DataRoot, StringTable.StringAt379());
        Dictionary<string, string> roots;
        try
        {
            // Entries already stored are read back so roots for other keys survive; a JSON null or
            // malformed file starts an empty map.
            roots = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { roots = new(StringComparer.OrdinalIgnoreCase); }
        // Packaged paths replace any stored root with the same key.
        foreach (var pair in packaged) roots[pair.Key] = Path.GetFullPath(pair.Value);
        try
        {
            // A temp file named with the process id keeps two processes from sharing it; the move
            // replaces the target only after the whole text is written.
            var tmp = file + StringTable.StringAt380() + Environment.ProcessId + StringTable.StringAt381();
            File.WriteAllText(tmp, JsonSerializer.Serialize(roots, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, file, overwrite: true);
        }
        catch (IOException) { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Worker processes leave the tool processes alone.
            if (!WorkerMode) ToolLocator.KillStaleProcesses(TimeSpan.Zero);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // The exit entry is logged before the store closes; Track is disposed afterwards because
        // the audit store writes to it.
        try { Audit?.Log(StringTable.StringAt382(), StringTable.StringAt383(), null, null, null, null); Audit?.Close(null); }
        catch (IOException) { }
        Track?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    static class EventHooks
    {
        public static Action PendingAction;
        public static Action FallbackAction;
    }
}
