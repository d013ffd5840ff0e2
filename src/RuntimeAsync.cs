using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using CilOpCodes = Mono.Cecil.Cil.OpCodes;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.Utils;

/// <summary>
/// A set of utilities centered around .NET 11's new runtime async.
/// </summary>
public static class RuntimeAsync {
    /// <summary>
    /// The <see cref="MethodImplOptions"/> mask that indicates that runtime async should be used to compile an Async method body.
    /// </summary>
    public const MethodImplOptions AsyncIl = MethodImplOptions.Async;

    /// <summary>
    /// Built once. Any exception during construction leaves this null, and IsSupported then reports
    /// false for the life of the process.
    /// </summary>
    private static readonly ReflHolder? Holder = TryCreateHolder();

    private static ReflHolder? TryCreateHolder() {
        try {
            return new(typeof(AsyncHelpers));
        } catch (Exception ex) {
            MMDbgLog.Warning($"Exception while creating RuntimeAsync.ReflHolder: {ex}");
            return null;
        }
    }

    /// <summary>
    /// These properties throw rather than return null when unsupported. The attributes only let
    /// callers skip null checks after testing IsSupported.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Task))]
    [MemberNotNullWhen(true, nameof(TaskT))]
    [MemberNotNullWhen(true, nameof(ValueTask))]
    [MemberNotNullWhen(true, nameof(ValueTaskT))]
    [MemberNotNullWhen(true, nameof(ConfiguredTaskAwaitable))]
    [MemberNotNullWhen(true, nameof(ConfiguredTaskAwaitableT))]
    [MemberNotNullWhen(true, nameof(ConfiguredValueTaskAwaitable))]
    [MemberNotNullWhen(true, nameof(ConfiguredValueTaskAwaitableT))]
    [MemberNotNullWhen(true, nameof(INotifyCompletion))]
    [MemberNotNullWhen(true, nameof(ICriticalNotifyCompletion))]
    [MemberNotNullWhen(true, nameof(AwaitTask))]
    [MemberNotNullWhen(true, nameof(AwaitTaskT))]
    [MemberNotNullWhen(true, nameof(AwaitValueTask))]
    [MemberNotNullWhen(true, nameof(AwaitValueTaskT))]
    [MemberNotNullWhen(true, nameof(AwaitConfiguredTaskAwaitable))]
    [MemberNotNullWhen(true, nameof(AwaitConfiguredTaskAwaitableT))]
    [MemberNotNullWhen(true, nameof(AwaitConfiguredValueTaskAwaitable))]
    [MemberNotNullWhen(true, nameof(AwaitConfiguredValueTaskAwaitableT))]
    [MemberNotNullWhen(true, nameof(AwaitAwaiter))]
    [MemberNotNullWhen(true, nameof(UnsafeAwaitAwaiter))]
    public static bool IsSupported => Holder is not null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ReflHolder GetHolder() {
        // ThrowNotSupported is marked DoesNotReturn, so flow analysis treats Holder as non-null on
        // the next line.
        if (Holder is null) ThrowNotSupported();
        return Holder;
    }

    /// <summary>
    /// Gets the <see cref="System.Threading.Tasks.Task"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type Task => GetHolder().T_Task;

    /// <summary>
    /// Gets the <see cref="System.Threading.Tasks.Task{TResult}"/> generic definition type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type TaskT => GetHolder().T_TaskT;

    /// <summary>
    /// Gets the <see cref="System.Threading.Tasks.ValueTask"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ValueTask => GetHolder().T_ValueTask;

    /// <summary>
    /// Gets the <see cref="System.Threading.Tasks.ValueTask{TResult}"/> generic definition type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ValueTaskT => GetHolder().T_ValueTaskT;

    /// <summary>
    /// Gets the <see cref="System.Runtime.CompilerServices.ConfiguredTaskAwaitable"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ConfiguredTaskAwaitable => GetHolder().T_ConfiguredTaskAwaitable;

    /// <summary>
    /// Gets the <see cref="System.Runtime.CompilerServices.ConfiguredTaskAwaitable{TResult}"/> generic definition type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ConfiguredTaskAwaitableT => GetHolder().T_ConfiguredTaskAwaitableT;

    /// <summary>
    /// Gets the <see cref="ConfiguredValueTaskAwaitable"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ConfiguredValueTaskAwaitable => GetHolder().T_ConfiguredValueTaskAwaitable;

    /// <summary>
    /// Gets the <see cref="ConfiguredValueTaskAwaitable{TResult}"/> generic definition type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ConfiguredValueTaskAwaitableT => GetHolder().T_ConfiguredValueTaskAwaitableT;

    /// <summary>
    /// Gets the <see cref="INotifyCompletion"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type INotifyCompletion => GetHolder().T_INotifyCompletion;

