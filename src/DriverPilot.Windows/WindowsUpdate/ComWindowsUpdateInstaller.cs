/*
 * Installs one driver update through the Windows Update Agent COM API, found by its update ID, and
 * reports the outcome as a WindowsUpdateInstallResult. InstallDriverUpdateAsync runs the whole
 * sequence on a thread-pool task. It creates a session and searches for the ID, returning early if
 * the update is absent or already installed. Otherwise it accepts the EULA, then downloads and
 * installs a one-item collection. COM members are reached late-bound through dynamic or
 * reflection, and the Safe* helpers turn missing or failing properties into defaults. COM and
 * binder errors in the main sequence become failed results, while cancellation and
 * WindowsUpdateAgentException propagate to the caller.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace DriverPilot.Windows.WindowsUpdate;

public sealed class ComWindowsUpdateInstaller : IWindowsUpdateInstaller
{
    /// <summary>
    /// The result code compared against the download and install outcomes to decide success; the
    /// already-installed path also reports it.
    /// </summary>
    private const int OperationSucceeded = 2;

    public Task<WindowsUpdateInstallResult> InstallDriverUpdateAsync(string updateId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);

        // The blocking COM calls run on the thread pool. The token is checked only between steps,
        // so a Download or Install call already running is not interrupted. The
        // OperationCanceledException is not caught below and surfaces as a cancelled task.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                dynamic session = CreateComObject("Microsoft.Update.Session");
                // Identifies this caller to the agent for the whole session.
                session.ClientApplicationID = "DriverPilot";
                var update = FindUpdate(session, updateId, cancellationToken);

                // No search result matched the ID, so the method fails without downloading or
                // installing anything.
                if (update is null)
                {
                    return new WindowsUpdateInstallResult
                    {
                        Success = false,
                        Message = "未在微软官方驱动更新中找到该候选，安装已取消。"
                    };
                }

                // The update is already installed, so this reports success with the agent's reboot
                // flag and skips download and install entirely.
                if (SafeBoolean(update, "IsInstalled"))
                {
                    return new WindowsUpdateInstallResult
                    {
                        Success = true,
                        NeedsReboot = SafeBoolean(update, "RebootRequired"),
                        ResultCode = OperationSucceeded,
                        Message = "该微软官方驱动更新已安装。"
                    };
                }

                // Acceptance errors are swallowed, so the flow continues to download even when the
                // flag could not be set.
                AcceptEulaIfNeeded(update);

                // The downloader and installer take a collection, so the single update is wrapped
                // in one.
                var updates = CreateUpdateCollection();
                updates.Add(update);

                WindowsUpdateInstallResult downloadResult = Download(session, updates, cancellationToken);

                if (downloadResult.ResultCode != OperationSucceeded)
                {
                    // The with-copy keeps the step's ResultCode and HResult, so the caller still
                    // sees the raw codes. For example, a ResultCode of 4 yields a failure message
                    // quoting 4.
                    return downloadResult with
                    {
                        Success = false,
                        Message = $"微软官方驱动更新下载失败，结果码：{downloadResult.ResultCode}。"
                    };
                }

                WindowsUpdateInstallResult installResult = Install(session, updates, cancellationToken);

                if (installResult.ResultCode != OperationSucceeded)
                {
                    return installResult with
                    {
                        Success = false,
                        Message = $"微软官方驱动更新安装失败，结果码：{installResult.ResultCode}。"
                    };
                }

                // NeedsReboot comes from Install, which ORs the overall reboot flag with the
                // per-update one.
                return installResult with
                {
                    Success = true,
                    Message = installResult.NeedsReboot
                        ? "微软官方驱动更新安装完成，需要重启后生效。"
                        : "微软官方驱动更新安装完成。"
                };
            }
            catch (WindowsUpdateAgentException)
            {
                // This is raised by CreateComObject when the agent cannot be created. It is
                // rethrown so the caller gets an exception rather than a result.
                throw;
            }
            catch (COMException exception)
            {
                // Map classifies the COM error, the user message is chosen by that kind, and the
                // raw HResult is kept on the result.
                var kind = WindowsUpdateErrorMapper.Map(exception);
                return new WindowsUpdateInstallResult
                {
                    Success = false,
                    HResult = exception.HResult,
                    Message = WindowsUpdateErrorMapper.ToUserMessage(kind)
                };
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException exception)
            {
                // Reached when a dynamic member is missing or has an unexpected shape.
                return new WindowsUpdateInstallResult
                {
                    Success = false,
                    HResult = exception.HResult,
                    Message = "微软官方驱动更新服务返回了无法识别的安装结果。"
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Resolves a ProgID and instantiates its COM class. An unregistered ProgID gives null from
    /// GetTypeFromProgID and is reported as ServiceUnavailable.
    /// </summary>
    private static object CreateComObject(string progId)
    {
        var type = Type.GetTypeFromProgID(progId);

        if (type is null)
        {
            throw new WindowsUpdateAgentException(
                WindowsUpdateFailureKind.ServiceUnavailable,
                WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.ServiceUnavailable),
                null);
        }

        return Activator.CreateInstance(type) ?? throw new WindowsUpdateAgentException(
            WindowsUpdateFailureKind.ServiceUnavailable,
            WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.ServiceUnavailable),
            null);
    }

    private static dynamic? FindUpdate(dynamic session, string updateId, CancellationToken cancellationToken)
    {
        dynamic searcher = session.CreateUpdateSearcher();
        // Single quotes are doubled so the ID cannot end the quoted literal early: a'b becomes
        // UpdateID='a''b'.
        var criteria = $"UpdateID='{updateId.Replace("'", "''", StringComparison.Ordinal)}'";
        dynamic result = searcher.Search(criteria);
        var count = (int)result.Updates.Count;

        // Results are rechecked against the ID case-insensitively and the first match wins; an
        // empty result set returns null.
        for (var index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = result.Updates.Item(index);
            if (string.Equals(ReadUpdateId(candidate), updateId, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    private static dynamic CreateUpdateCollection()
    {
        return CreateComObject("Microsoft.Update.UpdateColl");
    }

    private static WindowsUpdateInstallResult Download(
        dynamic session,
        dynamic updateCollection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = updateCollection;

        // The download runs synchronously. An unreadable ResultCode or HResult falls back to 0,
        // which the caller treats as failure because it differs from OperationSucceeded.
        dynamic result = downloader.Download();

        return new WindowsUpdateInstallResult
        {
            ResultCode = SafeInt32(result, "ResultCode"),
            HResult = SafeInt32(result, "HResult")
        };
    }

    private static WindowsUpdateInstallResult Install(
        dynamic session,
        dynamic updateCollection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = updateCollection;

        dynamic result = installer.Install();
        (int ResultCode, int HResult, bool NeedsReboot) updateResult = ReadUpdateResult(result);

        return new WindowsUpdateInstallResult
        {
            ResultCode = updateResult.ResultCode == 0 ? SafeInt32(result, "ResultCode") : updateResult.ResultCode,
            HResult = updateResult.HResult == 0 ? SafeInt32(result, "HResult") : updateResult.HResult,
            NeedsReboot = SafeBoolean(result, "RebootRequired") || updateResult.NeedsReboot
        };
    }

    /// <summary>
    /// Reads index 0 of the install result, matching the one-item collection. Any binder or COM
    /// error yields (0, 0, false), so Install falls back to the overall values.
    /// </summary>
    private static (int ResultCode, int HResult, bool NeedsReboot) ReadUpdateResult(dynamic result)
    {
        try
        {
            dynamic updateResult = result.GetUpdateResult(0);
            var resultCode = SafeInt32(updateResult, "ResultCode");
            var hResult = SafeInt32(updateResult, "HResult");
            var needsReboot = SafeBoolean(updateResult, "RebootRequired");

            return (resultCode, hResult, needsReboot);
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return (0, 0, false);
        }
        catch (COMException)
        {
            return (0, 0, false);
        }
    }

    /// <summary>
    /// A missing or unreadable EulaAccepted flag reads as false, so AcceptEula is attempted in that
    /// case too.
    /// </summary>
    private static void AcceptEulaIfNeeded(dynamic update)
    {
        if (SafeBoolean(update, "EulaAccepted"))
        {
            return;
        }

        try
        {
            update.AcceptEula();
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Prefers the nested Identity.UpdateID. If that path fails, it tries the flat UpdateID and
    /// then UpdateId properties, returning empty when none yields text; empty never equals the
    /// non-blank updateId.
    /// </summary>
    private static string ReadUpdateId(dynamic update)
    {
        try
        {
            return Convert.ToString(update.Identity.UpdateID, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return SafeString(update, "UpdateID", "UpdateId");
        }
        catch (COMException)
        {
            return SafeString(update, "UpdateID", "UpdateId");
        }
    }

    /// <summary>
    /// Tries each name in order and returns the first non-blank trimmed value. An error on one name
    /// moves on to the next, and empty is returned when all fail.
    /// </summary>
    private static string SafeString(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var property = ReadProperty(value, propertyName);
                var text = Convert.ToString(property, CultureInfo.InvariantCulture)?.Trim();

                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
            catch (COMException)
            {
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts a boxed bool, or text that bool.TryParse understands such as "True". Anything else,
    /// null included, moves on to the next name and finally yields false.
    /// </summary>
    private static bool SafeBoolean(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var property = ReadProperty(value, propertyName);
                if (property is bool boolean)
                {
                    return boolean;
                }

                if (bool.TryParse(Convert.ToString(property, CultureInfo.InvariantCulture), out var parsed))
                {
                    return parsed;
                }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
            catch (COMException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Same pattern for integers: a boxed int is returned directly, otherwise invariant text such
    /// as "42" is parsed. No readable value gives 0.
    /// </summary>
    private static int SafeInt32(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var property = ReadProperty(value, propertyName);
                if (property is int integer)
                {
                    return integer;
                }

                if (int.TryParse(Convert.ToString(property, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
            catch (COMException)
            {
            }
        }

        return 0;
    }

    /// <summary>
    /// A reflection-based property read used by the Safe* helpers in place of dynamic, so the
    /// property name can be passed in as a string.
    /// </summary>
    private static object? ReadProperty(object value, string propertyName)
    {
        return value.GetType().InvokeMember(
            propertyName,
            System.Reflection.BindingFlags.GetProperty,
            binder: null,
            value,
            args: null,
            culture: CultureInfo.InvariantCulture);
    }
}
