/*
 * Installs or uninstalls the app for the current user while a small window shows progress. To
 * install, it fetches the Windows entry from the release catalog and downloads its archive to a
 * temp file. It extracts the archive with tar into a per-user local app data folder and copies the
 * running setup executable there. It then adds a Start menu shortcut and a per-user uninstall
 * registry entry, launches the installed app and exits. With `--uninstall`, it removes the
 * shortcut and registry entry and leaves deleting the folder to a temporary batch script. Any
 * exception shows its message in the window, which stays open.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using ScreenTimeGuardian.Updates;

namespace PingweiSetup;

public partial class App : Application
{
    private const string InstallDirName = "ScreenTimeGuardian";

    /// <summary>
    /// The window is shown before any work so the label can report each stage, and the awaits
    /// resume on the UI thread, so the label updates between steps are allowed.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var win = new Window
        {
            Title = "安装屏卫",
            Width = 440,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Content = new System.Windows.Controls.TextBlock { Text = "正在准备屏卫…", Margin = new Thickness(24), FontSize = 16, TextWrapping = TextWrapping.Wrap }
        };
        win.Show();

        var label = (System.Windows.Controls.TextBlock)win.Content;

        try
        {
            // The uninstall branch comes first, so running the saved copy from the uninstall entry
            // never downloads anything; the short delay lets the final message be read before
            // exit.
            if (e.Args.Contains("--uninstall"))
            {
                label.Text = "正在卸载屏卫…";
                Uninstall();
                label.Text = "已卸载。";
                await Task.Delay(800);
                Shutdown();
                return;
            }

            label.Text = "正在下载最新版…";
            var installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pingwei",
                InstallDirName);

            Directory.CreateDirectory(installDir);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // A null result means the catalog has no usable Windows entry; the throw turns that
            // into a message shown by the catch block.
            var item = await ReleaseCatalog.FetchWindowsAsync(http)
                ?? throw new InvalidOperationException("还没有可安装的 Windows 版本。");

            var zip = Path.Combine(Path.GetTempPath(), "pingwei-setup.zip");
            // The using block disposes both streams at its closing brace, so the file is flushed
            // and closed before tar opens it; the fixed temp name means each run overwrites the
            // last download.
            await using (var input = await http.GetStreamAsync(item.Url))
            {
                await using var output = File.Create(zip);
                await input.CopyToAsync(output);
            }

            label.Text = "正在安装…";
            var tar = Process.Start(new ProcessStartInfo
            {
                FileName = "tar",
                Arguments = $"-xf \"{zip}\" -C \"{installDir}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            tar?.WaitForExit();
            // A process that failed to start (null) and a nonzero tar exit code are both treated
            // as an extraction failure.
            if (tar is null || tar.ExitCode != 0) throw new InvalidOperationException("解压失败。");

            var setupCopy = Path.Combine(installDir, "PingweiSetup.exe");
            // The copy keeps a setup executable in the install folder for the uninstall entry to
            // call; it is skipped when already running from that copy (Windows paths compare
            // case-insensitively) or when the process path is unknown.
            if (!string.Equals(Environment.ProcessPath, setupCopy, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(Environment.ProcessPath))
            {
                File.Copy(Environment.ProcessPath!, setupCopy, overwrite: true);
            }

            CreateShortcut(Path.Combine(installDir, "ScreenTimeGuardian.exe"));
            RegisterUninstall(installDir, setupCopy, item.Version);

            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(installDir, "ScreenTimeGuardian.exe"),
                UseShellExecute = true
            });

            Shutdown();
        }
        catch (Exception ex)
        {
            label.Text = ex.Message;
        }
    }

    private static void CreateShortcut(string exe)
    {
        var lnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "屏卫.lnk");

        // Creates the WScript.Shell COM object through late binding; if that ProgID isn't
        // registered, no shortcut is made and install carries on.
        dynamic? shell = Type.GetTypeFromProgID("WScript.Shell") is { } t
            ? Activator.CreateInstance(t)
            : null;
        if (shell is null) return;

        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = exe;
        sc.WorkingDirectory = Path.GetDirectoryName(exe);
        sc.Description = "屏卫";
        sc.Save();
    }

    /// <summary>
    /// The entry lives under the current user's hive, and its UninstallString passes `--uninstall`
    /// so the saved copy takes the uninstall branch of OnStartup.
    /// </summary>
    private static void RegisterUninstall(string installDir, string setupCopy, string version)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenTimeGuardian");
        key.SetValue("DisplayName", "屏卫");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "示例软件有限公司");
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", $"\"{setupCopy}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static void Uninstall()
    {
        // This must build the same path as the install branch, or the batch script would remove
        // the wrong folder.
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pingwei",
            InstallDirName);

        var lnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "屏卫.lnk");
        // Failures are swallowed so a missing shortcut or key does not stop the rest of the
        // removal.
        try { File.Delete(lnk); } catch { }

        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenTimeGuardian", throwOnMissingSubKey: false); }
        catch { }

        // The setup copy inside the folder is still running, so a separate script waits a few
        // seconds (ping as a delay), removes the folder, then deletes itself; chcp 65001 lets cmd
        // read the UTF-8 path text written by WriteAllText.
        var batch = Path.Combine(Path.GetTempPath(), "pingwei-uninstall.cmd");
        File.WriteAllText(batch, "@echo off\r\nchcp 65001 >nul\r\nping 127.0.0.1 -n 3 >nul\r\nrmdir /s /q \"" + installDir + "\"\r\ndel \"%~f0\"\r\n");
        Process.Start(new ProcessStartInfo
        {
            FileName = batch,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }
}
