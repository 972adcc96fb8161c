using System;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models.Cards;

namespace ObraTra.Mechanics.Bugfix;

/// <summary>
/// Wraps the task returned by BlightStrike.OnPlay so that a fault inside it is
/// swallowed instead of breaking the combat flow. The first fault is logged once.
/// </summary>
[HarmonyPatch(typeof(BlightStrike), nameof(BlightStrike.OnPlay))]
public static class XCskinBlightStrikeSafeOnPlayPatch
{
    /// <summary>
    /// 0 until the first fault is logged, then 1. Interlocked makes the log one-time even when
    /// faults happen on several threads.
    /// </summary>
    private static int _loggedOnce;

    /// <summary>
    /// A null task from OnPlay is left as it is. Otherwise callers get a wrapper that always
    /// completes successfully, even if the original faulted.
    /// </summary>
    public static void Postfix(ref Task __result)
    {
        if (__result == null)
        {
            return;
        }

        __result = WrapTask(__result);
    }

    private static async Task WrapTask(Task task)
    {
        try
        {
            // ConfigureAwait(false) lets the wrapper's continuation skip capturing the
            // synchronization context.
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _loggedOnce, 1) == 0)
            {
                // Only the exception type name is logged; later faults are swallowed without any
                // log.
                Log.Warn($"[XCskin_skin00] BlightStrike.OnPlay faulted; suppressed to avoid softlock. ex={ex.GetType().Name}");
            }
        }
    }
}
