using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Logging;

namespace ObraTra.Mechanics.Perf;

/// <summary>
/// Compiles the mod's own methods ahead of the first card play, so that it does not stall on the JIT.
/// </summary>
public static class XCskinJitWarmup
{
    public static void Warmup()
    {
        var sw = Stopwatch.StartNew();
        var count = 0;
        const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic
                                 | BindingFlags.Static | BindingFlags.Instance;
        foreach (var type in typeof(XCskinJitWarmup).Assembly.GetTypes())
        {
            if (type.ContainsGenericParameters)
                continue;
            foreach (var method in type.GetMethods(all))
            {
                if (method.IsAbstract || method.ContainsGenericParameters)
                    continue;
                try
                {
                    RuntimeHelpers.PrepareMethod(method.MethodHandle);
                    count++;
                }
                catch
                {
                    // A method that can't be prepared ahead is compiled on first call as usual.
                }
            }
        }
        Log.Info($"[XCskin_skin00] JIT warmup done. methods={count} ms={sw.ElapsedMilliseconds}", 2);
    }
}
