/*
 * The first time a targeted player creature is added to the combat room, every registered XCskin
 * VFX scene is loaded once. Each scene is instantiated nearly invisible, started on an animation,
 * and then freed. Spawning is spread two scenes per frame, and the instances are freed one frame
 * after the last batch. _warmed is never reset, so this runs at most once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using ObraTra.Mechanics.Animation;

namespace ObraTra.Mechanics.Visual;

[HarmonyPatch(typeof(NCombatRoom), nameof(NCombatRoom.AddCreature))]
public static class XCskinVfxWarmupPatch
{
	private static int _warmed;

	[HarmonyPostfix]
	public static void Postfix(Creature creature)
	{
		if (creature == null || !creature.IsPlayer) return;
		if (creature.Player == null || !XCskinTarget.IsTarget(creature.Player)) return;
		// Claims the one-time flag only after the player checks pass, so non-target creatures do
		// not use it up.
		if (System.Threading.Interlocked.Exchange(ref _warmed, 1) != 0) return;
		var room = NCombatRoom.Instance;
		if (room == null) return;
		TaskHelper.RunSafely(WarmupAsync(room));
	}

	private static async Task WarmupAsync(NCombatRoom room)
	{
		var sw = Stopwatch.StartNew();
		Node parent = room.BackCombatVfxContainer;
		// Falls back to the room itself when the back VFX container is missing or freed.
		if (parent == null || !GodotObject.IsInstanceValid(parent)) parent = room;

		// Removes duplicate paths regardless of case, so each scene is spawned only once.
		var scenePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var sp in XCskinActionVfxRegistry.EnumerateAllScenePaths())
			if (!string.IsNullOrWhiteSpace(sp)) scenePaths.Add(sp);
		if (scenePaths.Count == 0) return;

		Log.Info("[XCskin_skin00] Vfx warmup start. scenes=" + scenePaths.Count, 2);

		var spawned = new List<Node>(scenePaths.Count);
		int batch = 0;
		foreach (var scenePath in scenePaths)
		{
			var node = WarmupOne(scenePath, parent);
			if (node != null) spawned.Add(node);
			// Yields a frame after every second spawn to spread the loading cost.
			if (++batch >= 2)
			{
				batch = 0;
				await room.ToSignal(room.GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}
		// One more frame before freeing, so the last batch also gets processed.
		await room.ToSignal(room.GetTree(), SceneTree.SignalName.ProcessFrame);
		for (int i = 0; i < spawned.Count; i++)
		{
			try { spawned[i].QueueFreeSafely(); } catch { }
		}
		Log.Info("[XCskin_skin00] Vfx warmup done. ms=" + sw.ElapsedMilliseconds, 2);
	}

	private static readonly string[] AnimCandidates = new string[] { "animation", "eff_f", "eff_b" };

	/// <summary>
	/// Returns null when loading or instantiating fails. Otherwise it returns the node even if
	/// setup threw, so it is still freed.
	/// </summary>
	private static Node? WarmupOne(string scenePath, Node parent)
	{
		PackedScene? scene;
		// Reuse mode keeps the loaded scene in Godot's resource cache.
		try { scene = ResourceLoader.Load<PackedScene>(scenePath, null, ResourceLoader.CacheMode.Reuse); }
		catch { return null; }
		if (scene == null) return null;

		Node2D? node;
		try { node = scene.Instantiate<Node2D>(); }
		catch { return null; }
		if (node == null || !GodotObject.IsInstanceValid(node)) return null;

		try
		{
			parent.AddChildSafely(node);
			node.GlobalPosition = new Vector2(200f, 200f);
			var c = node.Modulate; c.A = 0.001f; node.Modulate = c;
			TryPlayAny(node);
		}
		catch { }
		return node;
	}

	private static void TryPlayAny(Node node)
	{
		try
		{
			var ms = new MegaSprite(node);
			var state = ms.GetAnimationState();
			// Only the first candidate found, in array order, is started.
			for (int i = 0; i < AnimCandidates.Length; i++)
			{
				var name = AnimCandidates[i];
				if (!ms.HasAnimation(name)) continue;
				state.SetAnimation(name, false, 0);
				return;
			}
		}
		catch { }
	}
}
