using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Display;
using Playback;
using Support;

namespace CaltaRio.App;

/// <summary>
/// Where a newer program version, once found, is announced (the version text), and where it is
/// installed: the release manifest is read from the release address and verified by 001's
/// ReleaseCatalog; the installer is downloaded with the updater's window (SplashWindow) showing.
/// </summary>
internal static class UpdatePanel
{
    private static readonly HttpClient Http = new();

    public static event Action<string>? Found;

    /// <summary>The newer release the last check found; null while none is known.</summary>
    public static UpdateInfo? Available { get; private set; }

    /// <summary>
    /// Reads the release manifest and announces its version when it verifies and is newer than the
    /// installed build. An unreachable address or a manifest that does not verify announces nothing.
    /// </summary>
    public static async Task CheckAsync()
    {
        try
        {
            string json = await Http.GetStringAsync(ReleaseCatalog.ReleaseBaseUrls[0] + "/" + ReleaseCatalog.ManifestFileName);
            (UpdateInfo? info, _) = ReleaseCatalog.ParseManifest(json);
            if (info == null || !ReleaseCatalog.IsNewerThan(info, Installer.Current.Version))
            {
                return;
            }
            Available = info;
            Found?.Invoke(info.Version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Downloads the release found into the temporary folder while the updater's window shows the
    /// progress, checks its size and SHA-256 against the manifest, asks before installing, then starts
    /// the installer and ends the program. Closing the window cancels the download.
    /// </summary>
    public static async Task InstallAsync(Window owner)
    {
        if (Available is not { } info)
        {
            return;
        }
        var splash = new SplashWindow(info.Version) { Owner = owner };
        splash.Show();
        string file = Path.Combine(Path.GetTempPath(), info.File);
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(ReleaseCatalog.BuildDownloadUrl(info), HttpCompletionOption.ResponseHeadersRead, splash.Cancelled))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(splash.Cancelled);
                await using FileStream target = File.Create(file);
                byte[] buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, splash.Cancelled)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), splash.Cancelled);
                    written += read;
                    splash.SetProgress((double)written / info.Size);
                }
            }
            if (!await Task.Run(() => MatchesManifest(file, info)))
            {
                throw new InvalidDataException(info.File);
            }
            if (!await splash.AskConfirmation())
            {
                splash.Close();
                return;
            }
            splash.ShowWorking();
            using Process installer = await ProcessRunner.StartProcessAsync(new ProcessStartInfo(file) { UseShellExecute = true }, file);
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // The window was closed: the partial download is not kept.
            File.Delete(file);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            splash.ShowError(MainWindow.DescribeException(ex));
        }
    }

    /// <summary>The downloaded file has the size and the SHA-256 the verified manifest names.</summary>
    private static bool MatchesManifest(string file, UpdateInfo info)
    {
        using FileStream stream = File.OpenRead(file);
        return stream.Length == info.Size
            && Convert.ToHexString(SHA256.HashData(stream)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
