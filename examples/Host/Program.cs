// The host's part of the game, and no more, over the stand-ins in stubs/: it loads the mod as the game
// does (the class marked [ModInitializer], its named method), then plays the events it reads from
// standard input, one a line, running frames between them until what they started has played out.
// What a player would see or hear is printed by the stand-ins.
//   dotnet run --project examples/Host -- [Necrobinder|Regent] [--other-attack-mod] [--verbose]
// --other-attack-mod: another mod has wrapped the Attack trigger of the attack step before this one loads.
// --verbose: the engine also prints each resource it loads from disk.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.ControllerInput;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace Host;

/// <summary>
/// A monster model with nothing of its own; it serves only as the model of the enemy creature.
/// </summary>
public sealed class Dummy : MonsterModel { }

public sealed class HostProgram
{
    /// <summary>
    /// Every node the host makes goes under this tree's root, and nothing moves until Step is
    /// called on it.
    /// </summary>
    private readonly SceneTree _tree = new();
    private readonly Player _me;
    private readonly Player _ally;
    /// <summary>
    /// The enemy is the target of a play line that contains "enemy", and it is passed to the damage
    /// command of a hit line.
    /// </summary>
    private readonly Creature _enemy = new(new Dummy(), "Enemy", CombatSide.Enemy);
    private readonly RunState _run;
    private readonly CombatState _combat;
    private readonly CombatRoom _combatRoom = new();
    private readonly NSettingsScreen _settings = new();
    /// <summary>
    /// Keyed by card id, then "@", then the owner's NetId. The same id held by the local player and
    /// by the ally gets two separate holders, for example "STRIKE@1" and "STRIKE@2".
    /// </summary>
    private readonly Dictionary<string, NHandCardHolder> _holders = new();
    /// <summary>
    /// Keyed by card id alone. A later drag or pad for the same id replaces the entry, so cancel
    /// and padcancel act on the last play started for that id.
    /// </summary>
    private readonly Dictionary<string, NCardPlay> _plays = new();
    /// <summary>
    /// Null until the first combat line. RunFrames counts a null room as settled.
    /// </summary>
    private NCombatRoom? _room;

    /// <summary>
    /// Apply runs before LoadMods, so the other wrapping is already on the attack step when any mod
    /// initializer is called.
    /// </summary>
    public static int Main(string[] args)
    {
        ResourceLoader.Verbose = args.Contains("--verbose");
        if (args.Contains("--other-attack-mod"))
            OtherAttackMod.Apply();
        // The character is the first argument that does not start with "--", and "Necrobinder"
        // when there is none. Any name other than "Regent" gets the Necrobinder model but keeps
        // that name, so "Foo" plays as Necrobinder and is called Foo.
        var host = new HostProgram(args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "Necrobinder");
        // The host is built first, so the controller manager and the settings screen are already
        // in the tree when the mod initializers run.
        LoadMods();
        string? line;
        // Each input line is trimmed and played in turn until the input ends.
        while ((line = Console.ReadLine()) != null)
            host.Run(line.Trim());
        // After the last line, frames go on for up to 10 seconds, until whatever is still playing
        // settles.
        host.RunFrames(null, 10);
        return 0;
    }

    private HostProgram(string character)
    {
        MegaAnimationState.ClipLength = 0.2f;
        // The local net id is the same as the one given to the local player below (1), so the ally
        // (2) is the non-local player.
        LocalContext.NetId = 1;
        CharacterModel model = character == "Regent" ? new Regent() : new Necrobinder();
        _me = new Player(1, model, character);
        // Osty belongs to the local player whichever character was chosen.
        _me.Osty = new Creature(new Osty(), "Osty", CombatSide.Player, _me);
        _ally = new Player(2, new Necrobinder(), "Ally");
        _run = new RunState(_me, _ally);
        _combat = new CombatState(_run);
        foreach (var c in Creatures) c.CombatState = _combat;
        _tree.Root.AddChild(new NControllerManager { Name = "ControllerManager" });
        _tree.Root.AddChild(_settings);
    }

