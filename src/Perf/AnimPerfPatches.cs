/*
 * Times each CreatureCmd.TriggerAnim call through Harmony, but only while ChaosPerf is enabled.
 * The prefix marks the trigger name and passes a start value to the postfix through Harmony's
 * __state. The postfix hands that value to ChaosPerf.LogIfSlow with a lazily built message naming
 * player or enemy, the trigger and the wait time.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;

namespace ObraTra.Mechanics.Perf;

public static class AnimPerfPatches
{
    [HarmonyPatch(typeof(CreatureCmd), nameof(CreatureCmd.TriggerAnim))]
    private static class CreatureCmd_TriggerAnim
    {
        [HarmonyPrefix]
        private static void Prefix(Creature creature, string triggerName, float waitTime, ref long __state)
        {
            if (!ChaosPerf.Enabled)
            {
                // A zero state means nothing was started, so the postfix skips logging even if
                // ChaosPerf becomes enabled before the call ends.
                __state = 0;
                return;
            }

            ChaosPerf.Mark($"TriggerAnim {triggerName}");
            __state = ChaosPerf.Start();
        }

        [HarmonyPostfix]
        private static void Postfix(Creature creature, string triggerName, float waitTime,
            long __state, System.Threading.Tasks.Task __result)
        {
            if (!ChaosPerf.Enabled || __state == 0)
                return;

            // The side label is computed here, outside the lambda, so the message closure only
            // captures strings and numbers.
            string who = creature.IsPlayer ? "player" : "enemy";
            ChaosPerf.LogIfSlow(__state,
                () => $"Anim CreatureCmd.TriggerAnim who={who} trigger={triggerName} wait={waitTime}", 1);
        }
    }
}
