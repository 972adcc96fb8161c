// Stand-in of the host game's model, commands and hooks (namespaces MegaCrit.Sts2.Core.*), written from
// what the mod and the host example call; it is not the game. Patched methods keep the parameter names
// that the mod's patches bind to and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Modding
{
    /// <summary>Marks the mod's start class; the game calls the named static method when it loads the mod.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInitializerAttribute : Attribute
    {
        public ModInitializerAttribute(string initializerMethod) { InitializerMethod = initializerMethod; }
        public string InitializerMethod { get; }
    }
}

namespace MegaCrit.Sts2.Core.Logging
{
    public static class Log
    {
        public static void Info(string message, int depth = 0) => GD.Print("[INFO] " + message);
        public static void Warn(string message, int depth = 0) => GD.Print("[WARN] " + message);
        public static void Error(string message, int depth = 0) => GD.Print("[ERROR] " + message);
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class TaskHelper
    {
        public static async void RunSafely(Task task)
        {
            try { await task; }
            catch (Exception ex) { Log.Error("Task failed: " + ex); }
        }
    }

    public static class NodeExtensions
    {
        public static void AddChildSafely(this Node parent, Node child)
        {
            if (GodotObject.IsInstanceValid(parent)) parent.AddChild(child);
        }

        public static void QueueFreeSafely(this Node node)
        {
            if (GodotObject.IsInstanceValid(node)) node.QueueFree();
        }
    }
}

namespace MegaCrit.Sts2.Core.ValueProps
{
    [Flags]
    public enum ValueProp { None = 0, Move = 1 }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public interface IRunState
    {
        IReadOnlyList<Player> Players { get; }
    }

    public sealed class RunState : IRunState
    {
        public RunState(params Player[] players) { Players = players; }
        public IReadOnlyList<Player> Players { get; }
    }
}

namespace MegaCrit.Sts2.Core.Combat
{
    public sealed class CombatState
    {
        public CombatState(IRunState runState) { RunState = runState; }
        public IRunState RunState { get; }
    }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public enum RoomType { Monster, RestSite }

    public abstract class AbstractRoom
    {
        public abstract RoomType RoomType { get; }
    }

    public sealed class CombatRoom : AbstractRoom
    {
        public override RoomType RoomType => RoomType.Monster;
    }

    public sealed class RestSiteRoom : AbstractRoom
    {
        public override RoomType RoomType => RoomType.RestSite;
    }
}

namespace MegaCrit.Sts2.Core.Models
{
    public sealed class ModelId
    {
        public ModelId(string entry) { Entry = entry; }
        public string Entry { get; }
    }

    public abstract class CharacterModel
    {
        public virtual float CastAnimDelay => 0.5f;
        public virtual float AttackAnimDelay => 0.3f;
    }

    public abstract class MonsterModel { }

    public class CardModel
    {
        private readonly List<CardTag> _tags;

        public CardModel(string id, CardType type, Player owner, params CardTag[] tags)
        {
            Id = new ModelId(id);
            Type = type;
            Owner = owner;
            _tags = tags.ToList();
        }

        public ModelId Id { get; }
        public CardType Type { get; }
        public IEnumerable<CardTag> Tags => _tags;
        public Player Owner { get; }

        /// <summary>An attack runs the attack step (Osty attacks for OstyAttack cards); others trigger Cast.</summary>
        public virtual async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
        {
            var owner = Owner.Creature;
            if (Type == CardType.Attack)
            {
                var attacker = _tags.Contains(CardTag.OstyAttack) && Owner.Osty != null ? Owner.Osty : owner;
                await DamageCmd.Attack(attacker, cardPlay.Target, 6m, cardPlay);
                return;
            }

            await CreatureCmd.TriggerAnim(owner, "Cast", Owner.Character.CastAnimDelay);
            if (Id.Entry.StartsWith("DEFEND_", StringComparison.Ordinal))
                await CreatureCmd.GainBlock(owner, 5m, ValueProp.Move, cardPlay);
        }
    }
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    public sealed class Necrobinder : CharacterModel { }

