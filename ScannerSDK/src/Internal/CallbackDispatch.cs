/*
 * Runs callbacks so that an exception from one of them is passed to an optional report delegate
 * and never reaches the caller. Invoke does this for each subscriber of a multicast Action, and
 * Guard does it for a single Action.
 */
using ScannerSDK.Internal;

namespace ScannerSDK.Internal;

internal static class CallbackDispatch
{
    internal static void Invoke<T>(Action<T>? handlers, T value, string name,
        Action<string, Exception>? report = null)
    {
        if (handlers is null) return;

        // Calling each delegate on its own means a throwing subscriber does not stop later ones
        // from running.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)handler)(value);
            }
            catch (Exception error)
            {
                Report(report, name, error);
            }
        }
    }

    internal static void Guard(Action callback, string name, Action<string, Exception>? report)
    {
        try
        {
            callback();
        }
        catch (Exception error)
        {
            Report(report, name, error);
        }
    }

    /// <summary>
    /// The report delegate is optional, and any exception it throws is dropped.
    /// </summary>
    private static void Report(Action<string, Exception>? report, string name, Exception error)
    {
        try
        {
            report?.Invoke(name, error);
        }
        catch (Exception)
        {
            // Diagnostics must not return from device-event handling into the SDK runtime.
        }
    }
}