    /// <summary>
    /// Gets the <see cref="ICriticalNotifyCompletion"/> type, or throws if runtime async is not supported
    /// on the current runtime.
    /// </summary>
    public static Type ICriticalNotifyCompletion => GetHolder().T_ICriticalNotifyCompletion;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await(Task)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitTask => GetHolder().Await_Task;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await{T}(Task{T})"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitTaskT => GetHolder().Await_TaskT;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await(ValueTask)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitValueTask => GetHolder().Await_ValueTask;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await{T}(ValueTask{T})"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitValueTaskT => GetHolder().Await_ValueTaskT;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await(ConfiguredTaskAwaitable)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitConfiguredTaskAwaitable => GetHolder().Await_ConfiguredTaskAwaitable;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await{T}(ConfiguredTaskAwaitable{T})"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitConfiguredTaskAwaitableT => GetHolder().Await_ConfiguredTaskAwaitableT;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await(ConfiguredValueTaskAwaitable)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitConfiguredValueTaskAwaitable => GetHolder().Await_ConfiguredValueTaskAwaitable;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.Await{T}(ConfiguredValueTaskAwaitable{T})"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitConfiguredValueTaskAwaitableT => GetHolder().Await_ConfiguredValueTaskAwaitableT;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.AwaitAwaiter{TAwaiter}(TAwaiter)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo AwaitAwaiter => GetHolder().AwaitAwaiter;

    /// <summary>
    /// Gets the method-invoke form of <see cref="AsyncHelpers.UnsafeAwaitAwaiter{TAwaiter}(TAwaiter)"/>,
    /// or throws if runtime async is not supported on the current runtime.
    /// </summary>
    public static MethodInfo UnsafeAwaitAwaiter => GetHolder().UnsafeAwaitAwaiter;

    /// <summary>
    /// Tests whether the given <see cref="Type"/> is a valid runtime async return type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <returns><see langword="true"/> if <paramref name="type"/> is a valid async return type, <see langword="false"/> otherwise.</returns>
    public static bool IsSupportedReturnType(Type type) {
        Helpers.ThrowIfArgumentNull(type);
        var holder = GetHolder();

        // Only Task, Task<T>, ValueTask and ValueTask<T> qualify; configured awaitables are
        // rejected. For example, Task<int> maps to Task<> and returns true, and
        // ConfiguredTaskAwaitable<int> returns false. An open definition such as Task<> is its own
        // definition, so it also returns true.
        if (type.IsGenericType) {
            var def = type.GetGenericTypeDefinition();
            if (def == holder.T_TaskT) return true;
            if (def == holder.T_ValueTaskT) return true;
        } else {
            if (type == holder.T_Task) return true;
            if (type == holder.T_ValueTask) return true;
        }
        return false;
    }

