/*
 * Runs ReportBuilder.Export on the thread pool through an ExportJob, with the export button acting
 * as the cancel control. It reports the outcome in a status text and can open the written file. A
 * cancelled run deletes only a file written since the export started. I/O and access errors are
 * audited by exception type, and other errors except out-of-memory are shown to the user.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using App.Cameras;
using CaltaRio.App;
using Localization;
using Support;

namespace App.Charting;

internal static class ReportExporter
{
    /// <summary>
    /// The file is deleted only if it was written at or after the start time, so an older file that
    /// the export never touched is kept. I/O and access errors are ignored.
    /// </summary>
    private static void DeletePartialFile(string path, System.DateTime startedUtc)
    {
        try
        {
            if (File.Exists(path)
                && File.GetLastWriteTimeUtc(path) >= startedUtc)
            {
                File.Delete(path);
            }
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
        }
    }

    internal static async Task ExportAsync(object source, string filePath, bool openAfterExport, Button exportButton, TextBlock statusText, System.Func<object, string> describeResult)
    {
        // Result starts as the source. It is passed to ReportBuilder.Export and later to
        // describeResult.
        ExportJob job = new ExportJob
        {
            Source          = source,
            OutputPath      = filePath,
            OpenAfterExport = openAfterExport,
            Result          = source
        };
        // Taken before the job starts so DeletePartialFile can tell a newly written file from an
        // old one.
        System.DateTime startedUtc = System.DateTime.UtcNow;

        try
        {
            bool completed = await ButtonCancel.RunAsync(exportButton, StringTable.aPs(), job.ExportAsync);
            // When RunAsync reports that the job did not complete, any partial output is removed
            // and a neutral status is shown.
            if (!completed)
            {
                DeletePartialFile(job.OutputPath, startedUtc);
                StatusText.SetStatus(statusText, StringTable.aPT(), StatusTone.Neutral, true);
                return;
            }

            StatusText.SetStatus(statusText, describeResult(job.Result), StatusTone.Success, true);

            // Excel / PDF / Web đều có trình đọc mặc định.
            if (job.OpenAfterExport)
            try
            {
                // UseShellExecute lets the operating system open the file with the application
                // associated with its extension. A missing association is ignored.
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = job.OutputPath,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException)
            {
            }
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            // Only the exception type name goes to the audit, not the message or the path.
            global::CaltaRio.App.App.Audit.Record(StringTable.aQp(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
            StatusText.SetStatus(statusText, StringTable.StringAt42(), StatusTone.Failure, true);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            StatusText.SetStatus(statusText, StringTable.aQQ() + MainWindow.DescribeException(ex), StatusTone.Failure, true);
        }
    }

    private sealed class ExportJob
    {
        public object Source;

        public object Result;

        public string OutputPath;

        public bool OpenAfterExport;

        internal async Task ExportAsync(CancellationToken token)
        {
            // The token goes to both Task.Run and Export. A token that is already cancelled means
            // the work never starts, and Export checks the token between tables.
            await Task.Run(() => ReportBuilder.Export(OutputPath, Result, OpenAfterExport, token), token);
        }
    }
}
