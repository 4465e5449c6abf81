// Stand-in for MelsaNex.ModCore, the maker's library that gives the plug-in the lobby, the match and
// its players, with only what src/ calls and what the example drives. One process plays the machine
// of every human: each loads its own copy of the plug-in, every handler runs on the machine that
// added it, and Players.Local is that machine's player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Network;
using UnityEngine;

namespace MelsaNex.ModCore
{
    public enum MatchPhase { Setup, Roll, Build, Battle }

    /// <summary>An event that reaches each handler on the machine that added it.</summary>
    internal sealed class Handlers<T> where T : Delegate
    {
        private readonly List<(MatchPlayer machine, T handler)> _list = new List<(MatchPlayer, T)>();

        public void Add(T handler) => _list.Add((ModCore.Players.Local, handler));

        public void Remove(T handler) => _list.RemoveAll(e => e.handler == handler);

        public void Raise(Action<T> call)
        {
            foreach (var (machine, handler) in _list.ToArray())
                ModCore.Players.As(machine, () => call(handler));
        }
    }

    public static class ModCore
    {
        public static class Mods
        {
            private static readonly List<ModSwitch> All = new List<ModSwitch>();

            public static ModSwitch Switch(ConfigFile config, bool on, bool flag, string description)
            {
                var s = new ModSwitch(on);
                All.Add(s);
                return s;
            }

            /// <summary>The mod menu of one machine.</summary>
            public static void Set(MatchPlayer machine, bool on)
            {
                foreach (ModSwitch s in All.Where(s => s.Machine == machine).ToArray())
                    s.Set(on);
            }
        }

        public static class Texts
        {
            private static readonly Handlers<Action> LanguageHandlers = new Handlers<Action>();

            /// <summary>The lobby's Language dropdown.</summary>
            public static string Language { get; private set; } = "en";

            public static event Action LanguageChanged
            {
                add => LanguageHandlers.Add(value);
                remove => LanguageHandlers.Remove(value);
            }