    /// <summary>
    /// A new array on each read, in a fixed order: the local player, Osty, the ally, the enemy.
    /// Osty is set in the constructor, so the null-forgiving operator holds.
    /// </summary>
    private IEnumerable<Creature> Creatures => new[] { _me.Creature, _me.Osty!, _ally.Creature, _enemy };

    /// <summary>Loads every mod assembly beside the host and calls its [ModInitializer] method.</summary>
    private static void LoadMods()
    {
        // Only the one assembly named XCskin.dll, in the host's base directory, is loaded.
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "XCskin.dll"));
        foreach (var type in asm.GetTypes())
        {
            // A type's attribute names its initializer. That method is looked up among both public
            // and non-public statics and is invoked with no instance and no arguments.
            if (type.GetCustomAttribute<ModInitializerAttribute>() is { } init)
                type.GetMethod(init.InitializerMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        }
    }

    private void Run(string line)
    {
        // Blank lines are skipped without being echoed.
        if (line.Length == 0) return;
        // Each event is echoed with "> ", so the output shows each input line ahead of what it
        // caused.
        Console.WriteLine("> " + line);
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The word "ally" anywhere in the line makes the ally the owner, as in "hover STRIKE
        // ally". Otherwise the owner is the local player.
        var owner = w.Contains("ally") ? _ally : _me;
        // Stays null for events that act at once. RunFrames then waits only for the tree and the
        // animations to settle.
        Task? task = null;
        try
        {
            // A line with too few words throws IndexOutOfRangeException here or below, and the
            // catch turns it into a skipped line.
            switch (w[0])
            {
                case "combat": task = EnterCombat(); break;
                case "hover": Holder(w[1], owner).DoCardHoverEffects(true); break;
                case "unhover": Holder(w[1], owner).DoCardHoverEffects(false); break;
                case "focus": Holder(w[1], owner).OnFocus(); break;
                case "unfocus": Holder(w[1], owner).OnUnfocus(); break;
                case "press":
                    // The press goes into Input before the holder handles it, so that Input
                    // already has the left button down while OnMousePressed runs.
                    var press = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
                    Input.ParseInputEvent(press);
                    Holder(w[1], owner).OnMousePressed(press);
                    break;
                // A release goes only into Input, and no holder is called directly.
                case "release": Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left }); break;
                // Each drag or pad line adds a new card-play node to the root for that card's
                // holder.
                case "drag": CardPlay<NMouseCardPlay>(w[1], owner).Start(); break;
                case "pad": CardPlay<NControllerCardPlay>(w[1], owner).Start(); break;
                case "cancel": _plays[w[1]].CancelPlayCard(); break;
                // The cancel action goes straight into the play node's _Input as a pressed event.
                case "padcancel": _plays[w[1]]._Input(new InputEventAction { Action = MegaInput.cancel, Pressed = true }); break;
                // w[2] is parsed without regard to case, so "play STRIKE attack enemy" gives
                // CardType.Attack. A missing w[2] or an unknown name throws, and the line is
                // skipped.
                case "play": task = Play(w, owner, Enum.Parse<CardType>(w[2], true)); break;
                // The amount is parsed with the invariant culture, so "7.5" means seven and a half
                // whatever the system's locale is.
                case "hit": task = CreatureCmd.Damage(_me.Creature, decimal.Parse(w[1], CultureInfo.InvariantCulture), ValueProp.Move, _enemy, null); break;
                // The word "saved" anywhere in the line sets the death hook's flag.
                case "die": task = Hook.AfterDeath(_run, _combat, _me.Creature, w.Contains("saved"), 1f); break;
                case "win": task = Hook.AfterCombatVictory(_run, _combat, _combatRoom); break;
                case "rest": task = Hook.AfterRoomEntered(_run, new RestSiteRoom()); break;
                case "settings": Settings(w); break;
                // frame N takes milliseconds: "frame 16" steps the tree once by 0.016 s. It
                // returns before RunFrames, so no further frames run.
                case "frame": _tree.Step(double.Parse(w[1], CultureInfo.InvariantCulture) / 1000.0); return;
                // wait N takes seconds and runs frames for all of them, even when everything has
                // settled earlier.
                case "wait": RunFrames(null, double.Parse(w[1], CultureInfo.InvariantCulture), true); return;
                default: throw new FormatException("unknown event");
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException or OverflowException)
        {
            // Only parse and lookup errors reach this point. Any other exception leaves Run and
            // ends the program.
            Console.WriteLine($"[host] bad line skipped: {line} ({e.Message})");
            return;
        }
        // Runs frames until the started task and all the animations have settled, with 10 seconds
        // as the most.
        RunFrames(task, 10);
    }

    /// <summary>A new combat room; its creature nodes appear two frames after the combat starts.</summary>
    private async Task EnterCombat()
    {
        // The previous room is freed at the end of the frame, and a fresh room takes its place.
        _room?.QueueFree();
        _room = new NCombatRoom();
        _tree.Root.AddChild(_room);
        // Each combat starts from zero block, with 70 HP for the creatures that are players and 40
        // HP for the rest.
        foreach (var c in Creatures) { c.Block = 0; c.CurrentHp = c.IsPlayer ? 70 : 40; }
        // The local copy keeps the deferred calls on this room, even if a later combat line
        // replaces _room before they run.
        var room = _room;
        // The call is deferred twice, so the creature nodes arrive late. The room-entered and
        // combat-start hooks below start while the room still has no creature nodes.
        Callable.From(() => Callable.From(() => AddCreatureNodes(room)).CallDeferred()).CallDeferred();
        await Hook.AfterRoomEntered(_run, _combatRoom);
        await Hook.BeforeCombatStart(_run, _combat);
    }

    private void AddCreatureNodes(NCombatRoom room)
    {
        foreach (var c in Creatures) room.AddCreature(c);
        // Side Player takes in Osty as well as both players, so the pet is placed together with
        // the players.
        room.PositionPlayersAndPets(room.CreatureNodes.Where(n => n.Entity.Side == CombatSide.Player).ToList(), 1f, false);
        // The enemy is put at x = 400, to the right of the player side.
        room.GetCreatureNode(_enemy)!.Position = new Vector2(400f, 0f);
    }

    /// <summary>play ID attack|skill|power [enemy] [osty] [ally]</summary>
    private async Task Play(string[] w, Player owner, CardType type)
    {
        // The word "osty" gives the card the OstyAttack tag.
        var tags = w.Contains("osty") ? new[] { CardTag.OstyAttack } : Array.Empty<CardTag>();
        // BLIGHT_STRIKE gets its own card class. Any other id becomes a plain card of the given
        // type.
        CardModel card = w[1] == "BLIGHT_STRIKE" ? new BlightStrike(owner) : new CardModel(w[1], type, owner, tags);
        try
        {
            // The enemy is the target only when the line contains "enemy"; otherwise the play has
            // no target.
            await PlayCardAction.Execute(_combat, new CardPlay(card, w.Contains("enemy") ? _enemy : null));
        }
        catch (Exception e)
        {
            // Every exception from the play is caught and printed, so the task ends normally and
            // the host reads the next line.
            Console.WriteLine($"[host] the play of {w[1]} broke the combat: {e.GetType().Name}: {e.Message}");
        }
    }

    private void Settings(string[] w)
    {
        // The submenu is opened before the slider and the check button are searched for under the
        // screen.
        _settings.OpenSubmenu();
        // Words after "settings" are read in pairs. "settings volume 40 vfx off" handles (volume,
        // 40) and then (vfx, off), and an unpaired last word is ignored.
        for (var i = 1; i + 1 < w.Length; i += 2)
        {
            if (w[i] == "volume")
                Find<HSlider>(_settings)!.Value = double.Parse(w[i + 1], CultureInfo.InvariantCulture);
            else if (w[i] == "vfx")
                Find<CheckButton>(_settings)!.ButtonPressed = w[i + 1] == "on";
            else
                throw new FormatException("settings takes volume N and vfx on|off");
        }
    }

    /// <summary>
    /// The direct children are checked first, then each child's subtree in order. The result is
    /// null when no node of that type exists anywhere below.
    /// </summary>
    private static T? Find<T>(Node node) where T : Node
        => node.GetChildren().OfType<T>().FirstOrDefault() ?? node.GetChildren().Select(Find<T>).FirstOrDefault(f => f != null);

    /// <summary>
    /// A holder is made on the first use of an id and owner, with a Skill card, and is kept. Later
    /// hover, focus and press lines for the same pair reach the same holder.
    /// </summary>
    private NHandCardHolder Holder(string id, Player owner)
    {
        var key = id + "@" + owner.NetId;
        if (!_holders.TryGetValue(key, out var holder))
        {
            holder = new NHandCardHolder(new CardModel(id, CardType.Skill, owner));
            _tree.Root.AddChild(holder);
            _holders[key] = holder;
        }
        return holder;
    }

    private T CardPlay<T>(string id, Player owner) where T : NCardPlay, new()
    {
        // The node is named after its type, for example "NMouseCardPlay", and is tied to the
        // holder of that card id and owner.
        var play = new T { Name = typeof(T).Name, Holder = Holder(id, owner) };
        _tree.Root.AddChild(play);
        _plays[id] = play;
        return play;
    }

    /// <summary>
    /// Runs frames until the task is done and every creature's spine has come back to a loop with
    /// nothing queued and no frame work waits, or for the given seconds when exact is set.
    /// </summary>
    private void RunFrames(Task? task, double seconds, bool exact = false)
    {
        // Frames follow real time. After each sleep of about 16 ms, the tree is stepped by the
        // real time that has passed since the last step.
        var clock = Stopwatch.StartNew();
        var last = 0.0;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(16);
            var now = clock.Elapsed.TotalSeconds;
            _tree.Step(now - last);
            last = now;
            // Unless exact is set, the loop stops at the first frame where the task is absent or
            // done, no frame work is pending and every creature node's animation state is settled.
            // A missing room counts as settled, so seconds is only a limit.
            if (!exact && (task == null || task.IsCompleted) && !_tree.HasPendingWork
                && (_room?.CreatureNodes.All(n => n.SpineAnimation.GetAnimationState().IsSettled) ?? true))
                break;
        }
    }
}

