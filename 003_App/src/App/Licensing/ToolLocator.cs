using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace App.Licensing;

/// <summary>
/// Locates, checks and launches the external listing tool.
/// </summary>
internal static class ToolLocator
{
    /// <summary>
    /// Kills runs of the tool that have been alive for at least <paramref name="staleAfter"/>.
    /// </summary>
    public static void KillStaleProcesses(TimeSpan staleAfter)
    {
        foreach (Process process in Process.GetProcessesByName(Localization.StringTable.aCc()))
        {
            try
            {
                // Younger runs are left alone and may still be in progress.
                if (DateTime.Now - process.StartTime < staleAfter) { continue; }
                process.Kill(entireProcessTree: true);
                CaltaRio.App.App.Audit?.Record(Localization.StringTable.aCD(), Localization.StringTable.aCd(),
                    cameraId: null, errorCode: null, correlationId: process.Id.ToString());
            }
            // Access denied, no exit event, or already gone.
            catch (Exception exception) when (exception is InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException)
            {
            }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Builds the start info for the tool after clearing stale runs. The directory resolved from
    /// <paramref name="outputPath"/> is passed through an ASCII-only alias.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(string command, string outputPath, string option)
    {
        // Runs started at least 40 seconds ago are ended before a new run is prepared.
        KillStaleProcesses(TimeSpan.FromSeconds(40));
        string directory = ResolveOutputDirectory(outputPath);
        return new ProcessStartInfo(FindExecutable())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            ArgumentList = { command, ToAsciiPath(directory), option },
        };
    }

    /// <summary>
    /// True when one of the tool's registered services points at an image file that exists on disk.
    /// </summary>
    internal static bool IsInstalled()
    {
        try
        {
            foreach (string serviceName in new[] { Localization.StringTable.aCE(), Localization.StringTable.aCe() })
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(Localization.StringTable.aCF() + serviceName);
                string? imagePath = key?.GetValue(Localization.StringTable.aCf()) as string;
                // A service key that is missing or has no image value is skipped, and the next
                // name is checked.
                if (string.IsNullOrWhiteSpace(imagePath)) { continue; }

                string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string path = Environment.ExpandEnvironmentVariables(imagePath.Trim().Trim('"'));
                if (path.StartsWith(Localization.StringTable.aCG(), StringComparison.OrdinalIgnoreCase))
                {
                    // This removes the 12-character prefix matched above and roots the rest under
                    // the Windows directory.
                    path = Path.Combine(windowsDirectory, path.Substring(12));
                }
                else if (path.StartsWith(Localization.StringTable.aCg(), StringComparison.Ordinal))
                {
                    // This removes the 4-character prefix matched above.
                    path = path.Substring(4);
                }
                else if (!Path.IsPathRooted(path))
                {
                    // A relative image path is taken as relative to the Windows directory.
                    path = Path.Combine(windowsDirectory, path);
                }

                if (File.Exists(path)) { return true; }
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }

        return false;
    }

    private static string ResolveOutputDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        string? parent = Directory.GetParent(fullPath)?.FullName;
        // The tool is given a fixed sibling folder of the output path's parent, not the folder
        // named by the path. A root path has no parent and is used as is.
        string directory = parent is null ? fullPath : Path.Combine(parent, Localization.StringTable.aCH());
        if (!Directory.Exists(directory)) { throw new InvalidOperationException(Localization.StringTable.aCh()); }
        return directory;
    }

    private static string FindExecutable()
    {
        string bundled = Path.Combine(AppContext.BaseDirectory, Localization.StringTable.aCI(),
            Localization.StringTable.aCH(), Localization.StringTable.aCi());
        if (File.Exists(bundled)) { return bundled; }

        // This walks up from the application folder to the first ancestor holding the marker file.
        // Only that ancestor is searched before giving up.
        for (DirectoryInfo? folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            if (!File.Exists(Path.Combine(folder.FullName, Localization.StringTable.aCJ()))) { continue; }

            // The build configuration inferred from the base directory is tried first, then the
            // other one.
            string preferred = AppContext.BaseDirectory.Contains(Localization.StringTable.aCj(), StringComparison.OrdinalIgnoreCase)
                ? Localization.StringTable.aCk() : Localization.StringTable.aCK();
            string frameworkFolder = new DirectoryInfo(AppContext.BaseDirectory).Name;
            string other = preferred == Localization.StringTable.aCk() ? Localization.StringTable.aCK() : Localization.StringTable.aCk();
            foreach (string configuration in new[] { preferred, other })
            {
                string candidate = Path.Combine(folder.FullName, Localization.StringTable.aCL(), Localization.StringTable.aCl(),
                    Localization.StringTable.aCM(), configuration, frameworkFolder, Localization.StringTable.aCH(),
                    Localization.StringTable.aCi());
                if (File.Exists(candidate)) { return candidate; }
            }
            break;
        }

        throw new InvalidOperationException(Localization.StringTable.aCm());
    }