    /// <summary>
    /// Emits the IL necessary for awaiting an awaitable type using the runtime async feature.
    /// </summary>
    /// <param name="il">The <see cref="ILGenerator"/> to write the awaiter IL to.</param>
    /// <param name="awaitableType">
    /// The type that is awaitable; that is, that is either a well-known type (and thus may be emitted directly using <see cref="AsyncHelpers.Await(Task)"/> or
    /// <see cref="AsyncHelpers.Await{T}(Task{T})"/>), or has a public nullary <c>GetAwaiter</c> method that returns a valid awaiter.
    /// A valid awaiter must have a nullary <c>IsCompleted</c> property with getter that returns a <see cref="bool"/>, a nullary <c>GetResult</c> method returning
    /// any type, and implement either <see cref="INotifyCompletion"/> or <see cref="ICriticalNotifyCompletion"/>.
    /// </param>
    public static void EmitAwait(ILGenerator il, Type awaitableType) {
        Helpers.ThrowIfArgumentNull(il);
        Helpers.ThrowIfArgumentNull(awaitableType);
        var holder = GetHolder();

        // Precondition: the awaitable value is on the evaluation stack. The well-known types are
        // passed by value straight to AsyncHelpers.Await, which consumes the value and leaves its
        // result.
        if (awaitableType.IsGenericType) {
            var definition = awaitableType.GetGenericTypeDefinition();
            if (definition == holder.T_TaskT) {
                // Every well-known generic awaitable has exactly one type argument, the result
                // type. For example, Task<string> emits a call to Await<string>.
                var arg = awaitableType.GetGenericArguments()[0];
                il.EmitCall(OpCodes.Call, holder.Await_TaskT.MakeGenericMethod(arg), null);
                return;
            } else if (definition == holder.T_ValueTaskT) {
                var arg = awaitableType.GetGenericArguments()[0];
                il.EmitCall(OpCodes.Call, holder.Await_ValueTaskT.MakeGenericMethod(arg), null);
                return;
            } else if (definition == holder.T_ConfiguredTaskAwaitableT) {
                var arg = awaitableType.GetGenericArguments()[0];
                il.EmitCall(OpCodes.Call, holder.Await_ConfiguredTaskAwaitableT.MakeGenericMethod(arg), null);
                return;
            } else if (definition == holder.T_ConfiguredValueTaskAwaitableT) {
                var arg = awaitableType.GetGenericArguments()[0];
                il.EmitCall(OpCodes.Call, holder.Await_ConfiguredValueTaskAwaitableT.MakeGenericMethod(arg), null);
                return;
            }
        } else {
            if (awaitableType == holder.T_Task) {
                il.EmitCall(OpCodes.Call, holder.Await_Task, null);
                return;
            } else if (awaitableType == holder.T_ValueTask) {
                il.EmitCall(OpCodes.Call, holder.Await_ValueTask, null);
                return;
            } else if (awaitableType == holder.T_ConfiguredTaskAwaitable) {
                il.EmitCall(OpCodes.Call, holder.Await_ConfiguredTaskAwaitable, null);
                return;
            } else if (awaitableType == holder.T_ConfiguredValueTaskAwaitable) {
                il.EmitCall(OpCodes.Call, holder.Await_ConfiguredValueTaskAwaitable, null);
                return;
            }
        }
        // Okay, we can't use the shortcut methods, let's do it ourselves
        // We can't constraint-check like C# generics is able to do, so we may throw if the awaitable type turns out to not be awaitable.

        // First, we need to find the `GetAwaiter` method
        var getAwaiter = awaitableType.GetMethod("GetAwaiter", BindingFlags.Public | BindingFlags.Instance, null, [], null);
        if (getAwaiter is null) ThrowNotAwaitableType();
        // We can then get the awaiter type
        var awaiterType = getAwaiter.ReturnType;
        // We can also get the `IsCompleted` property's getter
        // We don't ensure that the property *has* a getter here, because it's required to have one in order to be meaningful, and therefore should be impossible
        // to have without a getter. We do ensure that the getter returns a bool, due to the above rationale.
        var isCompleted = awaiterType.GetProperty(nameof(TaskAwaiter.IsCompleted), BindingFlags.Public | BindingFlags.Instance)?.GetGetMethod();
        if (isCompleted is null || isCompleted.ReturnType != typeof(bool)) ThrowNotAwaitableType();
        // Finally, we need to find the `GetResult` method
        var getResult = awaiterType.GetMethod(nameof(TaskAwaiter.GetResult), BindingFlags.Public | BindingFlags.Instance, null, [], null);
        if (getResult is null) ThrowNotAwaitableType();

        // Now that we've validated all of that, we can determine how to wait for the awaiter
        MethodInfo awaitAwaiter;
        // ICriticalNotifyCompletion derives from INotifyCompletion, so it must be tested first. In
        // the other order every critical awaiter would match the weaker interface and take
        // AwaitAwaiter. GetInterface looks up by full name, so the result is compared to the
        // runtime's own type to reject a same-named interface from another assembly.
        if (awaiterType.GetInterface(holder.T_ICriticalNotifyCompletion.FullName!) == holder.T_ICriticalNotifyCompletion) {
            awaitAwaiter = holder.UnsafeAwaitAwaiter.MakeGenericMethod(awaiterType);
        } else if (awaiterType.GetInterface(holder.T_INotifyCompletion.FullName!) == holder.T_INotifyCompletion) {
            awaitAwaiter = holder.AwaitAwaiter.MakeGenericMethod(awaiterType);
        } else {
            ThrowNotAwaitableType();
            // just to satisfy compiler flow-analysis
            awaitAwaiter = null!;
        }

        // If the awaitable is a value type, we save it to a local, then load its address

        // Then, we do the thing like the compiler does

        if (awaitableType.IsValueType) {
            // GetAwaiter on a struct awaitable needs a managed pointer as its receiver, so the
            // value on the stack is spilled to a local and its address pushed. Reference-type
            // awaitables stay on the stack as they are.
            var awaitableLocal = il.DeclareLocal(awaitableType);
            il.Emit(OpCodes.Stloc, awaitableLocal);
            il.Emit(OpCodes.Ldloca, awaitableLocal);
        }

        // The awaiter is read three times (IsCompleted, the await call, GetResult), so it is kept
        // in a local rather than duplicated on the stack.
        var awaiterLocal = il.DeclareLocal(awaiterType);
        il.EmitCall(OpCodes.Callvirt, getAwaiter, null);
        il.Emit(OpCodes.Stloc, awaiterLocal);

        var skipAwait = il.DefineLabel();

        // if (awaiter.IsCompleted) goto skip
        if (awaiterType.IsValueType) {
            // For a struct awaiter the address is passed so IsCompleted runs on the instance held
            // in the local, not on a copy.
            il.Emit(OpCodes.Ldloca, awaiterLocal);
        } else {
            il.Emit(OpCodes.Ldloc, awaiterLocal);
        }
        il.EmitCall(OpCodes.Callvirt, isCompleted, null);
        // Fast path: an awaiter that is already complete skips the await helper entirely.
        il.Emit(OpCodes.Brtrue, skipAwait);

        // await awaiter
        il.Emit(OpCodes.Ldloc, awaiterLocal);
        // The await helper takes the awaiter by value and suspends until it completes. Control
        // then falls through to GetResult exactly as on the already-completed path.
        il.EmitCall(OpCodes.Call, awaitAwaiter, null);

        // skip:
        il.MarkLabel(skipAwait);

        // return awaiter.GetResult();
        if (awaiterType.IsValueType) {
            il.Emit(OpCodes.Ldloca, awaiterLocal);
        } else {
            il.Emit(OpCodes.Ldloc, awaiterLocal);
        }
        // Leaves GetResult's value on the stack, or nothing when it returns void. The caller must
        // expect one of these, matching the awaitable's result.
        il.EmitCall(OpCodes.Callvirt, getResult, null);
    }

