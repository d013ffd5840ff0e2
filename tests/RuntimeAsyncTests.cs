/*
 * Checks RuntimeAsync against the running runtime. One test compares each exposed type and Await
 * method with what reflection finds on the task types and AsyncHelpers. The EmitAwait theory uses
 * Reflection.Emit to build a runtime async method that awaits one kind of awaitable, all wrapping
 * a single TaskCompletionSource. AssertSuspendsUntilCompleted, shared with the Cecil tests, then
 * checks that the call is pending until the source completes with 42. The custom awaitables at the
 * end all forward to the wrapped task's TaskAwaiter and differ in being a struct or a class, in
 * critical or plain notification, and in where GetAwaiter is declared.
 */
using MonoMod.Utils;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace RuntimeAsyncTests;

public class RuntimeAsyncTests {
    [Fact]
    public void IsSupportedOnThisRuntime() => Assert.True(RuntimeAsync.IsSupported);

    [Fact]
    public void WellKnownLookupsAreTheRuntimesTypesAndAsyncHelpersMethods() {
        Assert.Equal(typeof(Task), RuntimeAsync.Task);
        Assert.Equal(typeof(Task<>), RuntimeAsync.TaskT);
        Assert.Equal(typeof(ValueTask), RuntimeAsync.ValueTask);
        Assert.Equal(typeof(ValueTask<>), RuntimeAsync.ValueTaskT);
        Assert.Equal(typeof(ConfiguredTaskAwaitable), RuntimeAsync.ConfiguredTaskAwaitable);
        Assert.Equal(typeof(ConfiguredTaskAwaitable<>), RuntimeAsync.ConfiguredTaskAwaitableT);
        Assert.Equal(typeof(ConfiguredValueTaskAwaitable), RuntimeAsync.ConfiguredValueTaskAwaitable);
        Assert.Equal(typeof(ConfiguredValueTaskAwaitable<>), RuntimeAsync.ConfiguredValueTaskAwaitableT);
        Assert.Equal(typeof(INotifyCompletion), RuntimeAsync.INotifyCompletion);
        Assert.Equal(typeof(ICriticalNotifyCompletion), RuntimeAsync.ICriticalNotifyCompletion);

        // An open definition such as Task<> matches no parameter directly, so the
        // one-type-parameter overload is looked up with Task<T> built from a generic method
        // parameter; closed types use the non-generic overload.
        static MethodInfo? Await(Type awaitable) => awaitable.IsGenericTypeDefinition
            ? typeof(AsyncHelpers).GetMethod(nameof(AsyncHelpers.Await), 1, [awaitable.MakeGenericType(Type.MakeGenericMethodParameter(0))])
            : typeof(AsyncHelpers).GetMethod(nameof(AsyncHelpers.Await), 0, [awaitable]);
        Assert.Equal(Await(typeof(Task)), RuntimeAsync.AwaitTask);
        Assert.Equal(Await(typeof(Task<>)), RuntimeAsync.AwaitTaskT);
        Assert.Equal(Await(typeof(ValueTask)), RuntimeAsync.AwaitValueTask);
        Assert.Equal(Await(typeof(ValueTask<>)), RuntimeAsync.AwaitValueTaskT);
        Assert.Equal(Await(typeof(ConfiguredTaskAwaitable)), RuntimeAsync.AwaitConfiguredTaskAwaitable);
        Assert.Equal(Await(typeof(ConfiguredTaskAwaitable<>)), RuntimeAsync.AwaitConfiguredTaskAwaitableT);
        Assert.Equal(Await(typeof(ConfiguredValueTaskAwaitable)), RuntimeAsync.AwaitConfiguredValueTaskAwaitable);
        Assert.Equal(Await(typeof(ConfiguredValueTaskAwaitable<>)), RuntimeAsync.AwaitConfiguredValueTaskAwaitableT);
        // These are looked up by name alone, which only succeeds while each has a single overload.
        Assert.Equal(typeof(AsyncHelpers).GetMethod(nameof(AsyncHelpers.AwaitAwaiter)), RuntimeAsync.AwaitAwaiter);
        Assert.Equal(typeof(AsyncHelpers).GetMethod(nameof(AsyncHelpers.UnsafeAwaitAwaiter)), RuntimeAsync.UnsafeAwaitAwaiter);
    }

    [Theory]
    [InlineData(typeof(Task), true)]
    [InlineData(typeof(Task<int>), true)]
    [InlineData(typeof(ValueTask), true)]
    [InlineData(typeof(ValueTask<string>), true)]
    [InlineData(typeof(ValueTask<>), true)]
    [InlineData(typeof(ConfiguredTaskAwaitable), false)]
    [InlineData(typeof(ConfiguredValueTaskAwaitable<int>), false)]
    [InlineData(typeof(int), false)]
    public void IsSupportedReturnTypeAcceptsOnlyTasksAndValueTasks(Type type, bool expected)
        => Assert.Equal(expected, RuntimeAsync.IsSupportedReturnType(type));

    [Fact]
    public void IsSupportedReturnTypeRejectsNull()
        => Assert.Throws<ArgumentNullException>("type", () => RuntimeAsync.IsSupportedReturnType(null!));

