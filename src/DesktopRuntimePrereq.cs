/*
 * Looks for an installed x86 Microsoft.WindowsDesktop.App with a major version of 8 or 9. It
 * checks four registry locations in order, then the x86 Program Files shared folder, and returns
 * true at the first hit. If none is found, an OK/Cancel warning is shown, and OK still lets
 * startup continue. A probing failure counts as not found, so it leads to the prompt rather than a
 * crash.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZhuBaoTool;

/// <summary>
/// 本进程为 x86；仅依赖「Microsoft.WindowsDesktop.App」x86 框架时，在缺运行时的电脑上会直接失败。
/// 探测注册表/目录，未发现 8 或 9 主版本时提示安装说明；用户确认后仍可继续。
/// </summary>
internal static class DesktopRuntimePrereq
{
    private const string Hint =
        "未在常见位置检测到 .NET 8「Windows 桌面运行时」（x86，32 位）安装痕迹（注册表或默认目录）。\n\n" +
        "若尚未安装，请先安装后再使用本程序：\nhttps://dotnet.microsoft.com/zh-cn/download/dotnet/8.0\n" +
        "（选「桌面运行时」→ Windows → x86；勿选 x64，与本程序 32 位不匹配）\n\n" +
        "若您确认本机已安装 x86 桌面运行时，请点击「确定」尝试继续启动。\n" +
        "点击「取消」可退出。";

    /// <summary>未装 8+ 时提示，用户选「取消」则返回 false。</summary>
    public static bool TryContinueAfterRuntimeHint()
    {
        // When a runtime is detected, no dialog is shown at all.
        if (HasDesktop80OrLater_x86()) return true;
        var r = MessageBox.Show(
            Hint,
            "Toolkit — 运行环境",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning);
        return r == DialogResult.OK;
    }

    private static bool HasDesktop80OrLater_x86()
    {
        try
        {
            // Each hive is tried with the 32-bit view and with the explicit WOW6432Node path under
            // the 64-bit view, machine hive first. The order only decides how early the search
            // stops.
            if (HasDesktop80PlusUnderKey(
                    RegistryHive.LocalMachine, RegistryView.Registry32,
                    @"SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App"))
                return true;
            if (HasDesktop80PlusUnderKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64,
                    @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App"))
                return true;
            if (HasDesktop80PlusUnderKey(
                    RegistryHive.CurrentUser, RegistryView.Registry32,
                    @"SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App"))
                return true;
            if (HasDesktop80PlusUnderKey(
                    RegistryHive.CurrentUser, RegistryView.Registry64,
                    @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App"))
                return true;

            return HasDesktop80PlusUnderSharedFolder_x86();
        }
        catch
        {
            // An exception from any registry lookup lands here and skips the remaining keys and
            // the folder scan too.
            return false;
        }
    }

    private static bool HasDesktop80PlusUnderKey(RegistryHive hive, RegistryView view, string subKey)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? key = baseKey.OpenSubKey(subKey);
        // A missing key is not an error; the caller simply moves on to the next location.
        if (key == null) return false;
        return key.GetSubKeyNames().Any(IsDesktop80OrLaterFolderName);
    }

    /// <summary>
    /// This is a prefix match on the version folder name: "8.0.11" and "9.0.0" pass, while "7.0.20"
    /// or a bare "8" do not.
    /// </summary>
    private static bool IsDesktop80OrLaterFolderName(string name) =>
        name.StartsWith("8.", StringComparison.Ordinal) || name.StartsWith("9.", StringComparison.Ordinal);

    private static bool HasDesktop80PlusUnderSharedFolder_x86()
    {
        try
        {
            // ProgramFilesX86 is the x86 program folder on 64-bit Windows and the ordinary Program
            // Files folder on 32-bit Windows.
            string shared = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App");
            if (!Directory.Exists(shared)) return false;
            // GetFileName takes the last path segment, which is the version folder name; the null
            // check guards its nullable result.
            return Directory.GetDirectories(shared)
                .Select(Path.GetFileName)
                .Any(n => n != null && IsDesktop80OrLaterFolderName(n));
        }
        catch
        {
            return false;
        }
    }
}
