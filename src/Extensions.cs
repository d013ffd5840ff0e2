using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Reflection;

namespace MonoMod.Utils;

internal static class Extensions {
    /// <summary>
    /// Resolves the reference, answering null instead of throwing when its assembly cannot be found.
    /// </summary>
    public static TypeDefinition? SafeResolve(this TypeReference type) {
        try {
            return type.Resolve();
        } catch (AssemblyResolutionException) {
            return null;
        }
    }

    /// <summary>
    /// Tests whether the reference names the given type. Cecil separates nested types with '/', reflection with '+'.
    /// </summary>
    public static bool Is(this TypeReference reference, Type type)
        => reference.FullName.Replace('/', '+') == type.FullName;

    /// <summary>
    /// Imports the method into the body's module and emits it with the given opcode.
    /// </summary>
    public static void Emit(this ILProcessor il, OpCode opcode, MethodBase method)
        => il.Emit(opcode, il.Body.Method.Module.ImportReference(method));
}
