using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace MonoMod.Utils;

internal static class Helpers {
    /// <summary>
    /// Throws an <see cref="ArgumentNullException"/> naming the caller's argument when it is null.
    /// </summary>
    public static void ThrowIfArgumentNull<T>([NotNull] T? arg, [CallerArgumentExpression(nameof(arg))] string name = "") where T : class {
        if (arg is null) throw new ArgumentNullException(name);
    }

    /// <summary>
    /// Throws an <see cref="InvalidOperationException"/> naming the failed condition when it is false.
    /// </summary>
    public static void Assert([DoesNotReturnIf(false)] bool value, [CallerArgumentExpression(nameof(value))] string expression = "") {
        if (!value) throw new InvalidOperationException($"Assertion failed: {expression}");
    }
}