    /// <summary>
    /// Finds a public nullary member on the type or its base chain. Its return type is expressed in
    /// the caller's instantiation. For example, if Foo&lt;T&gt; declares Awaiter&lt;T&gt;
    /// GetAwaiter(), then looking it up on Foo&lt;int&gt; yields Awaiter&lt;int&gt;.
    /// </summary>
    private static bool TryFindPublicInstanceMember(
        ModuleDefinition module,
        TypeReference type,
        string name,
        bool isPropertyGetter,
        [NotNullWhen(true)] out MethodReference? member,
        [NotNullWhen(true)] out TypeReference? returnType) {
        // Walk the type and its base type chain through the Cecil model, stopping once a type cannot be resolved.
        TypeReference? current = type;
        while (current is not null) {
            var def = current.SafeResolve();
            if (def is null) break;
            // Null for a non-generic reference. The member's generic parameters are then left
            // uninflated.
            var ctx = current as GenericInstanceType;

            if (FindPublicInstanceMember(def, name, isPropertyGetter) is { } match) {
                member = ImportOnDeclaringType(module, match, current);
                returnType = InflateType(module, match.ReturnType, ctx);
                return true;
            }

            var baseType = def.BaseType;
            // The base type is inflated with the current instance's arguments. So for Derived<T> :
            // Base<List<T>>, visited as Derived<int>, the next step works on Base<List<int>>, and
            // its context carries concrete arguments.
            current = baseType is null ? null : InflateType(module, baseType, ctx);
        }

        // End of the Cecil chain. Fall back to reflection on the original type.
        var refl = ReflectionHelper.ResolveReflection(type);
        var reflectionMember = isPropertyGetter
            ? refl.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetGetMethod()
            : refl.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (reflectionMember is null) {
            member = null;
            returnType = null;
            return false;
        }
        member = module.ImportReference(reflectionMember);
        returnType = module.ImportReference(reflectionMember.ReturnType);
        return true;
    }

    private static MethodDefinition? FindPublicInstanceMember(TypeDefinition definition, string name, bool isPropertyGetter) {
        // Generic methods and overloads with parameters are excluded, so only the zero-argument
        // form the await pattern calls can match. This also rules out indexer getters.
        static bool IsPublicInstanceNullary(MethodDefinition method)
            => method.IsPublic && !method.IsStatic
            && !method.HasParameters
            && !method.HasGenericParameters;

        if (isPropertyGetter) {
            // The first matching member wins. Declaration order decides between duplicates.
            foreach (var property in definition.Properties) {
                if (property.Name != name) continue;
                var getter = property.GetMethod;
                if (getter is not null && IsPublicInstanceNullary(getter)) return getter;
            }
        } else {
            foreach (var method in definition.Methods) {
                if (method.Name != name) continue;
                if (IsPublicInstanceNullary(method)) return method;
            }
        }
        return null;
    }

    /// <summary>
    /// The reference is owned by the type the member was found on, possibly a generic instance, so
    /// the call binds to, say, Foo&lt;int&gt;::GetAwaiter. The return and parameter types keep the
    /// definition's own generic parameters, which is how a member reference on a generic instance
    /// is encoded.
    /// </summary>
    private static MethodReference ImportOnDeclaringType(ModuleDefinition module, MethodDefinition method, TypeReference declaringType) {
        var imported = module.ImportReference(method);

        // Produce a MethodReference owned by the (possibly generic instance) type the member was found on.
        var owned = new MethodReference(imported.Name, imported.ReturnType, declaringType) {
            HasThis = imported.HasThis,
            ExplicitThis = imported.ExplicitThis,
            CallingConvention = imported.CallingConvention,
        };
        foreach (var p in imported.Parameters) {
            owned.Parameters.Add(new ParameterDefinition(p.ParameterType));
        }
        return owned;
    }

