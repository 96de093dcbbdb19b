/*
 * xUnit tests that run FileDeletionHelper against the real file system and process list. They
 * delete read-only, missing and nested entries, detect a process named Revit, and check that an
 * undeletable file fails. The use of /bin/sleep and /proc means these tests need a Linux host.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PixyUninstaller;

public class FileDeletionHelperTests
{
    [Fact]
    public void UninstallDeletesFilesAndFoldersOfAnAddinFolder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "Pixy.dll"), "dll");
            var addin = Path.Combine(dir, "Pixy.addin");
            File.WriteAllText(addin, "<RevitAddIns />");
            // The read-only flag checks that deletion still succeeds on such a file.
            File.SetAttributes(addin, FileAttributes.ReadOnly);
            var icons = Directory.CreateDirectory(Path.Combine(dir, "icons", "large")).Parent!.FullName;
            File.WriteAllText(Path.Combine(icons, "pixy.png"), "png");
            File.WriteAllText(Path.Combine(icons, "large", "pixy.png"), "png");

            // missing.dll is never created, so a missing file must count as success, with no error
            // and nothing pending.
            foreach (var name in new[] { "Pixy.dll", "Pixy.addin", "missing.dll" })
            {
                Assert.True(FileDeletionHelper.TryDeleteFile(Path.Combine(dir, name), false, out var error, out var pending));
                Assert.Null(error);
                Assert.False(pending);
            }

            Assert.True(FileDeletionHelper.TryDeleteDirectory(icons, out var dirError, out var dirPending));
            Assert.Null(dirError);
            Assert.False(dirPending);
            // Only the icons tree was left, so an empty folder shows it was removed recursively.
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void IsRevitRunningSeesAProcessNamedRevit()
    {
        // This needs no Revit process to be running beforehand.
        Assert.False(FileDeletionHelper.IsRevitRunning());

        var dir = Directory.CreateTempSubdirectory().FullName;
        var revit = Path.Combine(dir, "Revit");
        // A copy of sleep named Revit gives a process of that name that lives for 30 seconds.
        File.Copy("/bin/sleep", revit);
        var process = Process.Start(revit, "30");
        try
        {
            Assert.True(FileDeletionHelper.IsRevitRunning());
        }
        finally
        {
            // Waiting for the exit lets the copied binary be deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void UndeletableFileFailsWithAnErrorAndIsNotScheduled()
    {
        // /proc/version cannot be deleted, so this must fail with a message and not be scheduled.
        Assert.False(FileDeletionHelper.TryDeleteFile("/proc/version", false, out var error, out var pending));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.False(pending);
    }
}
