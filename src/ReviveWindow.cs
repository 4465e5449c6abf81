/*
 * Drives the revive vote window from the vote state that Votes publishes. Install hooks a top-bar
 * button, language changes, match start and end, and the two Votes events. OnState opens the
 * window, starts one spin per vote Seq, and calls Redraw, which fills every text from
 * Votes.Current. All widget references live in static fields that OnClose nulls, so a closed
 * window turns every later Redraw into a no-op. _angle survives closing, so a reopened wheel keeps
 * its position. ReviveSpin animates the picture and reports each angle, then its finish, back
 * through callbacks.
 */
using System;
using System.Collections.Generic;
using MelsaNex.ModCore;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.Revive;

/// <summary>
/// The vote window: who lost, the question for the other viewers and the turning wheel image.
/// The wheel picture is a bitmap (WheelArt) with its sector icons on top, drawn at the fixed sector
/// angles, so the image rests exactly under the pointer at every angle. The window opens for
/// every viewer of the match: the dead player, the voters (buttons), the silent ones and the
/// spectators (text only).
/// </summary>
internal static class ReviveWindow
{
    private static UiScope _ui;
    private static TopBarButtonHandle _button;
    private static UiWindow _window;
    private static UiImage _wheel, _pointer;
    private static UiText _who, _result, _question, _status;
    private static UiContainer _buttons;
    private static Texture2D _wheelTexture, _pointerTexture;
    private static Outcome[] _texturedFaces;
    private static ulong _iconsFor;
    private static float _angle;

    internal static void Install(UiScope ui)
    {
        _ui = ui;
        // The button is added only once the UI scope is ready; with a null scope there is no
        // button and no window.
        _ui?.WhenReady(s =>
        {
            _button = s.Native.TopBar.AddIconButton("culture", Tx.T("window.tooltip"), Toggle, 23);
            Refresh();
        });
        // Every text is fixed with Tx.T when the window is built, so a language change closes the
        // window, which clears the widgets through OnClose, and builds it again.
        ModCore.ModCore.Texts.LanguageChanged += () =>
        {
            _button?.SetTooltip(Tx.T("window.tooltip"));
            if (_window != null)
            {
                _window.Close();
                Open();
            }
        };
        // A new match may reuse vote sequence numbers, so both the spun and the shown sequence are
        // reset to -1, which means none.
        ModCore.ModCore.Match.Started += () => { _angle = 0; _turnedSeq = -1; _shownSeq = -1; Refresh(); };
        ModCore.ModCore.Match.Ended += () => { _window?.Close(); Refresh(); };
        Votes.Changed += OnState;
        Votes.BallotsChanged += Redraw;
    }

    internal static void Refresh()
    {
        // The button shows only while the rule is on, a match runs and a vote is past Idle.
        bool show = Rules.On && ModCore.ModCore.Match.Running;
        VoteState s = Votes.Current;
        _button?.SetVisible(show && s != null && s.Stage != Stage.Idle);
        if (!show) _window?.Close();
    }

    private static void Toggle()
    {
        if (_window != null) { _window.Close(); return; }
        Open();
    }

    private static void OnState()
    {
        Refresh();
        VoteState s = Votes.Current;
        if (s == null || s.Stage == Stage.Idle || !Rules.On || !ModCore.ModCore.Match.Running)
        {
            _window?.Close();
            return;
        }
        Open();
        // OnState can fire several times during one Spin stage; _turnedSeq makes sure each Seq
        // starts the animation only once.
        if (s.Stage == Stage.Spin && _turnedSeq != s.Seq) Spin(s);
        Redraw();
    }