    public sealed class Regent : CharacterModel { }
}

namespace MegaCrit.Sts2.Core.Models.Monsters
{
    public sealed class Osty : MonsterModel { }
}

namespace MegaCrit.Sts2.Core.Models.Cards
{
    public sealed class BlightStrike : CardModel
    {
        public BlightStrike(Player owner) : base("BLIGHT_STRIKE", CardType.Attack, owner) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay cardPlay)
        {
            if (cardPlay.Target == null) throw new InvalidOperationException("Blight Strike has no target");
            await base.OnPlay(choiceContext, cardPlay);
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public enum CardType { Attack, Skill, Power, Curse }

    public enum CardTag { OstyAttack }

    public sealed class CardPlay
    {
        public CardPlay(CardModel card, Creature? target) { Card = card; Target = target; }
        public CardModel Card { get; }
        public Creature? Target { get; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public sealed class Player
    {
        public Player(ulong netId, CharacterModel character, string name)
        {
            NetId = netId;
            Character = character;
            Creature = new Creature(this, name);
        }

        public ulong NetId { get; }
        public CharacterModel Character { get; }
        public Creature Creature { get; }
        public Creature? Osty { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public enum CombatSide { Player, Enemy }

    public sealed class DamageResult
    {
        public int UnblockedDamage { get; init; }
        public int OverkillDamage { get; init; }
    }

    public sealed class Creature
    {
        public Creature(Player player, string name) { Player = player; Name = name; Side = CombatSide.Player; CurrentHp = 70; }

        public Creature(MonsterModel monster, string name, CombatSide side, Player? petOwner = null)
        {
            Monster = monster;
            Name = name;
            Side = side;
            PetOwner = petOwner;
            CurrentHp = 40;
        }

        public string Name { get; }
        public Player? Player { get; }
        public MonsterModel? Monster { get; }
        public Player? PetOwner { get; }
        public CombatSide Side { get; }
        public bool IsPlayer => Player != null;
        public int CurrentHp { get; set; }
        public decimal Block { get; set; }
        public bool IsAlive => CurrentHp > 0;
        public CombatState? CombatState { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    public sealed class PlayerChoiceContext { }
}

namespace MegaCrit.Sts2.Core.GameActions
{
    public static class PlayCardAction
    {
        /// <summary>Sends the play to the peers, runs the hook, then the card's own play.</summary>
        public static async Task Execute(CombatState combatState, CardPlay cardPlay)
        {
            new MegaCrit.Sts2.Core.Multiplayer.Serialization.PacketWriter().WriteString(cardPlay.Card.Id.Entry);
            await Hook.BeforeCardPlayed(combatState, cardPlay);
            await cardPlay.Card.OnPlay(new PlayerChoiceContext(), cardPlay);
        }
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Serialization
{
    public sealed class PacketWriter
    {
        private int _length;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PacketWriter() { }

        public byte[] Buffer { get; private set; } = new byte[64];

        public void WriteString(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            if (_length + bytes.Length > Buffer.Length)
            {
                var grown = new byte[Math.Max(Buffer.Length * 2, _length + bytes.Length)];
                Array.Copy(Buffer, grown, _length);
                Buffer = grown;
            }
            bytes.CopyTo(Buffer, _length);
            _length += bytes.Length;
        }
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    /// <summary>The game's hook points; here they only mark the moment for the mod's patches.</summary>
    public static class Hook
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task BeforeCombatStart(IRunState runState, CombatState? combatState) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterCombatVictory(IRunState runState, CombatState? combatState, CombatRoom room) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterDeath(IRunState runState, CombatState? combatState, Creature creature, bool wasRemovalPrevented, float deathAnimLength) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task BeforeCardPlayed(CombatState combatState, CardPlay cardPlay) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterDamageReceived(PlayerChoiceContext choiceContext, IRunState runState, CombatState? combatState,
            Creature target, DamageResult result, ValueProp props, Creature? dealer, CardModel? cardSource) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterRoomEntered(IRunState runState, AbstractRoom room) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    public static class Cmd
    {
        /// <summary>Waits in real time, the standard length.</summary>
        public static Task CustomScaledWait(float fastSeconds, float standardSeconds, bool ignoreCombatEnd = false)
            => Task.Delay(TimeSpan.FromSeconds(Math.Max(standardSeconds, 0f)));
    }

    public static class CreatureCmd
    {
        /// <summary>Plays the trigger's clip on the creature's spine, then idle_loop, and waits waitTime.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task TriggerAnim(Creature creature, string triggerName, float waitTime)
        {
            var node = NCombatRoom.Instance?.GetCreatureNode(creature);
            if (node != null)
            {
                node.SpineAnimation.SetAnimation(triggerName, false);
                node.SpineAnimation.AddAnimation("idle_loop");
            }
            if (waitTime > 0f) await Cmd.CustomScaledWait(waitTime, waitTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task GainBlock(Creature creature, decimal amount, ValueProp props, CardPlay? cardPlay, bool fast = false)
        {
            creature.Block += amount;
            return Task.CompletedTask;
        }

        /// <summary>Block takes the damage first; the rest comes off the health.</summary>
        public static async Task Damage(Creature target, decimal amount, ValueProp props, Creature? dealer, CardModel? cardSource)
        {
            var blocked = Math.Min(target.Block, amount);
            target.Block -= blocked;
            var unblocked = (int)(amount - blocked);
            var overkill = Math.Max(0, unblocked - target.CurrentHp);
            target.CurrentHp -= unblocked - overkill;
            var result = new DamageResult { UnblockedDamage = unblocked - overkill, OverkillDamage = overkill };
            var combat = target.CombatState;
            if (combat != null)
                await Hook.AfterDamageReceived(new PlayerChoiceContext(), combat.RunState, combat, target, result, props, dealer, cardSource);
        }
    }

    public static class DamageCmd
    {
        /// <summary>The attack step: the attacker's Attack trigger, then the damage.</summary>
        public static async Task Attack(Creature attacker, Creature? target, decimal damage, CardPlay? cardPlay)
        {
            await CreatureCmd.TriggerAnim(attacker, "Attack", attacker.Player?.Character.AttackAnimDelay ?? 0.3f);
            if (target != null)
                await CreatureCmd.Damage(target, damage, ValueProp.Move, attacker, cardPlay?.Card);
        }
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    /// <summary>Answers for the local player, whose net id the host sets.</summary>
    public static class LocalContext
    {
        public static ulong NetId { get; set; }

        public static Player? GetMe(IRunState? runState) => runState?.Players.FirstOrDefault(p => p.NetId == NetId);
        public static bool IsMe(Creature? creature) => creature?.Player != null && creature.Player.NetId == NetId;
        public static bool IsMine(CardModel? card) => card?.Owner != null && card.Owner.NetId == NetId;
    }
}

namespace MegaCrit.Sts2.Core.ControllerInput
{
    public static class MegaInput
    {
        public static readonly string cancel = "ui_cancel";
    }
}