/// <summary>Another mod, as the host may load before this one: it wraps the attack step's Attack trigger.</summary>
public static class OtherAttackMod
{
    /// <summary>
    /// DamageCmd.Attack is async, so its body lives in the state machine's MoveNext, and that is
    /// the method patched here.
    /// </summary>
    public static void Apply()
    {
        var step = AccessTools.AsyncMoveNext(AccessTools.Method(typeof(DamageCmd), nameof(DamageCmd.Attack)));
        new Harmony("host.other-attack-mod").Patch(step,
            transpiler: new HarmonyMethod(typeof(OtherAttackMod), nameof(Transpiler)) { priority = Priority.First });
    }

    /// <summary>
    /// Every call to CreatureCmd.TriggerAnim becomes a call to the forwarder below. Priority.First
    /// puts this transpiler ahead of others on the same method, so a later one that looks for
    /// CreatureCmd.TriggerAnim no longer finds it.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => instructions.MethodReplacer(AccessTools.Method(typeof(CreatureCmd), nameof(CreatureCmd.TriggerAnim)),
            AccessTools.Method(typeof(OtherAttackMod), nameof(TriggerAnim)));

    /// <summary>
    /// Same parameters and result as CreatureCmd.TriggerAnim, so the swapped call leaves the stack
    /// unchanged. It only passes the call on.
    /// </summary>
    public static Task TriggerAnim(Creature creature, string triggerName, float waitTime)
        => CreatureCmd.TriggerAnim(creature, triggerName, waitTime);
}
