/*
 * Deletes files and folders, retrying each delete up to five times with growing pauses. If every
 * attempt fails, it asks Windows to remove the item at the next restart. Callers get a boolean
 * result plus two out values: the last error message, and whether only a restart-time delete was
 * registered. A file matching the running executable can instead be handed to a short-lived
 * cmd.exe that deletes it after a delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PixyUninstaller;

internal static class FileDeletionHelper
{
    private const int MoveFileDelayUntilReboot = 0x4;

    /// <summary>
    /// Process names are matched case-insensitively, and processes whose name cannot be read are
    /// skipped. Every Process object is disposed in the finally block, including the one that ends
    /// the scan.
    /// </summary>
    public static bool IsRevitRunning()
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.ProcessName.Equals("Revit", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }

    public static bool TryDeleteFile(string path, bool deferSelfDelete, out string error, out bool scheduledForReboot)
    {
        error = null;
        scheduledForReboot = false;

        // A missing file counts as success, so callers can pass paths that may already be gone.
        if (!File.Exists(path))
            return true;

        if (deferSelfDelete && IsCurrentProcessFile(path))
        {
            ScheduleDeferredDelete(path);
            return true;
        }

        // Pauses grow by 200 ms per attempt (200, 400 … 1000 ms), so five failures wait about
        // three seconds before the fallback.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                ClearAttributes(path);
                File.Delete(path);
                if (!File.Exists(path))
                    return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Thread.Sleep(200 * (attempt + 1));
            }
        }

        // A restart-time delete counts as success: error is cleared, and scheduledForReboot tells
        // the caller a restart is still needed.
        if (ScheduleDeleteOnReboot(path))
        {
            scheduledForReboot = true;
            error = null;
            return true;
        }

        return false;
    }

    public static bool TryDeleteDirectory(string path, out string error, out bool scheduledForReboot)
    {
        error = null;
        scheduledForReboot = false;

        if (!Directory.Exists(path))
            return true;

        // Files go through TryDeleteFile one by one so each gets its attributes cleared. The first
        // failing file stops the whole folder, and its message is returned.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            if (!TryDeleteFile(file, false, out var fileError, out var pending))
            {
                error = fileError;
                return false;
            }

            if (pending)
                scheduledForReboot = true;
        }

        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                ClearAttributes(path);
                Directory.Delete(path, recursive: true);
                if (!Directory.Exists(path))
                    return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Thread.Sleep(200 * (attempt + 1));
            }
        }

        if (ScheduleDeleteOnReboot(path))
        {
            scheduledForReboot = true;
            error = null;
            return true;
        }

        return false;
    }

    private static void ClearAttributes(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return;

        // File.GetAttributes also works on directories, so the same clearing applies to a folder
        // path.
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0 ||
            (attrs & FileAttributes.Hidden) != 0 ||
            (attrs & FileAttributes.System) != 0)
        {
            File.SetAttributes(path, attrs & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
        }
    }

    private static bool IsCurrentProcessFile(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // When no main module file name is found, the empty path makes GetFullPath throw, and
            // the catch turns that into false.
            var current = Path.GetFullPath(Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty);
            return string.Equals(full, current, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void ScheduleDeferredDelete(string path)
    {
        var quoted = "\"" + path + "\"";
        // ping sends three echo requests about a second apart, giving this process time to exit
        // before del runs. The method returns without waiting for the result.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments =
                "/c ping 127.0.0.1 -n 3 > nul & del /f /q " + quoted,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    private static bool ScheduleDeleteOnReboot(string path)
    {
        try
        {
            // A null new name with the delay-until-reboot flag registers the path for deletion at
            // the next Windows restart; false means the registration was refused.
            return MoveFileEx(path, null, MoveFileDelayUntilReboot);
        }
        catch
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
}
