/*
 * Decides the app's licence standing. One shared LicenseKeeper is built from the store folder and
 * the build metadata. Its offline evaluation is cached and is evaluated again when the write times
 * of three store files change. The activation, trial, claim and check methods all run through
 * Settle, which drops the cache, evaluates again and compares a stamp of the terms before and
 * after. A change in terms posts AccessGuard.RaiseChanged to the UI dispatcher, and a change that
 * ends revoked raises Revoked. StartBackgroundChecks runs two cancellable loops that feed the same
 * Settle path, and StopBackgroundChecks cancels them and sends a last ping.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRABENO.Licensing;
using Localization;
using Playback;

namespace App.Licensing;

public static partial class LicenseGate
{
    public const string LicenseUrl = "https://license.vendor.example";

    /// <summary>
    /// Lock for the lazy keeper and the stash; Granted also writes _granted while holding it.
    /// </summary>
    private static readonly object Gate = new();
    private static LicenseKeeper? _keeper;
    /// <summary>
    /// The file dates seen, the time of evaluation and its result; Granted reuses the result while
    /// the dates match and the minute has not passed.
    /// </summary>
    private static (LicenseDates Dates, DateTime Checked, LicenseInfo License)? _stash;
    /// <summary>
    /// The result Granted last returned, which a() hands back without reading the files or taking
    /// the lock.
    /// </summary>
    private static LicenseInfo? _granted;

    public static string StoreDir => Path.Combine(CaltaRio.App.App.DataRoot, StringTable.StringAt2974());

    /// <summary>
    /// The keeper is created on first use under the lock, so Options reads StoreDir and the build
    /// values only once.
    /// </summary>
    private static LicenseKeeper Keeper { get { lock (Gate) return _keeper ??= new LicenseKeeper(Options()); } }

    private static LicenseClientOptions Options() =>
        new() { Product = StringTable.StringAt2975(), Roots = DeviceDiscovery.LicenseConstants.Roots, StoreDir = StoreDir, BuildTime = BuildTime, App = Version };

    private static bool Debug => false;

    internal static int? TestCameraLimit => null;
    public static bool DevelopmentBuild => Debug;
    public static long? BuildTime { get; } = BuildUtc();

    private static string TrialMark => Path.Combine(StoreDir, StringTable.StringAt2977());
    /// <summary>
    /// True once MarkTrial has written its empty marker file into the store folder.
    /// </summary>
    public static bool TrialTaken => File.Exists(TrialMark);
    private static void MarkTrial()
    {
        // A failed write is swallowed, so the trial result is still returned and TrialTaken simply
        // stays false.
        try { Directory.CreateDirectory(StoreDir); File.WriteAllBytes(TrialMark, []); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A missing or unreadable file yields the default DateTime, so creating or deleting any of the
    /// three files also changes the dates.
    /// </summary>
    private static LicenseDates Days() => new(
        GetFileWriteTime(Path.Combine(StoreDir, StringTable.StringAt2978())),
        GetFileWriteTime(Path.Combine(StoreDir, StringTable.StringAt2979())),
        GetFileWriteTime(Path.Combine(StoreDir, StringTable.StringAt2980())));

    /// <summary>
    /// Clearing the stash makes the next Granted evaluate the keeper again, whatever the dates and
    /// clock say.
    /// </summary>
    private static void Flush() { lock (Gate) _stash = null; }

    /// <summary>
    /// The current standing, evaluated offline by the keeper. The stash is reused while the licence,
    /// revoked and state files keep their write times and for at most a minute, since expiry and lease
    /// follow the clock.
    /// </summary>
    public static LicenseInfo Granted()
    {
        lock (Gate)
        {
            LicenseDates Dates = Days();
            DateTime Now = DateTime.UtcNow;
            // For example, with the stash checked at 10:00:00 and unchanged dates, a call at
            // 10:00:45 reuses it, while a call at 10:01:01 or any change in write time evaluates
            // again.
            if (_stash is not { } Stash || Stash.Dates != Dates || Now - Stash.Checked > TimeSpan.FromMinutes(1))
                _stash = Stash = (Dates, Now, Keeper.Evaluate());
            return _granted = Stash.License;
        }
    }

    /// <summary>The standing last granted, without reading the files again; the first call evaluates it.</summary>
    public static LicenseInfo a() => _granted ?? Granted();
    public static LicenseInfo GetCurrent() => Granted();
    public static LicenseInfo GetLicense() => Granted();

    /// <summary>
    /// A non-null TestCameraLimit takes the place of the licence's limit.
    /// </summary>
    public static int CameraLimit => TestCameraLimit ?? Granted().CameraLimit;
    public static bool CanBrand => Granted().HasFlag(StringTable.StringAt247());

    public static string HeaderCompanyName
    {
        get
        {
            LicenseInfo License = Granted();
            // A sold licence with a non-empty customer name supplies the header, trimmed;
            // otherwise the stored contact details do.
            if (License is { Sold: true, CustomerName.Length: > 0 }) return License.CustomerName.Trim();
            return HeaderNameSource().CompanyName;
        }
    }

    /// <summary>The business contact details kept in the data root (001 Core.ContactInfo).</summary>
    private static global::Core.ContactInfo HeaderNameSource() => global::Core.ContactInfo.Load(CaltaRio.App.App.DataRoot);

    /// <summary>
    /// The business logo the reports carry while the licence may brand: the file the contact details
    /// name beside business.json (FilePickerWindow copies it there); null without one.
    /// </summary>
    public static byte[]? BrandLogo()
    {
        if (!CanBrand) return null;
        string name = HeaderNameSource().LogoFile;
        // An empty LogoFile makes this path the data root itself, which the Length test rules out
        // before File.Exists.
        string logo = Path.Combine(CaltaRio.App.App.DataRoot, name);
        // A logo named but gone from the folder leaves the reports without one, as a missing business file does.
        return name.Length == 0 || !File.Exists(logo) ? null : File.ReadAllBytes(logo);
    }

    public static bool OldLicenseLeft => File.Exists(Path.Combine(CaltaRio.App.App.DataRoot, StringTable.StringAt2981()));

    public static string GetFingerprint() => Keeper.RequestCode();

    public static string Version { get; } = BuildVersion();

    public static ActivationResult CheckLicense(string Key)
    {
        // The standing is captured before the keeper acts, so Settle can tell whether the terms
        // changed.
        LicenseInfo Before = Granted();
        return Settle(StringTable.StringAt2985(), Keeper.Activate(Key), Before, false);
    }

    public static async Task<ActivationResult> FetchLicenseAsync(string Key, CancellationToken cancellationToken = default)
    {
        LicenseInfo Before = Granted();
        ActivationResult Result = await Keeper.ActivateAsync(Key, cancellationToken);
        return Settle(StringTable.StringAt5008(), Result, Before, false);
    }

    public static async Task<ActivationResult> ReloadLicenseAsync(CancellationToken cancellationToken = default)
    {
        LicenseInfo Before = Granted();
        ActivationResult Result = await Keeper.StartTrialAsync(cancellationToken);
        // The trial marker is written only for the one result code that matches this table entry.
        if (Result.Code == StringTable.StringAt5011()) MarkTrial();
        return Settle(StringTable.StringAt5012(), Result, Before, false);
    }

    public static async Task<ActivationResult> FetchCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        LicenseInfo Before = Granted();
        ActivationResult Result = await Keeper.ClaimAsync(cancellationToken);
        // Quiet is set here, so a claim is recorded only when it changes the terms or fails with a
        // code other than the three Settle exempts.
        return Settle(StringTable.StringAt5010(), Result, Before, true);
    }

    public static async Task<ActivationResult> RefreshLicenseAsync(bool Confirm = false, CancellationToken cancellationToken = default)
    {
        LicenseInfo Before = Granted();
        ActivationResult Result = await Keeper.CheckOnlineAsync(Confirm, cancellationToken);
        return Settle(StringTable.StringAt5009(), Result, Before, false);
    }

    public static event Action<LicenseInfo, LicenseInfo>? Revoked;

    private static ActivationResult Settle(string Track, ActivationResult Result, LicenseInfo Before, bool Quiet = false)
    {
        // Dropping the stash first keeps the file-date cache from hiding what the keeper just
        // stored.
        Flush();
        LicenseInfo After = Granted();
        bool Changed = TermsStamp(Before) != TermsStamp(After);
        // A non-quiet call always records; a quiet one records a success only if the terms
        // changed, and a failure unless its code is one of three listed ones.
        bool Log = !Quiet || (Result.Ok
            ? Changed
            : !(Result.Code == StringTable.StringAt2986() || Result.Code == StringTable.StringAt2987() || Result.Code == StringTable.StringAt2988()));
        // The licence id is passed only when the new standing is both Ok and Known.
        if (Log) CaltaRio.App.App.Audit.A(Track, Result.Code, null, Result.Ok ? null : StringTable.StringAt2989() + Result.Code.ToUpperInvariant(), After.Ok && After.Known ? After.Lid : null, null);
        // AccessGuard is told on the UI thread whenever the stamp differs, whether the terms
        // widened or narrowed.
        if (Changed) TightenTerms();
        // A change that leaves the licence revoked is told to the UI with the standing before and after.
        if (Changed && After.Revoked) Application.Current?.Dispatcher.BeginInvoke(new Action(() => Revoked?.Invoke(Before, After)));
        return Result;
    }

    /// <summary>
    /// Code, id, issue time, camera limit, comma-joined flags and customer name joined by a
    /// separator; a change in any of them counts as a change of terms.
    /// </summary>
    private static string TermsStamp(LicenseInfo License) =>
        $"{License.Code}{StringTable.StringAt1060()}{License.Lid}{StringTable.StringAt1060()}{License.IssuedAt}{StringTable.StringAt1060()}{License.CameraLimit}{StringTable.StringAt1060()}{string.Join(',', License.Flags)}{StringTable.StringAt1060()}{License.CustomerName}";

    /// <summary>
    /// Without a current Application nothing is posted, and AccessGuard is not told.
    /// </summary>
    private static void TightenTerms() => Application.Current?.Dispatcher.BeginInvoke(new Action(AccessGuard.RaiseChanged));

    /// <summary>
    /// The first call only records the stamp, and later calls raise RaiseChanged at once, on the
    /// calling thread, when it differs.
    /// </summary>
    public static void OnKeyChanged()
    {
        string Seal = TermsStamp(Granted());
        if (Stamp is not null && Stamp != Seal) AccessGuard.RaiseChanged();
        Stamp = Seal;
    }

    private static CancellationTokenSource? Loop;

    public static void StartBackgroundChecks()
    {
        // Later calls do nothing while Loop is set, so each loop runs once.
        if (Debug || Loop is not null) return;
        Loop = new CancellationTokenSource();
        CancellationToken Token = Loop.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                while (!Token.IsCancellationRequested)
                {
                    LicenseInfo Before = Granted();
                    ApiResult Result = await Keeper.PingAsync(false, Token);
                    CaltaRio.App.App.Audit.A(StringTable.ResourceText5939(),
                        Result.Code + (Result.Claim ? StringTable.ResourceText5940() : StringTable.StringAt2()) + (Result.Check ? StringTable.ResourceText5941() : StringTable.StringAt2()),
                        null, Result.Ok ? null : StringTable.StringAt2989() + Result.Code.ToUpperInvariant(), null, null);
                    // A claim flagged by the ping is settled with a fresh evaluation, under the
                    // claim track.
                    if (Result.Claim) Settle(StringTable.StringAt5010(), new ActivationResult(StringTable.StringAt492(), Keeper.Evaluate()), Before, false);
                    if (Result.Check)
                    {
                        LicenseInfo Current = Keeper.Evaluate();
                        // A flagged check is settled with the evaluated licence's own code as the
                        // result.
                        Settle(StringTable.StringAt5009(), new ActivationResult(Current.Code, Current), Before, false);
                    }
                    // The server may set the next ping in seconds; without it the loop waits 900
                    // seconds, 15 minutes, and cancellation ends the wait through the catch below.
                    await Task.Delay(TimeSpan.FromSeconds(Result.Next ?? 900), Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { CaltaRio.App.App.Audit.A(StringTable.ResourceText5939(), StringTable.StringAt299(), null, error.GetType().Name, null, null); }
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // An unsold standing at start tries a claim before the hourly loop begins.
                if (!Granted().Sold) await FetchCurrentLicenseAsync(Token);
                while (!Token.IsCancellationRequested)
                {
                    bool Under = false;
                    // The call must run to set Under, and a refresh follows only when the result
                    // is Known and Under is true.
                    if (Keeper.EvaluateNeedsOnline(out Under).Known & Under)
                    {
                        await RefreshLicenseAsync(false, Token);
                        // A licence still on trial after the refresh tries another claim.
                        if (Granted() is { Trial: true }) await FetchCurrentLicenseAsync(Token);
                    }
                    await Task.Delay(TimeSpan.FromHours(1), Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { CaltaRio.App.App.Audit.A(StringTable.ResourceText5942(), StringTable.StringAt299(), null, error.GetType().Name, null, null); }
        });
    }

    public static void StopBackgroundChecks()
    {
        if (Loop is null) return;
        Loop.Cancel();
        // The last ping is sent with true and waited on for at most two seconds; a faulted ping is
        // swallowed, and a slow one is left running.
        try { Task.Run(() => Keeper.PingAsync(true, CancellationToken.None)).Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    /// <summary>
    /// The last stamp OnKeyChanged saw; it is null until the first call.
    /// </summary>
    private static string? Stamp;

    private static long? BuildUtc()
    {
        string? Raw = typeof(LicenseGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(Entry => Entry.Key == StringTable.StringAt5007())?.Value;
        // A missing or unparsable metadata value leaves BuildTime null; otherwise the value is
        // parsed as UTC and returned as Unix seconds.
        if (Raw is null || !DateTime.TryParseExact(Raw, StringTable.StringAt1192(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime Built))
            return null;
        return new DateTimeOffset(Built, TimeSpan.Zero).ToUnixTimeSeconds();
    }

    private static string BuildVersion()
    {
        Version? Packed = typeof(LicenseGate).Assembly.GetName().Version;
        // Major, minor and build are formatted with string table entries, and an empty table entry
        // is returned when the assembly has no version.
        return Packed is null
            ? StringTable.StringAt2()
            : $"{Packed.Major}{StringTable.StringAt380()}{Packed.Minor.ToString(StringTable.StringAt1299())}{StringTable.StringAt380()}{Packed.Build.ToString(StringTable.StringAt1299())}";
    }

    internal static DateTime GetFileWriteTime(string File)
    {
        try
        {
            // The default DateTime stands for a missing file, and also for one that cannot be
            // read.
            return System.IO.File.Exists(File) ? System.IO.File.GetLastWriteTimeUtc(File) : default;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    /// <summary>
    /// Record equality compares all three times, which lets Granted spot any change with one
    /// comparison.
    /// </summary>
    private readonly record struct LicenseDates(DateTime License, DateTime Revoked, DateTime State);
}
