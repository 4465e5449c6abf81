// Stand-in for MelsaNex.UiKit, the maker's UI library: the game's top-bar buttons and simple windows
// made of Unity objects, with only what src/ calls. Nothing is drawn: the example prints the widgets
// and presses their buttons. Each machine has its own scopes.
using System;
using System.Collections.Generic;
using MelsaNex.ModCore;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit
{
    public static class UiKit
    {
        private static readonly List<UiScope> Scopes = new List<UiScope>();

        public static UiScope CreateScope(string id)
        {
            var scope = new UiScope();
            Scopes.Add(scope);
            return scope;
        }

        /// <summary>What a machine's screen shows of the scopes.</summary>
        public static IEnumerable<UiScope> Of(MatchPlayer machine) => Scopes.FindAll(s => s.Machine == machine);

        /// <summary>The game's UI is up from the first frame on.</summary>
        internal static void Ready()
        {
            foreach (UiScope scope in Scopes.ToArray())
                scope.Up();
        }
    }

    public sealed class UiScope
    {
        internal readonly MatchPlayer Machine = ModCore.ModCore.Players.Local;
        private readonly List<Action<UiScope>> _waiting = new List<Action<UiScope>>();
        private bool _up;

        public NativeUi Native { get; } = new NativeUi();

        public CustomUi Custom { get; } = new CustomUi();

        public void WhenReady(Action<UiScope> callback)
        {
            if (_up) callback(this);
            else _waiting.Add(callback);
        }

        internal void Up()
        {
            if (_up) return;
            _up = true;
            foreach (Action<UiScope> callback in _waiting)
                ModCore.ModCore.Players.As(Machine, () => callback(this));
            _waiting.Clear();
        }
    }
}

namespace MelsaNex.UiKit.Native
{
    public sealed class NativeUi
    {
        public TopBar TopBar { get; } = new TopBar();
    }

    public sealed class TopBar
    {
        public List<TopBarButtonHandle> Buttons { get; } = new List<TopBarButtonHandle>();

        public TopBarButtonHandle AddIconButton(string icon, string tooltip, Action onClick, int order)
        {
            var button = new TopBarButtonHandle(icon, tooltip, onClick);
            Buttons.Add(button);
            return button;
        }
    }

    public sealed class TopBarButtonHandle
    {
        internal TopBarButtonHandle(string icon, string tooltip, Action onClick)
        {
            Icon = icon;
            Tooltip = tooltip;
            OnClick = onClick;
        }

        public string Icon { get; }

        public string Tooltip { get; private set; }

        public Action OnClick { get; }

        public bool Visible { get; private set; } = true;

        public void SetTooltip(string tooltip) => Tooltip = tooltip;

        public void SetVisible(bool visible) => Visible = visible;
    }
}

namespace MelsaNex.UiKit.Custom
{
    public sealed class CustomUi
    {
        public UiTheme Theme { get; } = new UiTheme();

        /// <summary>The open windows.</summary>
        public List<UiWindow> Windows { get; } = new List<UiWindow>();

        public UiWindow Window(Action<UiWindowBuilder> build)
        {
            var window = new UiWindow(this);
            build(new UiWindowBuilder(window));
            Windows.Add(window);
            return window;
        }
    }

    public sealed class UiTheme
    {
        public Sprite Icon(string name) => new Sprite(name);
    }

    /// <summary>Size, position and dragging belong to a screen, which there is none of here.</summary>
    public sealed class UiWindowBuilder
    {
        private readonly UiWindow _window;

        internal UiWindowBuilder(UiWindow window) => _window = window;

        public UiContainer Body => _window.Body;

        public UiWindowBuilder Title(string title)
        {
            _window.Title = title;
            return this;
        }

        public UiWindowBuilder Size(float width, float height) => this;

        public UiWindowBuilder Position(float x, float y) => this;

        public UiWindowBuilder Draggable() => this;

        public UiWindowBuilder Closable()
        {
            _window.Closable = true;
            return this;
        }

        public UiWindowBuilder OnClose(Action onClose)
        {
            _window.Closing = onClose;
            return this;
        }
    }

    public sealed class UiWindow
    {
        private readonly CustomUi _ui;
        internal Action Closing;

        internal UiWindow(CustomUi ui)
        {
            _ui = ui;
            Body = new UiContainer(null);
        }

        public string Title { get; internal set; }

        public bool Closable { get; internal set; }

        public UiContainer Body { get; }

        /// <summary>OnClose runs once; the window's objects go with it.</summary>
        public void Close()
        {
            if (!_ui.Windows.Remove(this)) return;
            Closing?.Invoke();
            UnityEngine.Object.Destroy(Body.Root.gameObject);
        }
    }

    public sealed class UiContainer
    {
        internal UiContainer(Transform parent) => Root = Box("container", parent);

        public Transform Root { get; }

        /// <summary>The widgets in order: UiText, UiImage, UiContainer and UiButton.</summary>
        public List<object> Items { get; } = new List<object>();

        public UiText Paragraph(string text) => Add(new UiText { Value = text });

        public UiImage Image(Texture2D texture)
        {
            Transform box = Box("image", Root);
            box.gameObject.AddComponent<LayoutElement>();
            Box("picture", box);
            return Add(new UiImage(box, texture));
        }

        /// <summary>A line between widgets: drawn by a screen, which there is none of here.</summary>
        public void Separator(int thickness) { }

        public UiContainer Row(Action<UiContainer> build)
        {
            var row = new UiContainer(Root);
            build(row);
            return Add(row);
        }

        public UiButton Button(string text, Action onClick) => Add(new UiButton(text, onClick));

        private T Add<T>(T item)
        {
            Items.Add(item);
            return item;
        }

        private static Transform Box(string name, Transform parent)
        {
            Transform box = new GameObject(name, typeof(RectTransform)).transform;
            box.SetParent(parent, false);
            return box;
        }
    }

    public sealed class UiText
    {
        public string Value { get; set; }
    }

    /// <summary>Root is a box with a LayoutElement; its first child is the picture.</summary>
    public sealed class UiImage
    {
        internal UiImage(Transform root, Texture2D texture)
        {
            Root = root;
            Texture = texture;
        }

        public Transform Root { get; }

        public Texture2D Texture { get; }
    }

    public sealed class UiButton
    {
        internal UiButton(string text, Action onClick)
        {
            Text = text;
            OnClick = onClick;
        }

        public string Text { get; }

        public Action OnClick { get; }
    }
}