    /// <summary>
    /// Replaces class-level generic parameters with the matching argument of the context instance,
    /// by position. For example, with context Foo&lt;int, string&gt;, !1 becomes string.
    /// Method-level parameters, and any parameter when there is no context, are returned unchanged.
    /// </summary>
    private static TypeReference InflateType(ModuleDefinition module, TypeReference type, GenericInstanceType? context) {
        switch (type) {
            case GenericParameter gp:
                return gp.Type == GenericParameterType.Type && context is not null
                    ? context.GenericArguments[gp.Position]
                    : gp;
            case GenericInstanceType instance:
                var imported = new GenericInstanceType(module.ImportReference(instance.ElementType));
                foreach (var arg in instance.GenericArguments) {
                    imported.GenericArguments.Add(InflateType(module, arg, context));
                }
                return imported;
            case ArrayType array:
                var inflatedArray = new ArrayType(InflateType(module, array.ElementType, context));
                // A new ArrayType starts with one default dimension. It is cleared so the copied
                // dimensions keep the original rank and bounds instead of gaining an extra one.
                inflatedArray.Dimensions.Clear();
                foreach (var dimension in array.Dimensions) inflatedArray.Dimensions.Add(dimension);
                return inflatedArray;
            case ByReferenceType byref:
                return new ByReferenceType(InflateType(module, byref.ElementType, context));
            case PointerType pointer:
                return new PointerType(InflateType(module, pointer.ElementType, context));
            case PinnedType pinned:
                return new PinnedType(InflateType(module, pinned.ElementType, context));
            case SentinelType sentinel:
                return new SentinelType(InflateType(module, sentinel.ElementType, context));
            case RequiredModifierType requiredModifier:
                return new RequiredModifierType(
                    module.ImportReference(requiredModifier.ModifierType),
                    InflateType(module, requiredModifier.ElementType, context));
            case OptionalModifierType optionalModifier:
                return new OptionalModifierType(
                    module.ImportReference(optionalModifier.ModifierType),
                    InflateType(module, optionalModifier.ElementType, context));
            case FunctionPointerType functionPointer:
                var inflatedPointer = new FunctionPointerType() {
                    ReturnType = InflateType(module, functionPointer.ReturnType, context),
                    HasThis = functionPointer.HasThis,
                    ExplicitThis = functionPointer.ExplicitThis,
                    CallingConvention = functionPointer.CallingConvention,
                };
                foreach (var p in functionPointer.Parameters) {
                    inflatedPointer.Parameters.Add(new ParameterDefinition(InflateType(module, p.ParameterType, context)));
                }
                return inflatedPointer;
            // Must stay after the specific cases, since every one of them except GenericParameter
            // is itself a TypeSpecification. Only kinds not listed above reach this throw.
            case TypeSpecification:
                throw new NotSupportedException($"Unsupported type specification: {type}");
            default:
                // Plain, non-generic references only need importing into the target module.
                return module.ImportReference(type);
        }
    }

    // Walks the type, its interfaces and its base-type chain through the Cecil model looking for `interfaceType`,
    // falling back to reflection for types that cannot be resolved.
    private static bool ImplementsInterface(TypeReference type, Type interfaceType) {
        return ImplementsInterface(type, interfaceType, new HashSet<TypeDefinition>());
    }

    /// <summary>
    /// The visited set stops cycles and repeat walks when one interface is reached by several
    /// paths. A revisit answers false because its first visit already searched it.
    /// </summary>
    private static bool ImplementsInterface(TypeReference type, Type interfaceType, HashSet<TypeDefinition> visited) {
        var def = type.SafeResolve();
        // An unresolvable type falls back to reflection, comparing by identity after a lookup by
        // name, as in the reflection overload.
        if (def is null)
            return ReflectionHelper.ResolveReflection(type).GetInterface(interfaceType.FullName!) == interfaceType;

        if (!visited.Add(def)) return false;

        foreach (var iface in def.Interfaces) {
            // Each interface is checked itself and then recursively, so inherited interfaces
            // count. For example, an awaiter listing only ICriticalNotifyCompletion also counts
            // for INotifyCompletion.
            if (iface.InterfaceType.Is(interfaceType) || ImplementsInterface(iface.InterfaceType, interfaceType, visited))
                return true;
        }

        return def.BaseType is { } baseType && ImplementsInterface(baseType, interfaceType, visited);
    }

