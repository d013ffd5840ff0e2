// Builds `static async Task<int> Twice(Task<int> value) => await value * 2;` as a runtime async
// method with System.Reflection.Emit, then runs it.
using MonoMod.Utils;
using System.Reflection;
using System.Reflection.Emit;

// Defines a static method whose implementation flags come from RuntimeAsync.AsyncIl, emits IL that
// loads the argument, awaits it through RuntimeAsync.EmitAwait, doubles the int and returns it,
// then calls the method with an unfinished task to show that the returned task stays pending until
// the value arrives.
var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Example"), AssemblyBuilderAccess.Run)
    .DefineDynamicModule("Example")
    .DefineType("Generated", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
var method = type.DefineMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, typeof(Task<int>), [typeof(Task<int>)]);
// The IL below ends with a bare int although the declared return type is Task<int>; this flag is
// what lets such a body be valid.
method.SetImplementationFlags((MethodImplAttributes)RuntimeAsync.AsyncIl);

var il = method.GetILGenerator();
il.Emit(OpCodes.Ldarg_0);
// Consumes the Task<int> on the stack and leaves its int result there for the multiply.
RuntimeAsync.EmitAwait(il, typeof(Task<int>));
il.Emit(OpCodes.Ldc_I4_2);
il.Emit(OpCodes.Mul);
il.Emit(OpCodes.Ret);

var twice = type.CreateType().GetMethod("Twice")!.CreateDelegate<Func<Task<int>, Task<int>>>();
var value = new TaskCompletionSource<int>();
var result = twice(value.Task);
Console.WriteLine($"Before the value is set, completed: {result.IsCompleted}");
// Completing the source resumes the method, so the printed result is 21 * 2 = 42.
value.SetResult(21);
Console.WriteLine($"Result: {await result}");
