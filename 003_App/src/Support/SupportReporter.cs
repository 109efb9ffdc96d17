using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using D;
using d;
using Localization;
using Playback;

namespace Support;

/// <summary>
/// Sends user reports and automatic error reports to the support hook: same-ticket dedup for user reports,
/// a daily budget for automatic reports, and a local queue that a background loop retries.</summary>
internal static partial class SupportReporter
{
    private const string HookUrl = "https://hook.example/support";

    private const int QueueLimit = 20;

    private const int MaxAttempts = 3;

    private static readonly object StateLock = new();
    private static AutoReportBudget? autoState;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30.0) };
    private static readonly TicketLedger Ledger = new();
    private static readonly SemaphoreSlim SendGate = new(1, 1);

    private static Uri Endpoint
    {
        get { return new(StringTable.SupportEndpoint()); }
    }

    private static bool AutoAllowed => true;

    /// <summary>the persisted queue, a folder under the per-user app data root.</summary>
    private static string Queue
    {
        get { return Path.Combine(CaltaRio.App.App.DataRoot, StringTable.QueueFolder()); }
    }

    /// <summary>the daily budget state of automatic error reports.</summary>
    private static string AutoState
    {
        get { return Path.Combine(CaltaRio.App.App.DataRoot, StringTable.AutoStateFile()); }
    }

    /// <summary>One user report: an identical report already answered returns the ticket issued before and
    /// sends nothing; otherwise the request is built on a worker thread and sent.</summary>
    public static async Task<SupportResult> SubmitTextAsync(string text, DependencyObject? anchor)
    {
        // strip the leading ✕/✗ that some callers include; the report text does not need it
        string rawText = text.TrimStart(['✕', '✗', ' ']);
        // A ticket quoted in the text takes precedence over the most recent audit error code when
        // building the dedup key.
        string? detail = ExtractTicket(rawText) ?? RecentErrorCode();
        string key = TicketLedger.MakeKey(detail, rawText);
        // Returning the earlier ticket sends nothing, so repeating the same report does not open a
        // second ticket.
        string? existing = Ledger.FindTicket(key, DateTimeOffset.Now);
        if (existing != null)
        {
            return new SupportResult(true, existing, StringTable.DuplicateTicketPrefix() + existing + StringTable.StringAt313());
        }

        // the context enumerates live UI, so it is captured here on the calling thread
        ReportContext context = CaptureContext(anchor);
        // Field building, the fingerprint and the license lookup run off the calling thread so the
        // UI stays responsive.
        SupportRequest request = await Task.Run(delegate
        {
            Dictionary<string, string> fields = CreateFields(context, true);
            fields[StringTable.FieldMessage()] = SupportRequest.Clip(rawText);
            if (detail != null)
            {
                fields[StringTable.FieldDetail()] = detail;
            }

            return new SupportRequest(SupportRequest.NewId(), StringTable.TextReportKind(), StringTable.StringAt2(),
                fields, null, null, null, TryGetFingerprint(), LicenseGate.GetLicense().Lid, null, null, null);
        });
        return await SendAsync(request, key);
    }

    /// <summary>The same pipeline as <see cref="SubmitTextAsync"/>, carrying a title, category, details and
    /// attachments. No dedup key is recorded for it.</summary>
    public static async Task<SupportResult> SubmitWithAttachmentsAsync(string text, string? title, string? category,
        string? details, IReadOnlyList<SupportFile>? files, DependencyObject? anchor)
    {
        ReportContext context = CaptureContext(anchor);
        SupportRequest request = await Task.Run(delegate
        {
            return new SupportRequest(SupportRequest.NewId(), StringTable.ManualReportKind(), text.Trim(),
                CreateFields(context, true), title, category, details, TryGetFingerprint(),
                LicenseGate.GetLicense().Lid, files, null, null);
        });
        return await SendAsync(request, null);
    }

    /// <summary>Sends one request, one at a time, records the issued ticket and queues the request when the
    /// server asks for a later retry.</summary>
    private static async Task<SupportResult> SendAsync(SupportRequest request, string? key)
    {
        if (!Ledger.CanSend(DateTimeOffset.Now))
        {
            return new SupportResult(false, null, StringTable.SendLimitedMessage());
        }

        // one HTTP POST in flight at a time, so two near-simultaneous sends of the same report
        // cannot both find the dedup record empty
        await SendGate.WaitAsync();
        try
        {
            SupportReply reply = await SupportSender.SendAsync(Http, Endpoint, request, CancellationToken.None);
            CaltaRio.App.App.Audit.Write(StringTable.AuditSupportSend(), reply.Result.ToString().ToLowerInvariant(),
                default(Guid?),
                reply.Result != CaltaRio.Core.SupportSendResult.Sent
                    ? StringTable.ResultErrorPrefix() + reply.Result.ToString().ToUpperInvariant()
                    : null,
                reply.Ticket ?? request.Kind);
            switch (reply.Result)
            {
                case CaltaRio.Core.SupportSendResult.Sent:
                    // Only a sent reply records the ticket; with a null key (attachment reports)
                    // nothing is found by a later identical report.
                    Ledger.Record(key, reply.Ticket, DateTimeOffset.Now);
                    // A successful send suggests the hook is reachable again, so queued reports
                    // are retried in the background without delaying this result.
                    _ = Task.Run(FlushQueueAsync);
                    return new SupportResult(true, reply.Ticket,
                        StringTable.SentTicketPrefix() + reply.Ticket + StringTable.SentTicketSuffix());
                case CaltaRio.Core.SupportSendResult.RateLimited:
                    // Only a rate-limited reply is queued; every other failure returns the server
                    // message and the request is dropped.
                    Enqueue(request);
                    return new SupportResult(false, null, StringTable.QueuedMessage(), true);
                default:
                    return new SupportResult(false, null, reply.Message);
            }
        }
        finally
        {
            SendGate.Release();
        }
    }

    /// <summary>Writes a request to the local queue, keeping the newest entries only.</summary>
    private static void Enqueue(SupportRequest request, int attempts = 0)
    {
        try
        {
            Directory.CreateDirectory(Queue);
            // Keeps the 19 newest queue files and deletes the rest, so after this write the queue
            // holds at most 20 entries; with 25 files present, the 6 oldest by last write time are
            // removed before the new one is added.
            string[] stale = (from file in Directory.EnumerateFiles(Queue, StringTable.QueueFilePattern())
                orderby File.GetLastWriteTimeUtc(file) descending
                select file).Skip(19).ToArray();
            foreach (string path in stale)
            {
                DeleteQuietly(path);
            }

            global::CamDiscovery.PayloadFiles.WritePayloadFile(Path.Combine(Queue, request.ClientId + StringTable.QueueFileExtension()), new JsonObject
            {
                [StringTable.QueueRequestKey()] = request.ToJson(),
                [StringTable.QueueAttemptsKey()] = attempts
            }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CaltaRio.App.App.Audit.Write(StringTable.AuditSupportSend(), StringTable.AuditQueueWriteFailed(),
                default(Guid?), ErrorFormatter.Format(ex));
        }
    }

    /// <summary>Reports an unhandled error automatically when the user allows it. With <paramref name="defer"/>
    /// the report is only queued, on the calling thread.</summary>
    public static void ReportError(string summary, Exception exception, bool defer = false)
    {
        try
        {
            if (!AutoAllowed || !UserSettings.Current.AutoErrorReports)
            {
                return;
            }

            // Live UI can only be read on the dispatcher thread; from any other thread the context
            // is left empty instead.
            ReportContext context = (Application.Current?.Dispatcher.CheckAccess() ?? false)
                ? CaptureContext(null)
                : new ReportContext(StringTable.StringAt2(), StringTable.StringAt2());
            if (defer)
            {
                SendErrorReport(summary, exception, context, true);
            }
            else
            {
                Task.Run(() => SendErrorReport(summary, exception, context, false));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private static void SendErrorReport(string summary, Exception exception, ReportContext context, bool defer)
    {
        try
        {
            Exception root = exception;
            // Unwraps reflection and aggregate wrappers so the fingerprint and report name the
            // error that was actually thrown; a wrapper with no inner exception is kept as the
            // root.
            while ((root is TargetInvocationException || root is AggregateException) && root.InnerException != null)
            {
                root = root.InnerException;
            }

            string typeName = root.GetType().FullName ?? root.GetType().Name;
            // Noise is stripped from the stack before hashing, so the same error reported from
            // different runs gives the same fingerprint and shares one budget entry.
            string stack = Regex.Replace(root.StackTrace ?? StringTable.StringAt2(), StringTable.StackNoisePattern(),
                StringTable.StringAt2());
            string hash = AutoReportBudget.Fingerprint(Installer.Current, typeName, stack);
            int? count;
            // The budget is loaded once, consumed and written back under one lock, so concurrent
            // error reports from several threads cannot both spend the same remaining slot.
            lock (StateLock)
            {
                autoState ??= AutoReportBudget.Parse(ReadQuietly(AutoState));
                count = autoState.TryConsume(hash, DateTime.Today);
                try
                {
                    // A failed write of the budget is ignored; the in-memory state still limits
                    // this session.
                    global::CamDiscovery.PayloadFiles.WritePayloadFile(AutoState, autoState.Serialize());
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            // A null count means the daily budget for this fingerprint is spent, and the report is
            // dropped without being sent or queued.
            if (!count.HasValue)
            {
                return;
            }

            Dictionary<string, string> fields = CreateFields(context, true);
            fields[StringTable.FieldMessage()] = typeName + StringTable.StringAt11() + summary;
            fields[StringTable.FieldDetail()] = ErrorFormatter.Format(root);
            // Keeps at most the first 20 non-empty, trimmed stack lines before clipping.
            fields[StringTable.FieldStack()] = SupportRequest.Clip(string.Join(StringTable.StringAt198(),
                stack.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Take(20)));
            SupportRequest request = new(SupportRequest.NewId(), StringTable.StringAt359(), StringTable.StringAt2(),
                fields, null, null, null, TryGetFingerprint(), LicenseGate.GetLicense().Lid, null, hash, count);
            if (defer)
            {
                // The deferred path only writes the queue file and never touches the network, so
                // it can run on the calling thread while the app is going down.
                Enqueue(request);
                return;
            }

            // Blocking on the send is acceptable here because the non-deferred path already runs
            // on a worker thread.
            SupportReply reply = SupportSender.SendAsync(Http, Endpoint, request, CancellationToken.None)
                .GetAwaiter().GetResult();
            CaltaRio.App.App.Audit.Write(StringTable.AuditAutoReport(), reply.Result.ToString().ToLowerInvariant(),
                default(Guid?), null, reply.Group ?? reply.Ticket ?? hash);
            // An unreached hook queues the report with one attempt already counted.
            if (!reply.Reached)
            {
                Enqueue(request, 1);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private static string? ReadQuietly(string path)
    {
        try
        {
            return global::CamDiscovery.PayloadFiles.ReadPayloadFile(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Retries the queue 20 seconds after start, then every 5 minutes for the app's lifetime.</summary>
    public static void StartPeriodicFlush()
    {
        Task.Run(async delegate
        {
            // The first retry waits 20 seconds so startup work is not competing with queued sends.
            await Task.Delay(TimeSpan.FromSeconds(20.0)).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                await FlushQueueAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                CaltaRio.App.App.Audit.Write(StringTable.ResourceText5952(), StringTable.StringAt299(), default(Guid?),
                    ErrorFormatter.Format(ex));
            }

            // Each round catches its own failure, so one failed flush never ends the loop.
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(5.0)).ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    await FlushQueueAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    CaltaRio.App.App.Audit.Write(StringTable.ResourceText5952(), StringTable.StringAt299(),
                        default(Guid?), ErrorFormatter.Format(ex));
                }
            }
        });
    }

    /// <summary>Sends the queued reports, oldest first. A report leaves the queue once the hook has
    /// answered it, or after <see cref="MaxAttempts"/> tries without an answer; a rate-limited answer
    /// ends the round and keeps the rest for the next one.</summary>
    private static async Task FlushQueueAsync()
    {
        if (!Directory.Exists(Queue))
        {
            return;
        }

        string[] files = (from file in Directory.EnumerateFiles(Queue, StringTable.QueueFilePattern())
            orderby File.GetLastWriteTimeUtc(file)
            select file).ToArray();
        foreach (string path in files)
        {
            SupportRequest request;
            int attempts;
            try
            {
                JsonObject entry = JsonNode.Parse(ReadQuietly(path) ?? "null")!.AsObject();
                request = SupportRequest.FromJson(entry[StringTable.QueueRequestKey()]!);
                attempts = entry[StringTable.QueueAttemptsKey()]!.GetValue<int>();
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or NullReferenceException)
            {
                // An unreadable entry can never be sent.
                DeleteQuietly(path);
                continue;
            }

            SupportReply reply;
            await SendGate.WaitAsync();
            try
            {
                reply = await SupportSender.SendAsync(Http, Endpoint, request, CancellationToken.None);
            }
            finally
            {
                SendGate.Release();
            }

            CaltaRio.App.App.Audit.Write(StringTable.AuditSupportSend(), reply.Result.ToString().ToLowerInvariant(),
                default(Guid?), null, reply.Ticket ?? request.Kind);
            if (reply.Result == CaltaRio.Core.SupportSendResult.RateLimited)
            {
                return;
            }

            if (reply.Reached || attempts + 1 >= MaxAttempts)
            {
                DeleteQuietly(path);
            }
            else
            {
                Enqueue(request, attempts + 1);
            }
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The page the report came from and the primary screen size.</summary>
    private static ReportContext CaptureContext(DependencyObject? anchor)
    {
        CaltaRio.App.MainWindow? window = Application.Current?.MainWindow as CaltaRio.App.MainWindow;
        string page = StringTable.StringAt2();
        try
        {
            page = window?.GetSourceTitle(anchor) ?? StringTable.StringAt2();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        return new ReportContext(page,
            $"{(int)SystemParameters.PrimaryScreenWidth}{StringTable.ScreenSizeSeparator()}{(int)SystemParameters.PrimaryScreenHeight}");
    }

    /// <summary>The context every report carries: the page, the screen and the build; with
    /// <paramref name="withSystem"/> also the operating system, runtime and processor count.</summary>
    private static Dictionary<string, string> CreateFields(ReportContext context, bool withSystem)
    {
        var fields = new Dictionary<string, string>
        {
            [StringTable.FieldPage()] = context.Page,
            [StringTable.FieldScreen()] = context.Screen,
            [StringTable.FieldVersion()] = Installer.Current.Version,
        };
        if (withSystem)
        {
            fields[StringTable.FieldOs()] = RuntimeInformation.OSDescription;
            fields[StringTable.FieldRuntime()] = RuntimeInformation.FrameworkDescription;
            fields[StringTable.FieldProcessors()] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture);
        }

        return fields;
    }

    private static string? TryGetFingerprint()
    {
        try
        {
            return LicenseGate.GetFingerprint();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Pull a ticket out of the report text, when it carries one; <see langword="null"/> otherwise.</summary>
    private static string? ExtractTicket(string text)
    {
        Match match = Regex.Match(text, StringTable.TicketPattern());
        if (match == null || !match.Success)
        {
            return null;
        }

        return match.Value;
    }

    /// <summary>The error code of the most recent audit entry of the last 30 seconds that has one.
    /// Best-effort, <see langword="null"/> when none has been recorded.</summary>
    private static string? RecentErrorCode()
    {
        try
        {
            DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddSeconds(-30.0);
            // Only the 60 most recent audit entries are searched, and of those only ones within
            // the last 30 seconds.
            return CaltaRio.App.App.Audit.Recent(60)
                .FirstOrDefault(entry => entry.Utc >= cutoff && !string.IsNullOrEmpty(entry.ErrorCode))?.ErrorCode;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Capture one already-live WPF window to an attachment from its rendered pixels. <c>null</c> when
    /// there is nothing to capture (no content, zero width) or when neither PNG nor JPEG fits in 3 MB.</summary>
    public static SupportFile? CaptureScreenshot(Window window)
    {
        FrameworkElement? content = ((ContentControl)window).Content as FrameworkElement;
        if (content == null || content.ActualWidth < 1.0)
        {
            return null;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(content);
        // Pixel size is the layout size times the DPI scale, so at 150% scaling an 800 by 600
        // window renders to 1200 by 900 pixels.
        RenderTargetBitmap bitmap = new((int)(content.ActualWidth * dpi.DpiScaleX),
            (int)(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(content);
        BitmapEncoder[] encoders =
        [
            new PngBitmapEncoder(),
            new JpegBitmapEncoder
            {
                QualityLevel = 80
            }
        ];
        for (int i = 0; i < encoders.Length; i++)
        {
            BitmapEncoder encoder = encoders[i];
            // Each encoder gets its own frame, since a frame added to one encoder is not shared
            // with the next.
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using MemoryStream memoryStream = new();
            encoder.Save(memoryStream);
            // PNG is tried first and JPEG at quality 80 only when PNG exceeds 3 MB (3,145,728
            // bytes).
            if (memoryStream.Length <= 3145728)
            {
                return new SupportFile(
                    encoder is PngBitmapEncoder ? StringTable.ScreenshotPngName() : StringTable.ScreenshotJpegName(),
                    encoder is PngBitmapEncoder ? StringTable.StringAt181() : StringTable.StringAt180(),
                    memoryStream.ToArray());
            }
        }

        return null;
    }

    public sealed record SupportResult(bool Sent, string? Ticket, string? Message, bool Queued = false)
    {
        public CaltaRio.App.StatusTone Tone
        {
            get
            {
                if (!Sent)
                {
                    // A queued report is not a failure from the user's view, so it is shown
                    // neutral rather than as an error.
                    return Queued ? CaltaRio.App.StatusTone.Neutral : CaltaRio.App.StatusTone.Failure;
                }

                return CaltaRio.App.StatusTone.Success;
            }
        }
    }

    private sealed record ReportContext(string Page, string Screen);
}
