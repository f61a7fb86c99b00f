/*
 * Sets per-monitor-v2 DPI awareness at module load, before any window exists, ignoring failures.
 */
using System.Runtime.CompilerServices;

namespace IxdaVia;

internal static class DpiBootstrap
{
    [ModuleInitializer]
    internal static void SetPerMonitorV2()
    {
        try
        {
            NativeMethods.SetProcessDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        }
        catch { }
    }
}
