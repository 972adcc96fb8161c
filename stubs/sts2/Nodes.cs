// Stand-in of the host game's nodes and spine binding (MegaCrit.Sts2.Core.Nodes.*, Bindings.MegaSpine),
// written from what the mod and the host example call; it is not the game. Spine clips are not drawn:
// setting or queueing one prints a line, and every clip lasts MegaAnimationState.ClipLength seconds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;

namespace MegaCrit.Sts2.Core.Bindings.MegaSpine
{
    public sealed class MegaTrackEntry
    {
        internal MegaTrackEntry(string name, bool loop) { Name = name; Loop = loop; }
        public string Name { get; }
        public bool Loop { get; }
        public float Duration { get; } = MegaAnimationState.ClipLength;
        internal double Start;
    }

    public sealed class MegaAnimationState
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly GodotObject _node;
        private readonly List<MegaTrackEntry> _queue = new();
        private MegaTrackEntry? _current;

        /// <summary>The length of every clip, in seconds; the host sets it.</summary>
        public static float ClipLength { get; set; } = 0.3f;

        internal MegaAnimationState(GodotObject node) { _node = node; }

        public MegaTrackEntry SetAnimation(string name, bool loop = true, int trackIndex = 0)
        {
            GD.Print($"spine {_node} set {name} loop={loop.ToString().ToLowerInvariant()}");
            _queue.Clear();
            _current = new MegaTrackEntry(name, loop) { Start = Clock.Elapsed.TotalSeconds };
            return _current;
        }

        public MegaTrackEntry AddAnimation(string name, float delay = 0f, bool loop = true, int trackIndex = 0)
        {
            GD.Print($"spine {_node} queue {name} loop={loop.ToString().ToLowerInvariant()}");
            var entry = new MegaTrackEntry(name, loop);
            if (_current == null) { entry.Start = Clock.Elapsed.TotalSeconds; _current = entry; }
            else _queue.Add(entry);
            return entry;
        }

        public MegaTrackEntry? GetCurrent(int trackIndex = 0)
        {
            while (_current != null && !_current.Loop && _queue.Count > 0
                   && Clock.Elapsed.TotalSeconds - _current.Start >= _current.Duration)
            {
                _queue[0].Start = _current.Start + _current.Duration;
                _current = _queue[0];
                _queue.RemoveAt(0);
            }
            return _current;
        }

        /// <summary>Nothing plays, or a looping clip plays with nothing queued behind it.</summary>
        public bool IsSettled => GetCurrent() is not { } c || (c.Loop && _queue.Count == 0);
    }

    /// <summary>Wraps a spine node; any clip name plays.</summary>
    public sealed class MegaSprite
    {
        private static readonly ConditionalWeakTable<GodotObject, MegaAnimationState> States = new();
        private readonly GodotObject _node;

        public MegaSprite(GodotObject node) { _node = node; }

        public MegaAnimationState GetAnimationState() => States.GetValue(_node, n => new MegaAnimationState(n));
        public bool HasAnimation(string name) => !string.IsNullOrWhiteSpace(name);
        public MegaTrackEntry SetAnimation(string name, bool loop = true, int trackIndex = 0) => GetAnimationState().SetAnimation(name, loop, trackIndex);
        public MegaTrackEntry AddAnimation(string name, float delay = 0f, bool loop = true, int trackIndex = 0) => GetAnimationState().AddAnimation(name, delay, loop, trackIndex);
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    public class NCreature : Node2D
    {
        public NCreature(Creature entity)
        {
            Entity = entity;
            Name = entity.Name;
            AddChild(Visuals);
            AddChild(Hitbox);
            SpineAnimation = new MegaSprite(Visuals);
        }

        public Creature Entity { get; }
        public Node2D Visuals { get; } = new() { Name = "Visuals" };
        public Control Hitbox { get; } = new() { Name = "Hitbox", Position = new Vector2(-80f, -300f), Size = new Vector2(160f, 300f) };
        public MegaSprite SpineAnimation { get; }
        public bool HasSpineAnimation => true;
        public Vector2 VfxSpawnPosition => Visuals.GlobalPosition + new Vector2(0f, -150f);

        public float GetCurrentAnimationLength() => SpineAnimation.GetAnimationState().GetCurrent()?.Duration ?? 0f;
    }

    public class NCardPlay : Node
    {
        public NHandCardHolder? Holder { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelPlayCard() => Holder?.DoCardHoverEffects(false);
    }

    public class NMouseCardPlay : NCardPlay
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }

    public class NControllerCardPlay : NCardPlay
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Input(InputEvent inputEvent)
        {
            if (inputEvent is InputEventAction { Pressed: true } action && action.Action == ControllerInput.MegaInput.cancel)
                CancelPlayCard();
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    using MegaCrit.Sts2.Core.Nodes.Combat;

    public class NCombatRoom : Control
    {
        private readonly List<NCreature> _creatureNodes = new();

        public NCombatRoom()
        {
            Name = "CombatRoom";
            AddChild(BackCombatVfxContainer);
            AddChild(SceneContainer);
            AddChild(CombatVfxContainer);
        }

        public static NCombatRoom? Instance { get; private set; }
        public Node2D BackCombatVfxContainer { get; } = new() { Name = "BackCombatVfxContainer" };
        public Node2D SceneContainer { get; } = new() { Name = "SceneContainer" };
        public Node2D CombatVfxContainer { get; } = new() { Name = "CombatVfxContainer" };
        public IReadOnlyList<NCreature> CreatureNodes => _creatureNodes;

        public override void _EnterTree() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCreature(Creature creature)
        {
            var node = new NCreature(creature);
            _creatureNodes.Add(node);
            SceneContainer.AddChild(node);
        }

        public NCreature? GetCreatureNode(Creature? creature) => _creatureNodes.Find(n => n.Entity == creature);

        /// <summary>Players from the left, 250 px apart (closer together when centred); each pet 150 px before its owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PositionPlayersAndPets(List<NCreature> creatureNodes, float scaling, bool fullyCenterPlayers)
        {
            var x = fullyCenterPlayers ? -250f : -500f;
            foreach (var node in creatureNodes)
            {
                if (!node.Entity.IsPlayer) continue;
                node.Position = new Vector2(x * scaling, 0f);
                x += 250f;
            }
            foreach (var node in creatureNodes)
            {
                var owner = node.Entity.PetOwner == null ? null : GetCreatureNode(node.Entity.PetOwner.Creature);
                if (owner != null) node.Position = owner.Position + new Vector2(150f * scaling, 0f);
            }
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Cards
{
    public class NCard : Control
    {
        public CardModel? Model { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Cards.Holders
{
    public class NHandCardHolder : Control
    {
        public NHandCardHolder(CardModel card)
        {
            CardNode = new NCard { Name = "Card", Model = card };
            Name = card.Id.Entry;
            AddChild(CardNode);
        }

        public NCard CardNode { get; }
        public CardModel? CardModel => CardNode.Model;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFocus() => GrabFocus();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnfocus() => ReleaseFocus();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMousePressed(InputEvent inputEvent) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoCardHoverEffects(bool isHovered) => Scale = isHovered ? new Vector2(1.2f, 1.2f) : Vector2.One;
    }
}

namespace MegaCrit.Sts2.Core.Nodes.CommonUi
{
    public class NControllerManager : Node
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Process(double delta) { }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Settings
{
    public class NSettingsScreen : Control
    {
        public NSettingsScreen() { Name = "SettingsScreen"; }

        public void OpenSubmenu() => OnSubmenuOpened();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSubmenuOpened() { }
    }
}
