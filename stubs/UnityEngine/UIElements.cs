// Stand-in for the Unity engine API: the UI Toolkit element tree. Nothing is laid out or drawn;
// style values are stored, style.display decides what is shown, and the host clicks a shown
// button by its element name (UIDocument.ClickButton).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public sealed class UIDocument : Behaviour
    {
        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
        public VisualElement rootVisualElement { get; } = new VisualElement();

        /// <summary>
        /// Host side: clicks the named button of an enabled document on an active object, if it and
        /// all its ancestors are displayed. Returns whether a button was clicked.
        /// </summary>
        public static bool ClickButton(string name)
        {
            foreach (GameObject gameObject in EngineLoop.GameObjects.ToArray())
            {
                UIDocument document = gameObject.GetComponent<UIDocument>();
                if (document == null || !document.enabled || !gameObject.activeInHierarchy) continue;
                if (document.rootVisualElement.FindShown(name) is Button button)
                {
                    button.Click();
                    return true;
                }
            }
            return false;
        }

        /// <summary>Host side: the text of every displayed element of enabled documents on active objects.</summary>
        public static List<string> ShownText()
        {
            var texts = new List<string>();
            foreach (GameObject gameObject in EngineLoop.GameObjects)
            {
                UIDocument document = gameObject.GetComponent<UIDocument>();
                if (document != null && document.enabled && gameObject.activeInHierarchy) document.rootVisualElement.CollectShownText(texts);
            }
            return texts;
        }
    }

    public sealed class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
    }

    public sealed class ThemeStyleSheet : ScriptableObject
    {
    }

    public enum PanelScaleMode
    {
        ScaleWithScreenSize
    }

    public enum PanelScreenMatchMode
    {
        MatchWidthOrHeight
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private VisualElement _parent;

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public Style style { get; } = new Style();

        public void Add(VisualElement child)
        {
            child._parent?._children.Remove(child);
            child._parent = this;
            _children.Add(child);
        }

        /// <summary>Moves this element last among its siblings, so it is drawn on top.</summary>
        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal void CollectShownText(List<string> texts)
        {
            if (style.display.value == DisplayStyle.None) return;
            if (this is TextElement element && !string.IsNullOrEmpty(element.text)) texts.Add(element.text);
            foreach (VisualElement child in _children) child.CollectShownText(texts);
        }

        internal VisualElement FindShown(string elementName)
        {
            if (style.display.value == DisplayStyle.None) return null;
            if (name == elementName) return this;
            foreach (VisualElement child in _children)
            {
                VisualElement found = child.FindShown(elementName);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public sealed class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public sealed class Button : TextElement
    {
        private readonly Action _clicked;

        public Button(Action clickEvent)
        {
            _clicked = clickEvent;
        }

        internal void Click() => _clicked?.Invoke();
    }

    /// <summary>Inline style of an element; only display is read back.</summary>
    public sealed class Style
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public Position position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength height { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public float borderTopWidth { get; set; }
        public float borderRightWidth { get; set; }
        public float borderBottomWidth { get; set; }
        public float borderLeftWidth { get; set; }
        public Color borderTopColor { get; set; }
        public Color borderRightColor { get; set; }
        public Color borderBottomColor { get; set; }
        public Color borderLeftColor { get; set; }
        public Color backgroundColor { get; set; }
        public Color color { get; set; }
        public Align alignItems { get; set; }
        public Justify justifyContent { get; set; }
        public FlexDirection flexDirection { get; set; }
        public WhiteSpace whiteSpace { get; set; }
        public FontStyle unityFontStyleAndWeight { get; set; }
    }

    public struct StyleEnum<T> where T : struct
    {
        /// <summary>
        /// The setter is private here; Unity's StyleEnum exposes value with a public setter and
        /// also carries a keyword.
        /// </summary>
        public T value { get; private set; }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T> { value = value };
    }

    public struct StyleLength
    {
        /// <summary>
        /// Internal in this stub; Unity's StyleLength exposes value publicly, next to a keyword.
        /// </summary>
        internal Length value { get; private set; }

        public static implicit operator StyleLength(float pixels) => new StyleLength { value = new Length(pixels, false) };
        public static implicit operator StyleLength(Length length) => new StyleLength { value = length };
    }

    public struct Length
    {
        private readonly float _value;
        private readonly bool _percent;

        /// <summary>
        /// The number and unit stay private here; Unity's Length exposes them as its value and unit
        /// properties.
        /// </summary>
        internal Length(float value, bool percent)
        {
            _value = value;
            _percent = percent;
        }

        public static Length Percent(float value) => new Length(value, true);
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum PickingMode
    {
        Position
    }

    public enum Position
    {
        Absolute
    }

    public enum Align
    {
        Center
    }

    public enum Justify
    {
        Center,
        FlexEnd
    }

    public enum FlexDirection
    {
        Row
    }

    public enum WhiteSpace
    {
        Normal
    }
}
