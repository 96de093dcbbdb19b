/*
 * Builds the uninstaller window in code and removes Pixy files from Revit add-in folders. The
 * constructor lays out a header, body and footer, and keeps the log's ScrollViewer in the progress
 * bar's Tag so the handlers can reach it. Clicking Uninstall first refuses while Revit is running,
 * then runs RunUninstall on a thread-pool thread. That method finds installed folders, deletes the
 * listed files and folders through FileDeletionHelper, and pushes log and progress updates back
 * through the dispatcher. Afterwards the click handler shows the result and turns the Uninstall
 * button into a Close button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PixyUninstaller;

public class UninstallerWindow : Window
{
    private readonly TextBlock _statusText;
    private readonly TextBlock _logText;
    private readonly Button _uninstallBtn;
    private readonly Button _cancelBtn;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Set on the background thread when any delete was only scheduled for restart. The click
    /// handler reads it after the await to pick the success message.
    /// </summary>
    private bool _needsReboot;

    // Colours
    private static readonly Color NavyColor = Color.FromRgb(19,  38, 75);
    private static readonly Color RedColor  = Color.FromRgb(235, 30, 40);
    private static readonly Color BgColor   = Color.FromRgb(248, 249, 251);
    private static readonly Color BorderCol = Color.FromRgb(230, 234, 242);
    private static readonly Color TextSec   = Color.FromRgb(122, 133, 153);

    private static readonly SolidColorBrush NavyBrush     = new SolidColorBrush(NavyColor);
    private static readonly SolidColorBrush RedBrush      = new SolidColorBrush(RedColor);
    private static readonly SolidColorBrush BgBrush       = new SolidColorBrush(BgColor);
    private static readonly SolidColorBrush BorderColorBrush = new SolidColorBrush(BorderCol);
    private static readonly SolidColorBrush TextSecBrush  = new SolidColorBrush(TextSec);
    private static readonly SolidColorBrush GreenBrush    = new SolidColorBrush(Color.FromRgb(46, 125, 50));

    // Files the uninstaller removes from Revit Addins folders
    private static readonly string[] FilesToRemove = new[]
    {
        "Pixy.dll",
        "Pixy.dll.config",
        "Pixy.addin",
        "README.txt",
        "PixyUninstaller.exe",
        "System.Management.dll",
        "System.ServiceModel.dll",
        "VoronoiLib.dll",
        "System.Text.Json.dll",
        "System.Drawing.Common.dll",
        "SharpVectors.Converters.Wpf.dll",
        "SharpVectors.Core.dll",
        "SharpVectors.Css.dll",
        "SharpVectors.Dom.dll",
        "SharpVectors.Model.dll",
        "SharpVectors.Rendering.Gdi.dll",
        "SharpVectors.Rendering.Wpf.dll",
        "SharpVectors.Runtime.Wpf.dll",
    };

    // Directories the uninstaller removes (entire folder)
    private static readonly string[] DirsToRemove = new[] { "icons", "Tools" };

    /// <summary>
    /// Both the all-users and the per-user add-ins folder are checked for each year. The body text
    /// in the constructor names the same years, so the two must change together.
    /// </summary>
    private static readonly int[] RevitYears = { 2025, 2026, 2027 };

    public UninstallerWindow()
    {
        Title  = "Pixy Uninstaller";
        Icon   = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Pixy.ico"));
        Width  = 480;
        // The width is fixed and the height follows the content, so revealing the collapsed
        // progress, status and log rows makes the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = BgBrush;
        FontFamily = new FontFamily("Segoe UI");

        var root = new StackPanel { Margin = new Thickness(0) };

        // ── Navy header ─────────────────────────────────────────────────────────
        var header = new Border
        {
            Background = NavyBrush,
            Padding = new Thickness(28, 20, 28, 20)
        };

        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text       = "PIXY",
            FontSize   = 22,
            FontWeight = FontWeights.Black,
            Foreground = Brushes.White
        });
        headerStack.Children.Add(new TextBlock
        {
            Text       = "Uninstaller v2.0.7",
            FontSize   = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(122, 160, 200)),
            Margin     = new Thickness(0, 4, 0, 0)
        });
        header.Child = headerStack;
        root.Children.Add(header);

        // ── Body ────────────────────────────────────────────────────────────────
        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 0) };

        body.Children.Add(new TextBlock
        {
            Text       = "Remove Pixy from Autodesk Revit",
            FontSize   = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = NavyBrush,
            Margin     = new Thickness(0, 0, 0, 8)
        });

        body.Children.Add(new TextBlock
        {
            Text       = "This will remove all Pixy files from Revit 2025, 2026, and 2027 add-ins folders on this machine.",
            FontSize   = 12,
            Foreground = TextSecBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 0, 0, 20)
        });

        // Warning box
        var warnBox = new Border
        {
            BorderBrush = RedBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 20),
            Background = new SolidColorBrush(Color.FromArgb(15, 235, 30, 40))
        };
        warnBox.Child = new TextBlock
        {
            Text       = "⚠  Your license and settings are not affected. You can reinstall Pixy at any time.",
            FontSize   = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = RedBrush
        };
        body.Children.Add(warnBox);

        // Progress
        _progress = new ProgressBar
        {
            Height     = 5,
            Minimum    = 0,
            Maximum    = 100,
            Value      = 0,
            Foreground = NavyBrush,
            Background = BorderColorBrush,
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(0, 0, 0, 8)
        };
        body.Children.Add(_progress);

        _statusText = new TextBlock
        {
            FontSize   = 12,
            Foreground = TextSecBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(0, 0, 0, 8)
        };
        body.Children.Add(_statusText);

        // MaxHeight keeps a long log from stretching the window; past 120 pixels the log scrolls
        // instead.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight  = 120,
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(0, 0, 0, 16)
        };
        _logText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize   = 10,
            Foreground = TextSecBrush,
            TextWrapping = TextWrapping.Wrap
        };
        scroll.Content = _logText;
        body.Children.Add(scroll);

        root.Children.Add(body);

        // ── Footer ──────────────────────────────────────────────────────────────
        var footer = new Border
        {
            BorderBrush     = BorderColorBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin          = new Thickness(0, 16, 0, 0),
            Padding         = new Thickness(28, 16, 28, 20),
            Background      = Brushes.White
        };

        var btnStack = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        _cancelBtn = CreateButton("Cancel", false);
        _cancelBtn.Margin = new Thickness(0, 0, 10, 0);
        _cancelBtn.Click += (_, _) => Close();  // routed event — sender/e irrelevant here
        btnStack.Children.Add(_cancelBtn);

        _uninstallBtn = CreateButton("Uninstall", isPrimary: true);
        _uninstallBtn.Click += UninstallBtn_Click;
        btnStack.Children.Add(_uninstallBtn);

        footer.Child = btnStack;
        root.Children.Add(footer);

        Content = root;
        // The log ScrollViewer is not stored in a field, so it is kept here and the handlers read
        // it back with a type pattern.
        _progress.Tag = scroll;  // reference to scroll for updates
    }

    // ── Uninstall ──────────────────────────────────────────────────────────────

    private async void UninstallBtn_Click(object sender, RoutedEventArgs e)
    {
        // While Revit runs its Pixy DLLs stay locked. The handler only shows the reason and
        // returns, leaving both buttons enabled so the user can retry.
        if (FileDeletionHelper.IsRevitRunning())
        {
            _statusText.Visibility = Visibility.Visible;
            _statusText.Foreground = RedBrush;
            _statusText.Text       = "Close all Revit windows, then click Uninstall again.";
            if (_progress.Tag is ScrollViewer sv)
                sv.Visibility = Visibility.Visible;
            _logText.Text = "Revit is still running. Pixy DLL files stay locked until Revit is closed.";
            return;
        }

        // Both buttons stay disabled for the whole run, so neither can close the window or start a
        // second run while deletion is in progress.
        _uninstallBtn.IsEnabled = false;
        _cancelBtn.IsEnabled    = false;
        _progress.Visibility    = Visibility.Visible;
        _statusText.Visibility  = Visibility.Visible;
        if (_progress.Tag is ScrollViewer sv0)
            sv0.Visibility = Visibility.Visible;

        // RunUninstall blocks on file I/O and retry sleeps, so it runs on the thread pool.
        // Execution resumes here on the UI thread, which is why the control updates below can
        // touch the controls directly.
        bool success = await System.Threading.Tasks.Task.Run(RunUninstall);

        // The bar is forced to 100 whatever the outcome, overriding the 95 or 0 that RunUninstall
        // last set.
        _progress.Value = 100;
        if (success)
        {
            _statusText.Foreground = GreenBrush;
            _statusText.Text       = _needsReboot
                ? "✓ Pixy removed. Restart Windows to finish deleting locked files."
                : "✓ Pixy has been successfully removed.";
            _uninstallBtn.Content  = "Close";
            _uninstallBtn.IsEnabled = true;
            // Removing the handler before adding Close keeps a later click from starting another
            // uninstall run.
            _uninstallBtn.Click -= UninstallBtn_Click;
            _uninstallBtn.Click += (_, _) => Close();  // routed event — sender/e irrelevant here
        }
        else
        {
            _statusText.Foreground = RedBrush;
            _statusText.Text       = "Some files could not be removed. Close Revit and try again.";
            _uninstallBtn.Content  = "Close";
            _uninstallBtn.IsEnabled = true;
            _uninstallBtn.Click -= UninstallBtn_Click;
            _uninstallBtn.Click += (_, _) => Close();  // routed event — sender/e irrelevant here
        }
    }

    /// <summary>Runs on a background thread; UI updates go through the dispatcher.</summary>
    private bool RunUninstall()
    {
        // The list is used only on this thread and inside the Dispatcher.Invoke callback, which
        // runs while this thread waits. The two never touch it at the same time.
        var log = new List<string>();
        bool success = true;
        _needsReboot = false;

        void Log(string msg, int pct)
        {
            log.Add(msg);
            // Invoke is synchronous, so each call waits for the UI thread to apply the update
            // before deletion continues.
            Dispatcher.Invoke(() =>
            {
                _progress.Value     = pct;
                _statusText.Text    = msg;
                _logText.Text       = string.Join(Environment.NewLine, log);
                if (_progress.Tag is ScrollViewer sv) sv.ScrollToEnd();
            });
        }

        try
        {
            var targets = BuildTargetPaths();
            // When nothing is found the run ends as a success, so the window shows the normal
            // success message.
            if (targets.Count == 0)
            {
                Log("No Pixy installations found.", 100);
                return true;
            }

            int step = 0;
            foreach (var dir in targets)
            {
                step++;
                // Progress moves from 10 toward 90 across the folders. With three targets, integer
                // math gives 10 + 80/3 = 36, then 10 + 160/3 = 63, then 10 + 240/3 = 90.
                int pct = 10 + step * 80 / targets.Count;
                Log($"Removing from: {dir}", pct);

                foreach (var fileName in FilesToRemove)
                {
                    var path = Path.Combine(dir, fileName);
                    if (!File.Exists(path))
                        continue;

                    // Only the uninstaller's own name asks for deferred deletion. The helper
                    // defers it only when the path is the running executable; a copy anywhere else
                    // is deleted normally.
                    bool isSelf = fileName.Equals("PixyUninstaller.exe", StringComparison.OrdinalIgnoreCase);
                    if (FileDeletionHelper.TryDeleteFile(path, isSelf, out var err, out var pending))
                    {
                        // Per-file lines go straight into log without a UI update; they appear on
                        // screen with the next Log call.
                        log.Add(pending ? $"  Scheduled {fileName} for removal on restart" : $"  Deleted {fileName}");
                        if (pending)
                            _needsReboot = true;
                    }
                    else
                    {
                        log.Add($"  ✗ {fileName}: {err}");
                        // A failure is recorded but the loop continues, so every remaining file
                        // and folder is still attempted.
                        success = false;
                    }
                }

                foreach (var d in DirsToRemove)
                {
                    var path = Path.Combine(dir, d);
                    if (!Directory.Exists(path))
                        continue;
                    // Whole folders are removed with their contents, and a failure on any file
                    // inside marks the run as failed.
                    if (FileDeletionHelper.TryDeleteDirectory(path, out var err, out var pending))
                    {
                        log.Add(pending ? $"  Scheduled {d}\\ for removal on restart" : $"  Deleted {d}\\");
                        if (pending)
                            _needsReboot = true;
                    }
                    else
                    {
                        log.Add($"  ✗ {d}\\: {err}");
                        success = false;
                    }
                }
            }

            // 95 leaves room for the click handler, which sets the bar to 100 after the task
            // returns.
            Log(success ? "Done." : "Finished with some errors.", 95);
            return success;
        }
        catch (Exception ex)
        {
            // Any exception from path lookup or logging ends the run with failure, and files
            // already deleted stay deleted.
            Log($"Fatal error: {ex.Message}", 0);
            return false;
        }
    }

    private static List<string> BuildTargetPaths()
    {
        var dirs = new List<string>();

        foreach (var year in RevitYears)
        {
            // CommonApplicationData is the all-users folder and ApplicationData the roaming
            // per-user one, giving up to six candidate folders across the three years.
            var allUsers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", year.ToString());
            if (HasPixyInstallation(allUsers))
                dirs.Add(allUsers);

            var userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", year.ToString());
            if (HasPixyInstallation(userFolder))
                dirs.Add(userFolder);
        }

        // Distinct compares paths case-insensitively, as Windows does, and keeps the first of any
        // duplicates in the year order built above.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool HasPixyInstallation(string dir)
    {
        if (!Directory.Exists(dir))
            return false;

        // A folder counts as an installation only if Pixy.addin or Pixy.dll is present; leftover
        // icons or Tools folders alone are ignored.
        return File.Exists(Path.Combine(dir, "Pixy.addin")) ||
               File.Exists(Path.Combine(dir, "Pixy.dll"));
    }

    // ── Button builder ─────────────────────────────────────────────────────────

    private static Button CreateButton(string text, bool isPrimary)
    {
        var btn = new Button
        {
            Content    = text,
            Width      = 110,
            Height     = 38,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor     = Cursors.Hand,
            BorderThickness = new Thickness(0)
        };

        // Primary buttons get a navy fill with white text. The other style gets a light fill with
        // a one-pixel navy-toned outline.
        if (isPrimary)
        {
            btn.Foreground = Brushes.White;
            btn.Background = NavyBrush;
        }
        else
        {
            btn.Foreground  = NavyBrush;
            btn.Background  = BgBrush;
            btn.BorderBrush = BorderColorBrush;
            btn.BorderThickness = new Thickness(1);
        }

        // Rounded corners via template
        var template = new ControlTemplate(typeof(Button));
        // The replacement template draws a rounded Border bound to the button's own Background,
        // BorderBrush and BorderThickness, so the colours set above still show. It defines no
        // triggers, so hovering or pressing does not change the look.
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        borderFactory.SetBinding(Border.BorderBrushProperty,
            new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        borderFactory.SetBinding(Border.BorderThicknessProperty,
            new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The ContentPresenter centres the button text inside the rounded border.
        borderFactory.AppendChild(presenterFactory);
        template.VisualTree = borderFactory;
        btn.Template = template;

        return btn;
    }
}
