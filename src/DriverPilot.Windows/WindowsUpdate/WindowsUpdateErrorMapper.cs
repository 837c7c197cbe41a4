/*
 * Maps Windows Update failures to a WindowsUpdateFailureKind, and each kind to a user-facing
 * message. Only the HRESULT of a COMException is looked at; any other exception maps to Unknown.
 */
using System.Runtime.InteropServices;

namespace DriverPilot.Windows.WindowsUpdate;

public static class WindowsUpdateErrorMapper
{
    public static WindowsUpdateFailureKind Map(Exception exception) =>
        exception is COMException comException
            ? Map(comException.HResult)
            : WindowsUpdateFailureKind.Unknown;

    /// <summary>
    /// The int is cast to uint unchecked so negative HRESULTs compare with the hex literals; for
    /// example, -2145107940 becomes 0x8024401C and maps to Network.
    /// </summary>
    public static WindowsUpdateFailureKind Map(int hResult) => unchecked((uint)hResult) switch
    {
        0x8024401C or 0x8024402C or 0x8024402F => WindowsUpdateFailureKind.Network,
        0x8024002E => WindowsUpdateFailureKind.Disabled,
        0x80240044 or 0x80240438 => WindowsUpdateFailureKind.PolicyBlocked,
        0x8024001E or 0x8024001F => WindowsUpdateFailureKind.ServiceUnavailable,
        _ => WindowsUpdateFailureKind.Unknown
    };

    /// <summary>
    /// Unmapped kinds, including Unknown, get the generic search-failure message.
    /// </summary>
    public static string ToUserMessage(WindowsUpdateFailureKind kind) => kind switch
    {
        WindowsUpdateFailureKind.Network => "微软官方驱动更新网络连接失败，已保留本机扫描结果。",
        WindowsUpdateFailureKind.ServiceUnavailable => "微软官方驱动更新服务当前不可用，已保留本机扫描结果。",
        WindowsUpdateFailureKind.Disabled => "系统更新服务已被禁用，暂时无法搜索官方驱动更新。",
        WindowsUpdateFailureKind.PolicyBlocked => "当前系统策略限制官方驱动更新搜索，暂时无法搜索官方驱动更新。",
        _ => "微软官方驱动更新搜索失败，已保留本机扫描结果。"
    };
}