    /// <summary>
    /// Emits the IL necessary for awaiting an awaitable type using the runtime async feature.
    /// </summary>
    /// <param name="il">The <see cref="ILProcessor"/> to write the awaiter IL to.</param>
    /// <param name="awaitableType">
    /// The type that is awaitable; that is, that is either a well-known type (and thus may be emitted directly using <see cref="AsyncHelpers.Await(Task)"/> or
    /// <see cref="AsyncHelpers.Await{T}(Task{T})"/>), or has a public nullary <c>GetAwaiter</c> method that returns a valid awaiter. A valid awaiter must have
    /// a public nullary <c>IsCompleted</c> property with getter that returns a <see cref="bool"/>, a public nullary <c>GetResult</c> method returning
    /// any type, and implement either <see cref="INotifyCompletion"/> or <see cref="ICriticalNotifyCompletion"/> in its type hierarchy.
    /// </param>
    public static void EmitAwait(ILProcessor il, TypeReference awaitableType) {
        // Imports the open generic method definition, then instantiates it with the given type
        // argument.
        static void EmitGenericCall(ILProcessor il, MethodInfo method, TypeReference genericArgument) {
            var module = il.Body.Method.Module;
            GenericInstanceMethod genericOverload = new(module.ImportReference(method));
            genericOverload.GenericArguments.Add(module.ImportReference(genericArgument));
            il.Emit(CilOpCodes.Call, genericOverload);
        }

        Helpers.ThrowIfArgumentNull(il);
        Helpers.ThrowIfArgumentNull(awaitableType);
        var holder = GetHolder();

        // For generic instances, compare the element type against the well-known generic definitions.
        var definition = awaitableType is GenericInstanceType gi
            ? gi.ElementType
            : awaitableType;

        // This also covers open generic definitions passed directly: their first generic parameter
        // becomes the type argument. A generic type that is none of the four well-known ones falls
        // through to the general path.
        if (awaitableType is GenericInstanceType or { HasGenericParameters: true }) {
            // All four well-known generic awaitables have exactly one type argument.
            var genericArg = (awaitableType as GenericInstanceType)?.GenericArguments[0] ?? awaitableType.GenericParameters[0];

            if (definition.Is(holder.T_TaskT)) {
                EmitGenericCall(il, holder.Await_TaskT, genericArg);
                return;
            } else if (definition.Is(holder.T_ValueTaskT)) {
                EmitGenericCall(il, holder.Await_ValueTaskT, genericArg);
                return;
            } else if (definition.Is(holder.T_ConfiguredTaskAwaitableT)) {
                EmitGenericCall(il, holder.Await_ConfiguredTaskAwaitableT, genericArg);
                return;
            } else if (definition.Is(holder.T_ConfiguredValueTaskAwaitableT)) {
                EmitGenericCall(il, holder.Await_ConfiguredValueTaskAwaitableT, genericArg);
                return;
            }
        } else {
            if (awaitableType.Is(holder.T_Task)) {
                il.Emit(CilOpCodes.Call, holder.Await_Task);
                return;
            } else if (awaitableType.Is(holder.T_ValueTask)) {
                il.Emit(CilOpCodes.Call, holder.Await_ValueTask);
                return;
            } else if (awaitableType.Is(holder.T_ConfiguredTaskAwaitable)) {
                il.Emit(CilOpCodes.Call, holder.Await_ConfiguredTaskAwaitable);
                return;
            } else if (awaitableType.Is(holder.T_ConfiguredValueTaskAwaitable)) {
                il.Emit(CilOpCodes.Call, holder.Await_ConfiguredValueTaskAwaitable);
                return;
            }
        }

        // Okay, we can't use the shortcut methods, let's do it ourselves
        // We can't constraint-check, so we may throw if the awaitable type turns out to not be awaitable.

        // The awaiter members are looked up through the Cecil model first, falling back to reflection.
        var module = il.Body.Method.Module;
        // The awaitable is imported so that locals and lookups refer to it from the module being
        // emitted into.
        var imported = module.ImportReference(awaitableType);

        // First, we need to find the `GetAwaiter` method
        if (!TryFindPublicInstanceMember(module, imported, "GetAwaiter", false, out var getAwaiter, out var awaiterType)) ThrowNotAwaitableType();
        // We then check for the `IsCompleted` property getter
        if (!TryFindPublicInstanceMember(module, awaiterType, "IsCompleted", true, out var isCompleted, out var isCompletedType) || !isCompletedType.Is(typeof(bool))) ThrowNotAwaitableType();
        // Finally, we need to find the `GetResult` method
        if (!TryFindPublicInstanceMember(module, awaiterType, "GetResult", false, out var getResult, out _)) ThrowNotAwaitableType();

        // Now that we've validated all of that, we can determine how to wait for the awaiter
        MethodInfo awaitAwaiter;
        // Same order as the reflection overload: the critical interface first, because it also
        // satisfies INotifyCompletion. The chosen method stays an open definition here and is
        // instantiated with the awaiter type below.
        if (ImplementsInterface(awaiterType, holder.T_ICriticalNotifyCompletion)) {
            awaitAwaiter = holder.UnsafeAwaitAwaiter;
        } else if (ImplementsInterface(awaiterType, holder.T_INotifyCompletion)) {
            awaitAwaiter = holder.AwaitAwaiter;
        } else {
            ThrowNotAwaitableType();
            // just to satisfy compiler flow-analysis
            awaitAwaiter = null!;
        }

        GenericInstanceMethod genericAwaitAwaiter = new(module.ImportReference(awaitAwaiter));
        // The awaiter type came back from TryFindPublicInstanceMember already imported and
        // inflated, so it is used as is.
        genericAwaitAwaiter.GenericArguments.Add(awaiterType);

        // If the awaitable is a value type, we save it to a local, then load its address

        // Then, we do the thing like the compiler does

        if (imported.IsValueType) {
            // The variable must be added to the body before any instruction refers to it.
            var awaitableLocal = new VariableDefinition(imported);
            il.Body.Variables.Add(awaitableLocal);
            il.Emit(CilOpCodes.Stloc, awaitableLocal);
            il.Emit(CilOpCodes.Ldloca, awaitableLocal);
        }

        var awaiterLocal = new VariableDefinition(awaiterType);
        il.Body.Variables.Add(awaiterLocal);
        il.Emit(CilOpCodes.Callvirt, getAwaiter);
        il.Emit(CilOpCodes.Stloc, awaiterLocal);

        // The Nop is created now but appended only after the await call, where it serves as the
        // branch target.
        var skipAwait = il.Create(CilOpCodes.Nop);

        // if (awaiter.IsCompleted) goto skip
        // Resolve the awaiter type to learn whether it is a value type, so that its address is loaded instead of its value.
        var awaiterIsValueType = awaiterType.SafeResolve()?.IsValueType ?? awaiterType.IsValueType;
        il.Emit(awaiterIsValueType ? CilOpCodes.Ldloca : CilOpCodes.Ldloc, awaiterLocal);
        il.Emit(CilOpCodes.Callvirt, isCompleted);
        il.Emit(CilOpCodes.Brtrue, skipAwait);

        // await awaiter
        il.Emit(CilOpCodes.Ldloc, awaiterLocal);
        il.Emit(CilOpCodes.Call, genericAwaitAwaiter);

        // skip:
        il.Append(skipAwait);

        // return awaiter.GetResult();
        il.Emit(awaiterIsValueType ? CilOpCodes.Ldloca : CilOpCodes.Ldloc, awaiterLocal);
        il.Emit(CilOpCodes.Callvirt, getResult);
    }

