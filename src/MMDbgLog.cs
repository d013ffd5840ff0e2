using System.Diagnostics;

namespace MonoMod.Utils;

/// <summary>
/// The library's debug log. Messages go to <see cref="Trace"/>, so any listener the host registers receives them.
/// </summary>
internal static class MMDbgLog {
    public static void Warning(string message) => Trace.TraceWarning(message);
}
