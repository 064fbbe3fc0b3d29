/*
 * Wraps Windows calls for the app. It covers the per-user Run value for starting with the --tray
 * switch, setting the desktop picture and its fit, and detecting a locked or full-screen session.
 * It also starts a system shutdown. All members are static, and no state is kept between calls.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Shijing;

static class Native
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", AppName = "ShijingWallpaper";
    static string StartCommand => $"\"{Environment.ProcessPath}\" --tray";

    /// <summary>
    /// Only an exact match with the current executable's command counts as enabled, so after the
    /// executable moves this reads as off.
    /// </summary>
    public static bool AutoStart() { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(AppName) as string == StartCommand; }
    /// <summary>
    /// Passing false to DeleteValue makes removing an absent value a no-op.
    /// </summary>
    public static void AutoStart(bool on) { using var key = Registry.CurrentUser.CreateSubKey(RunKey); if (on) key.SetValue(AppName, StartCommand); else key.DeleteValue(AppName, false); }

    public static void Wallpaper(string path, string fit)
    {
        // Any fit name not listed falls through to the last pair.
        var (style, tile) = fit switch { "填满裁切" => ("10", "0"), "适应显示" => ("6", "0"), "平铺" => ("0", "1"), "原图居中" => ("0", "0"), "拉伸" => ("2", "0"), _ => ("22", "0") };
        // The style values are written before the system call below, whose change broadcast makes
        // the desktop pick up the new fit.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop")) { key.SetValue("WallpaperStyle", style); key.SetValue("TileWallpaper", tile); }
        if (!SystemParametersInfo(0x0014 /* SPI_SETDESKWALLPAPER */, 0, path, 0x01 | 0x02 /* SPIF_UPDATEINIFILE | SPIF_SENDCHANGE */)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    public static bool Interactive()
    {
        var desktop = OpenInputDesktop(0, false, 0x0100 /* DESKTOP_SWITCHDESKTOP */);
        // A failed open or a failed switch both count as a non-interactive session, as while the
        // workstation is locked.
        if (desktop == IntPtr.Zero) return false;
        try { return SwitchDesktop(desktop); } finally { CloseDesktop(desktop); }
    }

    // QUNS_BUSY, QUNS_RUNNING_D3D_FULL_SCREEN, QUNS_PRESENTATION_MODE
    public static bool Fullscreen() => SHQueryUserNotificationState(out int state) == 0 && state is 2 or 3 or 4;

    /// <summary>
    /// "/t 0" asks for shutdown with no delay. The Process handle is disposed at once because
    /// nothing waits on it.
    /// </summary>
    public static void Shutdown() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/s /t 0") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SwitchDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
}