    private static string ToAsciiPath(string path)
    {
        // Paths made only of 7-bit characters are passed to the tool unchanged.
        if (path.All(ch => ch <= 127)) { return path; }

        string aliasRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Localization.StringTable.StringAt72(), Localization.StringTable.aCN());
        Directory.CreateDirectory(aliasRoot);
        // The alias name comes from the first 16 hex characters of a SHA-256 of the upper-cased
        // path, so paths differing only in case share one alias.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Substring(0, 16);
        string alias = Path.Combine(aliasRoot, Localization.StringTable.aCn() + hash);
        // The check and the creation run under one lock so that two callers in this process cannot
        // both create the same alias.
        lock (typeof(ToolLocator))
        {
            // An existing alias is reused only when it already resolves to this path. Any other
            // target makes the call throw rather than redirect a link another path may use.
            if (Directory.Exists(alias))
            {
                string? target = new DirectoryInfo(alias).ResolveLinkTarget(false)?.FullName;
                if (target is not null && Path.GetFullPath(target).Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    return alias;
                }
                throw new InvalidOperationException(Localization.StringTable.aCO());
            }
            JunctionCreator.CreateJunction(alias, path);
        }
        return alias;
    }

    private static class JunctionCreator
    {
        private const uint ReparseTagMountPoint = 2684354563; // IO_REPARSE_TAG_MOUNT_POINT
        private const uint FsctlSetReparsePoint = 589988; // FSCTL_SET_REPARSE_POINT
        private const uint GenericWrite = 1_073_741_824; private const uint OpenExisting = 3; private const uint FileFlagOpenReparsePoint = 2_097_152; private const uint FileFlagBackupSemantics = 33_554_432; [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer,
            int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
        /// <summary>
        /// Creates <paramref name="junctionPath"/> as a directory junction to <paramref name="targetPath"/>;
        /// the new directory is removed again if that fails.
        /// </summary>
        public static void CreateJunction(string junctionPath, string targetPath)
        {
            Directory.CreateDirectory(junctionPath);
            try
            {
                using SafeFileHandle handle = CreateFile(junctionPath, GenericWrite, 0, IntPtr.Zero,
                    OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                    IntPtr.Zero);
                if (handle.IsInvalid) { throw new InvalidOperationException(Localization.StringTable.aWa()); }
                // Trailing separators are trimmed so that the stored target names the directory
                // itself.
                byte[] substituteName = Encoding.Unicode.GetBytes(Localization.StringTable.aCg() + targetPath.TrimEnd(Path.DirectorySeparatorChar));
                byte[] printName = Encoding.Unicode.GetBytes(targetPath.TrimEnd(Path.DirectorySeparatorChar));
                // Each UTF-16 name is followed by a 2-byte null terminator. For example, a 20-byte
                // substitute name and a 12-byte print name give 20 + 2 + 12 + 2 = 36 bytes, in a
                // 52-byte buffer.
                int pathBufferLength = substituteName.Length + 2 + printName.Length + 2;
                byte[] buffer = new byte[16 + pathBufferLength];
                BitConverter.GetBytes(ReparseTagMountPoint).CopyTo(buffer, 0);
                // The length field counts the bytes after the 8-byte header: four 2-byte offset
                // and length fields plus the path buffer, so 8 + pathBufferLength. The checked
                // casts throw OverflowException rather than write a wrapped length when a name
                // passes 65535 bytes.
                BitConverter.GetBytes(checked((ushort)(8 + pathBufferLength))).CopyTo(buffer, 4);
                BitConverter.GetBytes((ushort)0).CopyTo(buffer, 8); // substitute name offset
                BitConverter.GetBytes(checked((ushort)substituteName.Length)).CopyTo(buffer, 10);
                BitConverter.GetBytes(checked((ushort)(substituteName.Length + 2))).CopyTo(buffer, 12);
                BitConverter.GetBytes(checked((ushort)printName.Length)).CopyTo(buffer, 14);
                substituteName.CopyTo(buffer, 16);
                // The print name starts after the substitute name and its 2-byte terminator; this
                // matches the offset written at byte 12.
                printName.CopyTo(buffer, 18 + substituteName.Length);
                if (!DeviceIoControl(handle, FsctlSetReparsePoint, buffer, buffer.Length, IntPtr.Zero, 0, out _, IntPtr.Zero))
                {
                    throw new InvalidOperationException(Localization.StringTable.aWB());
                }
            }
            catch
            {
                // The directory created above is removed so that a failed attempt leaves no plain
                // folder at the alias path. Removal errors are swallowed so that the original
                // exception is the one rethrown.
                try { Directory.Delete(junctionPath); } catch (IOException) { }
                throw;
            }
        }
    }
}