    [DoesNotReturn]
    private static void ThrowNotSupported() => throw new NotSupportedException("This runtime configuration does not support runtime async.");

    /// <summary>
    /// The parameter name matches the awaitableType parameter of both EmitAwait overloads.
    /// </summary>
    [DoesNotReturn]
    private static void ThrowNotAwaitableType() => throw new ArgumentException("Provided type is not awaitable", "awaitableType");

    /// <summary>
    /// Fills its fields by scanning AsyncHelpers' public static methods and matching on method name
    /// and parameter type name. Missing entries are caught by the checks at the end of the
    /// constructor.
    /// </summary>
    private sealed class ReflHolder {
        public readonly Type T_AsyncHelpers;

        public readonly Type T_Task;
        public readonly Type T_TaskT;
        public readonly Type T_ConfiguredTaskAwaitable;
        public readonly Type T_ConfiguredTaskAwaitableT;
        public readonly Type T_ValueTask;
        public readonly Type T_ValueTaskT;
        public readonly Type T_ConfiguredValueTaskAwaitable;
        public readonly Type T_ConfiguredValueTaskAwaitableT;

        public readonly Type T_INotifyCompletion;
        public readonly Type T_ICriticalNotifyCompletion;

        public readonly MethodInfo Await_Task;
        public readonly MethodInfo Await_TaskT;
        public readonly MethodInfo Await_ValueTask;
        public readonly MethodInfo Await_ValueTaskT;

        public readonly MethodInfo Await_ConfiguredTaskAwaitable;
        public readonly MethodInfo Await_ConfiguredValueTaskAwaitable;
        public readonly MethodInfo Await_ConfiguredTaskAwaitableT;
        public readonly MethodInfo Await_ConfiguredValueTaskAwaitableT;

        public readonly MethodInfo AwaitAwaiter;
        public readonly MethodInfo UnsafeAwaitAwaiter;