    [Theory]
    [InlineData(typeof(Task))]
    [InlineData(typeof(Task<int>))]
    [InlineData(typeof(ValueTask))]
    [InlineData(typeof(ValueTask<int>))]
    [InlineData(typeof(ConfiguredTaskAwaitable))]
    [InlineData(typeof(ConfiguredTaskAwaitable<int>))]
    [InlineData(typeof(ConfiguredValueTaskAwaitable))]
    [InlineData(typeof(ConfiguredValueTaskAwaitable<int>))]
    [InlineData(typeof(StructAwaitable))]
    [InlineData(typeof(ClassAwaitable))]
    public async Task EmitAwaitWithILGeneratorSuspendsUntilTheAwaitableCompletes(Type awaitableType) {
        var source = new TaskCompletionSource<int>();
        var task = source.Task;
        // Generic types are matched by their metadata names such as "ValueTask`1"; Task and
        // Task<int> fall through to the task itself, which serves for both.
        object awaitable = awaitableType.Name switch {
            "ValueTask" => new ValueTask(task),
            "ValueTask`1" => new ValueTask<int>(task),
            "ConfiguredTaskAwaitable" => ((Task)task).ConfigureAwait(true),
            "ConfiguredTaskAwaitable`1" => task.ConfigureAwait(true),
            "ConfiguredValueTaskAwaitable" => new ValueTask(task).ConfigureAwait(true),
            "ConfiguredValueTaskAwaitable`1" => new ValueTask<int>(task).ConfigureAwait(true),
            nameof(StructAwaitable) => new StructAwaitable(task),
            nameof(ClassAwaitable) => new ClassAwaitable { Source = task },
            _ => task,
        };
        // The result flag comes from GetAwaiter().GetResult(): for example Task's awaiter returns
        // void, giving false, while Task<int> and ClassAwaitable return int, giving true.
        var returnsResult = awaitableType.GetMethod("GetAwaiter")!.ReturnType.GetMethod("GetResult")!.ReturnType != typeof(void);
        await AssertSuspendsUntilCompleted(BuildAwaiting(awaitableType, returnsResult), awaitable, source, returnsResult);
    }

    [Fact]
    public void EmitAwaitWithILGeneratorRejectsATypeThatIsNotAwaitable()
        => Assert.Throws<ArgumentException>("awaitableType", () => BuildAwaiting(typeof(object), false));

    /// <summary>
    /// Builds <c>static async Task[&lt;int&gt;] Await(awaitableType awaitable) => await awaitable;</c> as a runtime async method.
    /// </summary>
    private static MethodInfo BuildAwaiting(Type awaitableType, bool returnsResult) {
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Emitted"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Emitted")
            .DefineType("Awaiting", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var method = type.DefineMethod("Await", MethodAttributes.Public | MethodAttributes.Static, returnsResult ? typeof(Task<int>) : typeof(Task), [awaitableType]);
        // Makes the body below, which returns the awaited value itself, valid for a method
        // declared to return a task.
        method.SetImplementationFlags((MethodImplAttributes)RuntimeAsync.AsyncIl);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // Leaves the awaited int on the stack, or nothing for void awaiters, so ret returns it as
        // the task's result.
        RuntimeAsync.EmitAwait(il, awaitableType);
        il.Emit(OpCodes.Ret);
        return type.CreateType().GetMethod("Await")!;
    }

    internal static async Task AssertSuspendsUntilCompleted(MethodInfo method, object awaitable, TaskCompletionSource<int> source, bool returnsResult = true) {
        // The source is not yet set, so a pending task shows that the method suspended at the
        // await instead of running to its end.
        var task = (Task)method.Invoke(null, [awaitable])!;
        Assert.False(task.IsCompleted);
        // Every awaitable wraps this source's task, so this completion resumes the suspended
        // method.
        source.SetResult(42);
        // The timeout turns a continuation that never runs into a TimeoutException instead of a
        // hang.
        await task.WaitAsync(TimeSpan.FromSeconds(10));
        // Only the Task<int> form carries a result to compare.
        if (returnsResult) Assert.Equal(42, ((Task<int>)task).Result);
    }
}

// Custom awaitables that complete with the task they wrap.

public readonly struct StructAwaitable(Task<int> source) {
    /// <summary>
    /// A struct awaitable whose awaiter supports critical notification through CriticalAwaiter.
    /// </summary>
    public CriticalAwaiter<int> GetAwaiter() => new(source.GetAwaiter());
}

public class ClassAwaitable {
    /// <summary>
    /// Must be set before awaiting, since GetAwaiter reads it directly.
    /// </summary>
    public Task<int> Source = null!;
    public ClassAwaiter GetAwaiter() => new(Source.GetAwaiter());
}

/// <summary>
/// A class awaiter offering only OnCompleted, with no UnsafeOnCompleted.
/// </summary>
public class ClassAwaiter(TaskAwaiter<int> inner) : INotifyCompletion {
    public bool IsCompleted => inner.IsCompleted;
    public int GetResult() => inner.GetResult();
    public void OnCompleted(Action continuation) => inner.OnCompleted(continuation);
}

/// <summary>
/// Adds nothing beyond ICriticalNotifyCompletion.
/// </summary>
public interface ICriticalAwaiter : ICriticalNotifyCompletion;

/// <summary>
/// A struct awaiter that forwards every member to the wrapped TaskAwaiter, including
/// UnsafeOnCompleted.
/// </summary>
public readonly struct CriticalAwaiter<T>(TaskAwaiter<T> inner) : ICriticalAwaiter {
    public bool IsCompleted => inner.IsCompleted;
    public T GetResult() => inner.GetResult();
    public void OnCompleted(Action continuation) => inner.OnCompleted(continuation);
    public void UnsafeOnCompleted(Action continuation) => inner.UnsafeOnCompleted(continuation);
}

/// <summary>
/// Declares GetAwaiter on the base, so derived awaitables have none of their own.
/// </summary>
public class AwaitableBase<T> {
    public Task<T> Source = null!;
    public CriticalAwaiter<T> GetAwaiter() => new(Source.GetAwaiter());
}

/// <summary>
/// Declares no members and takes Source and GetAwaiter from AwaitableBase&lt;T&gt;.
/// </summary>
public class DerivedAwaitable<T> : AwaitableBase<T>;
