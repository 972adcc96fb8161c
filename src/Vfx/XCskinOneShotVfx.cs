/*
 * Puts one instance of an effect scene under a parent at a global position, plays a named spine
 * clip on it once without looping, and frees the instance when the clip ends. The scene comes from
 * the resource cache. FreeAfter waits on a scene-tree timer in a task that is started and not
 * awaited, so PlaySpineOneShot returns at once. Errors while loading or playing are logged.
 */
using System;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;

namespace ObraTra.Mechanics.Vfx;

/// <summary>
/// Plays one clip of an effect scene once at a global position, then frees the instance.
/// </summary>
public static class XCskinOneShotVfx
{
    public static void PlaySpineOneShot(string scenePath, string anim, Node parent, Vector2 globalPos, int? z, float? uniformScale)
    {
        // An empty path, or a null or freed parent, plays nothing.
        if (string.IsNullOrWhiteSpace(scenePath) || parent == null || !GodotObject.IsInstanceValid(parent))
            return;

        try
        {
            var node = ResourceLoader.Load<PackedScene>(scenePath, null, ResourceLoader.CacheMode.Reuse)?.Instantiate<Node2D>();
            if (node == null)
                return;

            parent.AddChildSafely(node);
            node.GlobalPosition = globalPos;
            // Z index and scale are set only when given. The scale is the same on both axes.
            if (z.HasValue)
                node.ZIndex = z.Value;
            if (uniformScale.HasValue)
                node.Scale = new Vector2(uniformScale.Value, uniformScale.Value);

            var sprite = new MegaSprite(node);
            // A scene without the clip is freed at once and shows nothing.
            if (!sprite.HasAnimation(anim))
            {
                node.QueueFreeSafely();
                return;
            }

            var entry = sprite.GetAnimationState().SetAnimation(anim, false, 0);
            TaskHelper.RunSafely(FreeAfter(node, entry.Duration));
        }
        catch (Exception e)
        {
            Log.Warn($"[XCskin_skin00] OneShot failed: {scenePath} {e.GetType().Name}: {e.Message}");
        }
    }

    private static async Task FreeAfter(Node node, float seconds)
    {
        // Waits at least 0.05 s, so a clip of length 0 is still freed after 0.05 s.
        await node.ToSignal(node.GetTree().CreateTimer(Mathf.Max(seconds, 0.05f)), SceneTreeTimer.SignalName.Timeout);
        node.QueueFreeSafely();
    }
}