    private static void Open()
    {
        VoteState s = Votes.Current;
        if (!Rules.On || s == null || s.Stage == Stage.Idle) return;
        if (_window == null)
        {
            Outcome[] current = Faces.All;
            // The disc texture is redrawn only when Faces.All is a different array (a reference
            // check), and the old texture is destroyed first.
            if (_wheelTexture == null || _texturedFaces != current)
            {
                if (_wheelTexture != null) UnityEngine.Object.Destroy(_wheelTexture);
                _wheelTexture = WheelArt.Disc(384, current);
                _texturedFaces = current;
            }
            if (_pointerTexture == null) _pointerTexture = WheelArt.Pointer(48, 28);
            _window = _ui?.Custom.Window(w =>
            {
                w.Title(Tx.T("window.title")).Size(450, 780).Position(60, 80).Draggable().Closable();
                w.OnClose(() =>
                {
                    // Clearing the references makes Redraw and Open see a closed window. Setting
                    // _iconsFor to 0 makes the next Open add the icons again, and passing null
                    // stops the per-second ticker.
                    _window = null; _pointer = _wheel = null; _status = null;
                    _question = _result = _who = null; _buttons = null; _iconsFor = 0;
                    Clock.EverySecond(null);
                });
                _who = w.Body.Paragraph("");
                _pointer = Height(w.Body.Image(_pointerTexture), 26);
                GameObject pointer = PictureOf(_pointer);
                // A top-centre pivot lets ReviveSpin swing the pointer like a hinge from its top.
                if (pointer != null) pointer.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1f);
                _wheel = Height(w.Body.Image(_wheelTexture), 250);
                _result = w.Body.Paragraph("");
                w.Body.Separator(1);
                w.Body.Paragraph(Tx.T("window.odds",
                    Hex(WheelArt.Full), Hex(WheelArt.NoCulture), Hex(WheelArt.Fresh), Hex(WheelArt.Out),
                    Faces.Percent(Outcome.Full), Faces.Percent(Outcome.NoCulture),
                    Faces.Percent(Outcome.Fresh), Faces.Percent(Outcome.Out)));
                w.Body.Separator(1);
                _question = w.Body.Paragraph("");
                _buttons = w.Body.Row(r =>
                {
                    r.Button(Tx.T("window.yes"), () => Votes.Cast(true));
                    r.Button(Tx.T("window.no"), () => Votes.Cast(false));
                });
                _status = w.Body.Paragraph("");
            });
            // already off (opened after the spin): show with its result directly
            if (s.Stage == Stage.Spin && _turnedSeq == s.Seq && !ReviveSpin.Running) _angle = FaceAngle(s.Face);
            // Reopening restores the last angle instead of starting at zero.
            Turn(_angle);
        }
        // Sector icons depend on the dead player's buildings and colour, so they are added when
        // the dead player differs from the one they were last made for.
        if (_iconsFor != s.Dead)
        {
            _iconsFor = s.Dead;
            WheelArt.AddIcons(Picture(), Faces.All, o => IconOf(o, ModCore.ModCore.Players.Find(s.Dead)), 19f);
        }
        // The ticker runs only during Vote, so the seconds-left line counts down.
        Clock.EverySecond(s.Stage == Stage.Vote ? Redraw : null);
        Redraw();
    }

    /// <summary>Layout height of an image (the popup lays out top down without stretching) and its picture.</summary>
    private static UiImage Height(UiImage image, float height)
    {
        // Sets the preferred height only when the widget has a LayoutElement, and returns the
        // image so calls can nest.
        LayoutElement layout = image?.Root?.GetComponent<LayoutElement>();
        if (layout != null) layout.preferredHeight = height;
        return image;
    }

    private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    private static string NameOf(ulong id)
    {
        MatchPlayer p = ModCore.ModCore.Players.Find(id);
        // An unknown id shows as "?". A known one shows the name wrapped in a rich-text colour tag
        // of the player's colour.
        return p == null ? "?" : "<color=#" + Hex(p.Color) + ">" + p.Name + "</color>";
    }

    /// <summary>Sector icon: the dead player's building (native prefab tinted in the player's color) or the theme glyph.</summary>
    private static Sprite IconOf(Outcome outcome, MatchPlayer dead)
    {
        // NoCulture and Fresh try the castle and the cottage icons, falling back to a glyph. Out,
        // like any other value, gets the disaster glyph.
        switch (outcome)
        {
            case Outcome.Full: return Theme("culture");
            case Outcome.NoCulture: return BuildingIcon(dead, true) ?? Theme("hammer");
            case Outcome.Fresh: return BuildingIcon(dead, false) ?? Theme("food");
            default: return Theme("disaster");
        }
    }

    private static Sprite Theme(string name) => _ui?.Custom.Theme.Icon(name);

    private static Sprite BuildingIcon(MatchPlayer p, bool castle)
    {
        // Any failure while reading the game's island data yields null, so IconOf falls back to
        // the theme glyph.
        try
        {
            DiceKingdoms.Game.Island island = p?.Island;
            DiceKingdoms.Game.BuildingTypes types = island?.grid?.buildingTypes;
            if (types == null) return null;
            DiceKingdoms.Game.BuildingType type = castle ? types.castle : types.cottage;
            return island.Skins?.GetBuildingVisualPrefab(type)?.Icon(p.Game.Color);
        }
        catch { return null; }
    }

    /// <summary>
    /// Sectors are 18° wide and the angle is the sector's middle, so face 3 gives 3·18 + 9 = 63°. A
    /// negative face gives 0.
    /// </summary>
    private static float FaceAngle(int face) =>
        face >= 0 ? face * 18f + 18f / 2 : 0;

    private static void Spin(VoteState s)
    {
        _turnedSeq = s.Seq;
        _shownSeq = -1;
        GameObject picture = Picture();
        // With no picture, no drawn face, or a Votes.Age above 6, the wheel jumps to the result
        // and the result counts as shown at once.
        if (picture == null || s.Face < 0 || Votes.Age > 6)
        {
            _angle = FaceAngle(s.Face);
            Turn(_angle);
            _shownSeq = s.Seq;
            return;
        }
        // Equal to the sector width, so the pointer kicks once per sector passed.
        float step = 18f;
        // C# % keeps the sign, so from can be negative; Mod below handles that.
        float from = _angle % 360f;
        // Gives 3 to 5 turns; the uint cast keeps a negative TickCount from making the remainder
        // negative. With from = 100, face 3 (63°) and 4 turns, to = 100 − (1440 + 37) = −1377,
        // which is 63 modulo 360.
        int turns = 3 + (int)((uint)Environment.TickCount % 3);
        // whole turns, same direction every time, ending at the middle of the drawn sector
        float to = from
                 - (turns * 360f + Mod(from - FaceAngle(s.Face), 360f));
        // Captured so the callback marks the Seq this spin started for, even if Votes.Current has
        // moved on.
        int seq = s.Seq;
        ReviveSpin.Start(picture, PictureOf(_pointer), step, from, to, 7f, a => _angle = a, () =>
        {
            _shownSeq = seq;
            Redraw();
        });
    }

    /// <summary>
    /// The result is in [0, m) for positive m, so Mod(−30, 360) = 330.
    /// </summary>
    private static float Mod(float a, float m)
    {
        a %= m;
        return a < 0 ? a + m : a;
    }

    private static GameObject Picture() => PictureOf(_wheel);

    /// <summary>Picture game object of an image widget (Aspect removes the box).</summary>
    private static GameObject PictureOf(UiImage image) =>
        image?.Root != null && image.Root.childCount > 0 ? image.Root.GetChild(0).gameObject : null;

    private static void Turn(float angle)
    {
        GameObject gameObject = Picture();
        if (gameObject != null) gameObject.transform.localRotation = Quaternion.Euler(0, 0, angle);
    }

    /// <summary>
    /// _turnedSeq is the Seq a spin was started for; _shownSeq is the Seq whose result may be
    /// printed.
    /// </summary>
    private static int _turnedSeq = -1;
    private static int _shownSeq = -1;

    private static void Redraw()
    {
        if (_window == null) return;
        VoteState s = Votes.Current;
        if (s == null) return;
        string name = NameOf(s.Dead);
        bool meLost = s.Dead == Votes.LocalId;
        bool voting = s.Stage == Stage.Vote;
        bool canVote = Votes.CanVote;
        if (_who != null) _who.Value = meLost ? Tx.T("window.youLost") : Tx.T("window.lost", name);
        // The Yes/No row is visible only while Votes.CanVote holds.
        if (_buttons?.Root != null) _buttons.Root.gameObject.SetActive(canVote);
        if (_question != null)
        {
            bool? ballot = Votes.MyBallot;
            // Outside Vote the line is empty. A viewer who can't vote sees their own ballot, then
            // "you" if they are the dead player, else the watch text. A voter sees the question.
            _question.Value = !voting ? ""
                : !canVote ? ballot == false ? Tx.T("window.votedNo") :
                             ballot == true ? Tx.T("window.votedYes") : meLost ? Tx.T("window.you") : Tx.T("window.watch")
                : Tx.T("window.question", name);
        }
        if (_status != null)
        {
            if (voting)
            {
                (int yes, int no) = Votes.Count();
                _status.Value = Tx.T("window.left", Votes.SecondsLeft) + "\n" +
                                Tx.T("window.tally", yes, no, s.Voters.Count);
            }
            else if (s.Stage == Stage.Fail)
                _status.Value = Tx.T("window.failed", s.Yes, s.No, name);
            else if (s.Stage == Stage.Spin)
                _status.Value = Tx.T("window.passed", s.Yes, s.Voters.Count);
            else _status.Value = "";
        }
        if (_result != null)
        {
            // The outcome name picks the key, so Outcome.NoCulture reads "result.noculture". It
            // shows only after the spin for this Seq has ended.
            if (s.Stage == Stage.Spin && _shownSeq == s.Seq && s.Face >= 0)
                _result.Value = Tx.T("result." + Faces.All[s.Face].ToString().ToLowerInvariant(), name);
            else if (s.Stage == Stage.Spin && ReviveSpin.Running)
                _result.Value = Tx.T("window.turning");
            else _result.Value = "";
        }
        // The per-second ticker stops as soon as the stage leaves Vote.
        if (!voting) Clock.EverySecond(null);
    }
}