        public ReflHolder(Type t_AsyncHelpers) {
            T_AsyncHelpers = t_AsyncHelpers;

            // Method order does not matter. A later method that matches the same case overwrites
            // the earlier one.
            foreach (var method in T_AsyncHelpers.GetMethods(BindingFlags.Static | BindingFlags.Public)) {
                if (method.Name == nameof(AsyncHelpers.Await)) {
                    // Await has 2 categories: the generic forms, which have 1 generic parameter where the awaitable takes that parameter and the awaiter has a `TResult GetResult()` method,
                    // and the non generic forms, where the awaitable type takes no generic parameters and the awaiter has a `void GetResult` method.
                    if (method.ContainsGenericParameters) {
                        // The parameter is built on the method's own T, for example Task<T>.
                        // Taking its definition yields the open Task<> used for comparisons.
                        var awaitableType = method.GetParameters()[0].ParameterType;

                        // Matching is by simple name plus arity suffix only; the namespace is not
                        // checked.
                        switch (awaitableType.Name) {
                            case "Task`1":
                                // Task`1 [System.Runtime]System.Threading.Tasks.Task`1 is generic type definition
                                T_TaskT = awaitableType.GetGenericTypeDefinition();
                                Await_TaskT = method;
                                break;
                            case "ValueTask`1":
                                // ValueTask`1 [System.Runtime]System.Threading.Tasks.ValueTask`1 is generic type definition
                                T_ValueTaskT = awaitableType.GetGenericTypeDefinition();
                                Await_ValueTaskT = method;
                                break;
                            case "ConfiguredTaskAwaitable`1":
                                // ConfiguredTaskAwaitable`1 [System.Runtime]System.Runtime.CompilerServices.ConfiguredTaskAwaitable`1 is generic type definition
                                T_ConfiguredTaskAwaitableT = awaitableType.GetGenericTypeDefinition();
                                Await_ConfiguredTaskAwaitableT = method;
                                break;
                            case "ConfiguredValueTaskAwaitable`1":
                                // ConfiguredValueTaskAwaitable`1 [System.Runtime]System.Runtime.CompilerServices.ConfiguredValueTaskAwaitable`1 is generic type definition
                                T_ConfiguredValueTaskAwaitableT = awaitableType.GetGenericTypeDefinition();
                                Await_ConfiguredValueTaskAwaitableT = method;
                                break;

                            default:
                                MMDbgLog.Warning($"Unrecognized {nameof(AsyncHelpers)}.{nameof(AsyncHelpers.Await)} method: {method}");
                                break;
                        }
                    } else {
                        var awaitableType = method.GetParameters()[0].ParameterType;

                        switch (awaitableType.Name) {
                            case "Task":
                                // Task [System.Runtime]System.Threading.Tasks.Task is [System.Runtime]System.Threading.Tasks.Task
                                T_Task = awaitableType;
                                Await_Task = method;
                                break;
                            case "ValueTask":
                                // ValueTask [System.Runtime]System.Threading.Tasks.ValueTask is [System.Runtime]System.Threading.Tasks.ValueTask
                                T_ValueTask = awaitableType;
                                Await_ValueTask = method;
                                break;
                            case "ConfiguredTaskAwaitable":
                                // ConfiguredTaskAwaitable [System.Runtime]System.Runtime.CompilerServices.ConfiguredTaskAwaitable is [System.Runtime]System.Runtime.CompilerServices.ConfiguredTaskAwaitable
                                T_ConfiguredTaskAwaitable = awaitableType;
                                Await_ConfiguredTaskAwaitable = method;
                                break;
                            case "ConfiguredValueTaskAwaitable":
                                // ConfiguredValueTaskAwaitable [System.Runtime]System.Runtime.CompilerServices.ConfiguredValueTaskAwaitable is [System.Runtime]System.Runtime.CompilerServices.ConfiguredValueTaskAwaitable
                                T_ConfiguredValueTaskAwaitable = awaitableType;
                                Await_ConfiguredValueTaskAwaitable = method;
                                break;

                            default:
                                MMDbgLog.Warning($"Unrecognized {nameof(AsyncHelpers)}.{nameof(AsyncHelpers.Await)} method: {method}");
                                break;
                        }
                    }
                } else if (method.Name is nameof(AsyncHelpers.AwaitAwaiter) or nameof(AsyncHelpers.UnsafeAwaitAwaiter)) {
                    // Non-generic overloads do not fit the shape expected here, so they are logged
                    // and skipped.
                    if (!method.IsGenericMethodDefinition) {
                        MMDbgLog.Warning($"Unrecognized {nameof(AsyncHelpers)}.{nameof(AsyncHelpers.AwaitAwaiter)} method: {method}");
                        continue;
                    }

                    // The first constraint on the awaiter type parameter is taken as the
                    // notification interface that the method requires.
                    var notificationInterface = method.GetGenericArguments()[0].GetGenericParameterConstraints()[0];

                    if (method.Name == nameof(AsyncHelpers.AwaitAwaiter)) {
                        // signature:
                        // void AwaitAwaiter<TAwaiter>(TAwaiter awaiter) where TAwaiter : INotifyCompletion
                        T_INotifyCompletion = notificationInterface;
                        AwaitAwaiter = method;
                    } else {
                        // signature:
                        // void UnsafeAwaitAwaiter<TAwaiter>(TAwaiter awaiter) where TAwaiter : ICriticalNotifyCompletion
                        T_ICriticalNotifyCompletion = notificationInterface;
                        UnsafeAwaitAwaiter = method;
                    }
                }
            }

            // Any exception from these checks is caught by TryCreateHolder, which then leaves
            // runtime async unsupported.
            Helpers.Assert(T_Task is not null);
            Helpers.Assert(T_TaskT is not null);
            Helpers.Assert(T_ValueTask is not null);
            Helpers.Assert(T_ValueTaskT is not null);

            Helpers.Assert(T_ConfiguredTaskAwaitable is not null);
            Helpers.Assert(T_ConfiguredTaskAwaitableT is not null);
            Helpers.Assert(T_ConfiguredValueTaskAwaitable is not null);
            Helpers.Assert(T_ConfiguredValueTaskAwaitableT is not null);
            Helpers.Assert(T_INotifyCompletion is not null);
            Helpers.Assert(T_ICriticalNotifyCompletion is not null);

            Helpers.Assert(Await_Task is not null);
            Helpers.Assert(Await_TaskT is not null);
            Helpers.Assert(Await_ValueTask is not null);
            Helpers.Assert(Await_ValueTaskT is not null);

            Helpers.Assert(Await_ConfiguredTaskAwaitable is not null);
            Helpers.Assert(Await_ConfiguredTaskAwaitableT is not null);
            Helpers.Assert(Await_ConfiguredValueTaskAwaitable is not null);
            Helpers.Assert(Await_ConfiguredValueTaskAwaitableT is not null);
            Helpers.Assert(AwaitAwaiter is not null);
            Helpers.Assert(UnsafeAwaitAwaiter is not null);
        }
    }
}