            /// <summary>The file beside the dll of the plug-in that asks.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static TextSet Load(string file) =>
                new TextSet(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), file)));

            public static void Choose(string language)
            {
                Language = language;
                LanguageHandlers.Raise(h => h());
            }
        }

        public static class Lobby
        {
            private static readonly Handlers<Action> ChangedHandlers = new Handlers<Action>();

            /// <summary>A rule, or a player's presence or connection.</summary>
            public static event Action Changed
            {
                add => ChangedHandlers.Add(value);
                remove => ChangedHandlers.Remove(value);
            }

            public static bool InLobby => Players.List.Count > 0;

            internal static void RaiseChanged() => ChangedHandlers.Raise(h => h());

            public static class Rules
            {
                internal static readonly Dictionary<string, object> Live = new Dictionary<string, object>();
                internal static readonly Dictionary<string, object> Fixed = new Dictionary<string, object>();
                /// <summary>The rule objects of every machine; those with one id share its value.</summary>
                internal static readonly List<LobbyRule> All = new List<LobbyRule>();

                public static LobbyRule<bool> Toggle(string id, string name, bool value, string description) =>
                    Add(new LobbyRule<bool>(id, name, value, false, true, null));

                public static LobbyRule<int> Number(string id, string name, int value, int min, int max, int step,
                    string description, Func<bool> visible) =>
                    Add(new LobbyRule<int>(id, name, value, min, max, visible));

                private static TRule Add<TRule>(TRule rule) where TRule : LobbyRule
                {
                    All.Add(rule);
                    return rule;
                }

                /// <summary>The rules that a machine's lobby screen shows.</summary>
                public static IEnumerable<LobbyRule> Shown(MatchPlayer machine) =>
                    All.Where(r => r.Machine == machine && r.Visible).OrderBy(r => r.Group?.Order ?? 0);

                /// <summary>The host's lobby screen sets a rule by its id.</summary>
                public static bool Set(string id, string text)
                {
                    LobbyRule rule = All.Find(r => r.Id == id && r.Machine?.IsHost == true)
                        ?? throw new ArgumentException("no rule " + id);
                    bool done = false;
                    Players.As(rule.Machine, () => done = rule.TrySet(text));
                    return done;
                }
            }

            public static class Groups
            {
                private static readonly Dictionary<string, LobbyGroup> All = new Dictionary<string, LobbyGroup>();

                public static LobbyGroup Get(string id, string name, int order) =>
                    All.TryGetValue(id, out LobbyGroup g) ? g : All[id] = new LobbyGroup(name, order);
            }

            /// <summary>Each player's own values, seen by every machine as from the network.</summary>
            public static class PlayerValues
            {
                private static readonly Dictionary<(ulong, string), string> Values = new Dictionary<(ulong, string), string>();
                private static readonly List<ulong> Sent = new List<ulong>();
                private static readonly Handlers<Action<ulong>> ChangedHandlers = new Handlers<Action<ulong>>();

                /// <summary>Reaches every handler on the frame after the value was set.</summary>
                public static event Action<ulong> Changed
                {
                    add => ChangedHandlers.Add(value);
                    remove => ChangedHandlers.Remove(value);
                }

                /// <summary>Sets this machine's player's value.</summary>
                public static void Set(string key, string value)
                {
                    ulong id = Players.Local.Id;
                    Values[(id, key)] = value;
                    Sent.Add(id);
                }

                public static string Get(ulong id, string key) => Values.TryGetValue((id, key), out string v) ? v : null;

                internal static void Deliver()
                {
                    ulong[] sent = Sent.ToArray();
                    Sent.Clear();
                    foreach (ulong id in sent)
                        ChangedHandlers.Raise(h => h(id));
                }
            }
        }

        public static class Match
        {
            private static readonly Handlers<Action> StartedHandlers = new Handlers<Action>(),
                EndedHandlers = new Handlers<Action>(), GameOverHandlers = new Handlers<Action>();
            private static readonly Handlers<Action<MatchPhase>> PhaseHandlers = new Handlers<Action<MatchPhase>>();

            public static event Action Started { add => StartedHandlers.Add(value); remove => StartedHandlers.Remove(value); }

            public static event Action Ended { add => EndedHandlers.Add(value); remove => EndedHandlers.Remove(value); }

            public static event Action GameOver { add => GameOverHandlers.Add(value); remove => GameOverHandlers.Remove(value); }

            public static event Action<MatchPhase> PhaseEntered { add => PhaseHandlers.Add(value); remove => PhaseHandlers.Remove(value); }

            public static bool Running { get; private set; }

            public static int Turn { get; private set; }

            public static class Settings
            {
                public static bool Teams => Players.List.Any(p => p.Team != 0);
            }

            /// <summary>The lobby's rules are fixed and every player gets a new island.</summary>
            public static void Start()
            {
                Lobby.Rules.Fixed.Clear();
                foreach (var rule in Lobby.Rules.Live)
                    Lobby.Rules.Fixed[rule.Key] = rule.Value;
                GameState.Begin(Players.List.Select(p => p.Game));
                Turn = 0;
                Running = true;
                StartedHandlers.Raise(h => h());
            }

            /// <summary>The game stores every player's snapshot first; setup begins a turn.</summary>
            public static void Enter(MatchPhase phase)
            {
                if (!Running) throw new InvalidOperationException("no match is running");
                if (phase == MatchPhase.Setup) Turn++;
                GameState.Instance.Store(Turn, (int)phase);
                PhaseHandlers.Raise(h => h(phase));
            }

            public static void Over()
            {
                Running = false;
                GameOverHandlers.Raise(h => h());
            }

            public static void End()
            {
                Running = false;
                Lobby.Rules.Fixed.Clear();
                EndedHandlers.Raise(h => h());
            }
        }

        public static class Players
        {
            private static readonly Color[] Colors =
            {
                new Color(0.80f, 0.20f, 0.20f), new Color(0.20f, 0.40f, 0.85f), new Color(0.90f, 0.75f, 0.15f),
                new Color(0.55f, 0.25f, 0.75f), new Color(0.95f, 0.50f, 0.15f), new Color(0.20f, 0.70f, 0.65f),
            };
            internal static readonly List<MatchPlayer> List = new List<MatchPlayer>();

            /// <summary>The player of the machine that the code runs on.</summary>
            public static MatchPlayer Local { get; private set; }

            public static IReadOnlyList<MatchPlayer> All => List;

            public static MatchPlayer Find(ulong id) => List.Find(p => p.Id == id);

            /// <summary>Runs work on a machine; what it throws is logged there, as the game does.</summary>
            public static void As(MatchPlayer machine, Action work)
            {
                MatchPlayer was = Local;
                Local = machine;
                try { work(); }
                catch (Exception x) { Console.WriteLine($"[Error: {machine?.Name}] {(x as TargetInvocationException)?.InnerException ?? x}"); }
                finally { Local = was; }
            }

            /// <summary>The first to join hosts.</summary>
            public static MatchPlayer Join(string name, bool ai, int team)
            {
                if (List.Any(p => p.Name == name)) throw new ArgumentException(name + " is in the lobby already");
                var p = new MatchPlayer((ulong)List.Count + 1, name, ai, List.Count == 0, team, Colors[List.Count % Colors.Length]);
                List.Add(p);
                Lobby.RaiseChanged();
                return p;
            }

            public static void Connect(MatchPlayer p, bool connected)
            {
                p.IsConnected = connected;
                Lobby.RaiseChanged();
            }
        }

        public static class Messages
        {
            /// <summary>The lobby's talk.</summary>
            public static void Post(GameText text) => Console.WriteLine("[talk] " + text);
        }
    }

    public sealed class MatchPlayer
    {
        internal MatchPlayer(ulong id, string name, bool ai, bool host, int team, Color color)
        {
            Id = id;
            Name = name;
            IsAI = ai;
            IsHost = host;
            Team = team;
            Game = new Player { Color = color };
        }

        public ulong Id { get; }

        public string Name { get; }

        public bool IsAI { get; }

        public bool IsHost { get; }

        public bool IsConnected { get; internal set; } = true;

        public int Team { get; }

        public Player Game { get; }

        public bool IsDefeated => Game.defeated;

        public Color Color => Game.Color;

        public Island Island => Game.island;
    }

    public sealed class ModSwitch
    {
        internal readonly MatchPlayer Machine = ModCore.Players.Local;
        private bool _on;
        private Action _whenOn, _whenOff;

        internal ModSwitch(bool on) => _on = on;

        public void WhenOn(Action on, Action off)
        {
            _whenOn = on;
            _whenOff = off;
            if (_on) on();
        }

        internal void Set(bool on)
        {
            if (on == _on) return;
            _on = on;
            ModCore.Players.As(Machine, on ? _whenOn : _whenOff);
        }
    }

    /// <summary>One object of texts per language code; a language it lacks falls back to the first.</summary>
    public sealed class TextSet
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();
        private readonly string _first;

        internal TextSet(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonProperty language in doc.RootElement.EnumerateObject())
            {
                _first ??= language.Name;
                _languages[language.Name] = language.Value.EnumerateObject().ToDictionary(e => e.Name, e => e.Value.GetString());
            }
        }

        public string Get(string key) =>
            (_languages.TryGetValue(ModCore.Texts.Language, out var texts) ? texts : _languages[_first])
            .TryGetValue(key, out string text) ? text : null;

        public string Get(string key, params object[] values) =>
            Get(key) is { } text ? string.Format(CultureInfo.InvariantCulture, text, values) : null;
    }

    public sealed class LobbyGroup
    {
        internal LobbyGroup(string name, int order)
        {
            Name = name;
            Order = order;
        }

        public string Name { get; }

        internal int Order { get; }
    }

    /// <summary>One machine's handle on a lobby rule.</summary>
    public abstract class LobbyRule
    {
        internal readonly MatchPlayer Machine = ModCore.Players.Local;

        internal LobbyRule(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public LobbyGroup Group { get; private set; }

        internal abstract bool Visible { get; }

        public abstract string Shown { get; }

        public void InGroup(LobbyGroup group) => Group = group;

        internal abstract bool TrySet(string text);

        internal abstract void RaiseChanged();
    }

    public sealed class LobbyRule<T> : LobbyRule where T : IComparable<T>
    {
        private readonly T _min, _max;
        private readonly Func<bool> _visible;

        internal LobbyRule(string id, string name, T value, T min, T max, Func<bool> visible) : base(id, name)
        {
            _min = min;
            _max = max;
            _visible = visible;
            ModCore.Lobby.Rules.Live.TryAdd(id, value);
        }

        public event Action<T> Changed;

        /// <summary>The lobby's value now.</summary>
        public T Live => (T)ModCore.Lobby.Rules.Live[Id];

        /// <summary>The value in force: fixed when the match starts.</summary>
        public T Value => ModCore.Lobby.Rules.Fixed.TryGetValue(Id, out object v) ? (T)v : Live;

        public bool Editable => ModCore.Players.Local?.IsHost == true;

        internal override bool Visible => _visible?.Invoke() ?? true;

        public override string Shown => Convert.ToString(Live, CultureInfo.InvariantCulture);

        public bool TrySet(T value)
        {
            if (!Editable || value.CompareTo(_min) < 0 || value.CompareTo(_max) > 0) return false;
            ModCore.Lobby.Rules.Live[Id] = value;
            foreach (LobbyRule rule in ModCore.Lobby.Rules.All.Where(r => r.Id == Id).ToArray())
                rule.RaiseChanged();
            ModCore.Lobby.RaiseChanged();
            return true;
        }

        internal override bool TrySet(string text) =>
            TrySet((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));

        internal override void RaiseChanged() => ModCore.Players.As(Machine, () => Changed?.Invoke(Live));
    }

    /// <summary>A line of the lobby's talk.</summary>
    public sealed class GameText
    {
        private readonly StringBuilder _line = new StringBuilder();

        public GameText Text(string text)
        {
            _line.Append(text);
            return this;
        }

        public GameText Player(MatchPlayer player)
        {
            _line.Append(player.Name);
            return this;
        }

        public override string ToString() => _line.ToString();
    }
}