/// <summary>Turns the wheel picture (with its icons, so the icons turn along with it). A quartic ease-out that ends exactly on the target.</summary>
internal sealed class ReviveSpin : MonoBehaviour
{
    /// <summary>
    /// One static flag shared by every instance; Redraw reads it to show the turning text.
    /// </summary>
    internal static bool Running;

    private float _from, _to, _time, _duration, _step, _kick;
    private int _line;
    private Transform _pointer;
    private Action<float> _onAngle;
    private Action _onDone;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor for a type injected into IL2CPP.
    /// </summary>
    public ReviveSpin(IntPtr ptr) : base(ptr) { }

    internal static void Start(GameObject target, GameObject pointer, float step, float from, float to,
        float seconds, Action<float> onAngle, Action onDone)
    {
        // The type is registered with IL2CPP once, before the first AddComponent.
        if (!Il2CppInterop.Runtime.Injection.ClassInjector.IsTypeRegisteredInIl2Cpp<ReviveSpin>())
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ReviveSpin>();
        // An existing component is reused, so a new Start overwrites a running spin.
        ReviveSpin spin = target.GetComponent<ReviveSpin>() ?? target.AddComponent<ReviveSpin>();
        spin._from = from;
        spin._to = to;
        spin._time = 0;
        // Both values have floors (0.1 s and 1°) so the divisions in Update stay finite.
        spin._duration = Mathf.Max(0.1f, seconds);
        spin._step = Mathf.Max(1, step);
        // Starting on the current line keeps the pointer from kicking on the first frame.
        spin._line = Line(from, spin._step);
        spin._kick = 0;
        spin._pointer = pointer != null ? pointer.transform : null;
        spin._onAngle = onAngle;
        spin._onDone = onDone;
        spin.enabled = true;
        Running = true;
    }

