/*
 * Checks that RuntimeAsync.EmitAwait also works when the awaiting method is written with
 * Mono.Cecil instead of Reflection.Emit. Each test hands BuildAwaiting a callback that imports the
 * awaitable type into the new module. BuildAwaiting writes and loads an assembly with one AsyncIl
 * method that awaits its argument. The shared RuntimeAsyncTests.AssertSuspendsUntilCompleted then
 * checks that the call stays pending until the TaskCompletionSource is set. The cases cover Task
 * and Task<int>, a GetAwaiter inherited from a generic base, an awaitable from an in-memory
 * assembly, and a type with no GetAwaiter.
 */
using Mono.Cecil;
using MonoMod.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Xunit;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace RuntimeAsyncTests;

public class CecilEmitAwaitTests {
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AwaitsAWellKnownAwaitable(bool returnsResult) {
        var source = new TaskCompletionSource<int>();
        // The flag picks Task<int> or Task as both the parameter and the return type, so the void
        // case awaits source.Task as a plain Task and no result is checked.
        var method = BuildAwaiting(m => m.ImportReference(returnsResult ? typeof(Task<int>) : typeof(Task)), returnsResult);
        await RuntimeAsyncTests.AssertSuspendsUntilCompleted(method, source.Task, source, returnsResult);
    }

    [Fact]
    public async Task AwaitsAGenericAwaitableWithInheritedGetAwaiter() {
        var source = new TaskCompletionSource<int>();
        var awaitable = new DerivedAwaitable<int> { Source = source.Task };
        // DerivedAwaitable<int> declares no GetAwaiter of its own; the one it uses is declared on
        // AwaitableBase<int>.
        await RuntimeAsyncTests.AssertSuspendsUntilCompleted(BuildAwaiting(m => m.ImportReference(typeof(DerivedAwaitable<int>))), awaitable, source);
    }

    [Fact]
    public async Task AwaitsAnAwaitableFromAnAssemblyCecilCannotResolve() {
        // RemoteAwaitable<T> : DerivedAwaitable<T>, in an assembly that exists only in memory.
        var name = new AssemblyName("RemoteAwaitables");
        // The assembly is saved to a stream and loaded from bytes, so no file exists in any
        // directory Cecil's resolver searches.
        var builder = new PersistedAssemblyBuilder(name, typeof(object).Assembly);
        var remoteType = builder.DefineDynamicModule(name.Name!).DefineType("RemoteAwaitable", System.Reflection.TypeAttributes.Public);
        // The parent is DerivedAwaitable<T> closed over RemoteAwaitable's own T, so
        // RemoteAwaitable<int> gets its GetAwaiter two levels up, from AwaitableBase<int>.
        remoteType.SetParent(typeof(DerivedAwaitable<>).MakeGenericType(remoteType.DefineGenericParameters("T")));
        remoteType.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
        remoteType.CreateType();
        using var stream = new MemoryStream();
        builder.Save(stream);
        var remote = Assembly.Load(stream.ToArray());
        var awaitableType = remote.GetType("RemoteAwaitable")!.MakeGenericType(typeof(int));

        // The written assembly refers to the remote one, which the runtime cannot find on its own.
        ResolveEventHandler resolve = (_, e) => new AssemblyName(e.Name).Name == name.Name ? remote : null;
        AppDomain.CurrentDomain.AssemblyResolve += resolve;
        try {
            var source = new TaskCompletionSource<int>();
            // The cast works through that base chain and lets Source be set without reflection.
            var awaitable = (AwaitableBase<int>)Activator.CreateInstance(awaitableType)!;
            awaitable.Source = source.Task;
            await RuntimeAsyncTests.AssertSuspendsUntilCompleted(BuildAwaiting(m => m.ImportReference(awaitableType)), awaitable, source);
        } finally {
            // Removed in finally so the handler does not outlive this test, even when the
            // assertion fails.
            AppDomain.CurrentDomain.AssemblyResolve -= resolve;
        }
    }

    [Fact]
    public void RejectsATypeThatIsNotAwaitable()
        => Assert.Throws<ArgumentException>("awaitableType", () => BuildAwaiting(m => m.ImportReference(typeof(object))));

    /// <summary>
    /// Writes <c>static async Task[&lt;int&gt;] Await(awaitable a) => await a;</c> as a runtime async method
    /// with Cecil, then loads the written assembly.
    /// </summary>
    private static MethodInfo BuildAwaiting(Func<ModuleDefinition, TypeReference> awaitableType, bool returnsResult = true) {
        // A fresh GUID gives every written assembly its own name, so builds from different tests
        // never share one.
        var name = "CecilAwaiting" + Guid.NewGuid().ToString("N");
        var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll);
        var module = assembly.MainModule;
        // Lets Cecil resolve the awaitables declared in this test assembly.
        ((DefaultAssemblyResolver)module.AssemblyResolver).AddSearchDirectory(AppContext.BaseDirectory);

        // Abstract plus sealed makes the type a static class holding only the generated method.
        var type = new TypeDefinition("", "Awaiting", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, module.ImportReference(typeof(object)));
        module.Types.Add(type);
        var method = new MethodDefinition("Await", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.ImportReference(returnsResult ? typeof(Task<int>) : typeof(Task))) {
            ImplAttributes = (Mono.Cecil.MethodImplAttributes)RuntimeAsync.AsyncIl,
        };
        // The callback imports against this module, so the reference belongs to it and serves as
        // both the parameter type and the type EmitAwait inspects.
        var awaitable = awaitableType(module);
        method.Parameters.Add(new ParameterDefinition(awaitable));
        type.Methods.Add(method);

        var il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        RuntimeAsync.EmitAwait(il, awaitable);
        il.Emit(OpCodes.Ret);

        using var stream = new MemoryStream();
        assembly.Write(stream);
        // Loading from bytes lets the runtime resolve the written assembly's references itself,
        // including the remote one through the AssemblyResolve handler above.
        return Assembly.Load(stream.ToArray()).GetType("Awaiting")!.GetMethod("Await")!;
    }
}
