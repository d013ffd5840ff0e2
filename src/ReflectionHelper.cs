using Mono.Cecil;
using System;
using System.Linq;
using System.Reflection;

namespace MonoMod.Utils;

internal static class ReflectionHelper {
    /// <summary>
    /// Finds the runtime type a Cecil reference names, looking its assembly up among the loaded ones
    /// by the name in the reference's scope. Nested types and generic instances are followed.
    /// </summary>
    public static Type ResolveReflection(TypeReference type) {
        if (type is GenericInstanceType generic)
            return ResolveReflection(generic.ElementType).MakeGenericType(generic.GenericArguments.Select(ResolveReflection).ToArray());
        if (type.DeclaringType is { } declaringType)
            return ResolveReflection(declaringType).GetNestedType(type.Name, BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new TypeLoadException($"Could not find nested type {type.FullName}");

        var assemblyName = type.Scope is ModuleDefinition module ? module.Assembly.Name.Name : type.Scope.Name;
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
            ?? throw new TypeLoadException($"Assembly {assemblyName} of {type.FullName} is not loaded");
        return assembly.GetType(type.FullName, throwOnError: true)!;
    }
}