    private static int Line(float angle, float step) => Mathf.FloorToInt(angle / step);

    public void Update()
    {
        float dt = Time.unscaledDeltaTime;
        _time += dt;
        float p = Mathf.Clamp01(_time / _duration);
        // Quartic ease-out: at p = 0.5 eased is 1 − 0.0625 = 0.9375, so most of the turn happens
        // early. At p = 1 the angle is exactly _to.
        float eased = 1f - Mathf.Pow(1f - p, 4f);
        float angle = Mathf.Lerp(_from, _to, eased);
        // picture: whole wheel, the icons turn along with it
        transform.localRotation = Quaternion.Euler(0, 0, angle);
        _onAngle?.Invoke(angle);
        // pointer on a hinge at its top: a kick on every line, decays in about 0.15 s
        int line = Line(angle, _step);
        // Crossing a multiple of the step sets the kick to 1; otherwise it drops by 7 per second,
        // reaching 0 in about 0.14 s.
        if (line != _line) { _line = line; _kick = 1; }
        else _kick = Mathf.Max(0, _kick - dt * 7);
        if (_pointer != null)
            _pointer.localRotation = Quaternion.Euler(0, 0, 26 * Mathf.SmoothStep(0, 1, _kick));
        if (p >= 1f) Finish();
    }

    /// <summary>
    /// If the wheel is destroyed mid-turn, the callback still runs.
    /// </summary>
    public void OnDestroy() => Finish();

    private void Finish()
    {
        // Finish can run twice (on the last Update, then OnDestroy); the second call does nothing.
        if (!Running && _onDone == null) return;
        if (_pointer != null) _pointer.localRotation = Quaternion.identity;
        enabled = false;
        Running = false;
        // The callback is cleared before it runs so it fires once, and its exceptions are only
        // logged.
        Action done = _onDone;
        _onDone = null;
        try { done?.Invoke(); } catch (Exception error)
        {
            Plugin.L.LogWarning("wheel: " + error.Message);
        }
    }
}
