/*
 * Runs a Windows Update search through the COM API and turns each returned update into a
 * WindowsUpdateDriverUpdate. The search runs on a thread-pool task and reads results by late
 * binding. Each field is read by trying a list of property names in order, so differently named
 * properties can supply the same value. COM and binding failures during the search become
 * WindowsUpdateAgentException values classified by WindowsUpdateErrorMapper, while a missing or
 * unreadable field becomes an empty string, null or false.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace DriverPilot.Windows.WindowsUpdate;

/// <summary>
/// Uses the built-in Windows Update COM API. No Windows Update Agent tools are bundled or invoked.
/// </summary>
public sealed class ComWindowsUpdateAgent : IWindowsUpdateAgent
{
    /// <summary>
    /// Throws for null or blank criteria before starting any work. Passing the token to Task.Run
    /// cancels a task that has not started yet; inside, cancellation is checked before the search
    /// and before each update is read.
    /// </summary>
    public Task<IReadOnlyList<WindowsUpdateDriverUpdate>> SearchDriverUpdatesAsync(string criteria, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(criteria);

        return Task.Run<IReadOnlyList<WindowsUpdateDriverUpdate>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new WindowsUpdateAgentException(
                        WindowsUpdateFailureKind.ServiceUnavailable,
                        WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.ServiceUnavailable));

                // Either a missing ProgID or a null instance is reported as ServiceUnavailable
                // with the same user message.
                dynamic updateSession = Activator.CreateInstance(sessionType)
                    ?? throw new WindowsUpdateAgentException(
                        WindowsUpdateFailureKind.ServiceUnavailable,
                        WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.ServiceUnavailable));

                dynamic searcher = updateSession.CreateUpdateSearcher();
                // Blocking call; this is why the whole body runs inside Task.Run.
                dynamic result = searcher.Search(criteria);

                var updates = new List<WindowsUpdateDriverUpdate>();
                // Cast so the loop bound is a plain int rather than a dynamic value.
                var count = (int)result.Updates.Count;
                for (var index = 0; index < count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    dynamic update = result.Updates.Item(index);
                    updates.Add(ReadUpdate(update));
                }

                return updates;
            }
            catch (WindowsUpdateAgentException)
            {
                throw;
            }
            catch (COMException exc)
            {
                var kind = WindowsUpdateErrorMapper.Map(exc);
                throw new WindowsUpdateAgentException(kind, WindowsUpdateErrorMapper.ToUserMessage(kind), exc);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException exc)
            {
                throw new WindowsUpdateAgentException(
                    WindowsUpdateFailureKind.Unknown,
                    "Windows Update 返回了无法识别的驱动更新数据。",
                    exc);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Each field lists candidate property names in priority order. For example, HardwareId uses
    /// DriverHardwareID first and falls back to HardwareId only when earlier names are missing,
    /// throw, or are blank.
    /// </summary>
    private static WindowsUpdateDriverUpdate ReadUpdate(dynamic update)
    {
        return new WindowsUpdateDriverUpdate
        {
            UpdateId = ReadUpdateId(update),
            Title = SafeString(update, "Title"),
            Manufacturer = SafeString(update, "DriverManufacturer", "Manufacturer"),
            Provider = SafeString(update, "DriverProvider", "Provider"),
            Model = SafeString(update, "DriverModel", "Model"),
            HardwareId = SafeString(update, "DriverHardwareID", "DriverHardwareId", "HardwareID", "HardwareId"),
            CompatibleId = SafeString(update, "DriverCompatibleID", "DriverCompatibleId", "CompatibleID", "CompatibleId"),
            DriverDate = SafeDate(update, "DriverVerDate", "DriverDate"),
            Version = SafeString(update, "DriverVerVersion", "DriverVersion", "Version"),
            RequiresReboot = SafeBoolean(update, "RebootRequired", "RequiresReboot")
        };
    }

    private static string ReadUpdateId(dynamic update)
    {
        try
        {
            // Prefers the nested Identity.UpdateID; a null result becomes an empty string rather
            // than triggering the fallback.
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
    /// Returns the first value that is non-null and non-blank after trimming. For example,
    /// DriverManufacturer holding "  " is skipped and Manufacturer is tried next. Binder and COM
    /// errors only skip that name, and the result is empty when no name yields text.
    /// </summary>
    private static string SafeString(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var child = ReadProperty(value, propertyName);
                if (child is null)
                {
                    continue;
                }

                var text = Convert.ToString(child, CultureInfo.InvariantCulture)?.Trim();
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

    private static DateTime? SafeDate(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var child = ReadProperty(value, propertyName);
                if (child is DateTime dateTime)
                {
                    return dateTime;
                }

                // A null property gives an empty string here, so TryParse fails and the next name
                // is tried. A string without an offset is treated as local time.
                if (DateTime.TryParse(Convert.ToString(child, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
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

        // Null means no name gave a DateTime or a parsable date string.
        return null;
    }

    private static bool SafeBoolean(object value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var child = ReadProperty(value, propertyName);
                if (child is bool booleanValue)
                {
                    return booleanValue;
                }

                // Only "true" or "false" text parses (case-insensitive); anything else moves on to
                // the next name.
                if (bool.TryParse(Convert.ToString(child, CultureInfo.InvariantCulture), out var parsed))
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

        // An unreadable or missing flag defaults to false.
        return false;
    }

    /// <summary>
    /// Reads a property by name through reflection on the runtime type, so the names can be tried
    /// from a list instead of being fixed at compile time.
    /// </summary>
    private static object? ReadProperty(object value, string propertyName)
    {
        return value.GetType().InvokeMember(
            propertyName,
            System.Reflection.BindingFlags.GetProperty,
            binder: null,
            target: value,
            args: null,
            culture: CultureInfo.InvariantCulture);
    }
}
