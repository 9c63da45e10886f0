// Stand-in for BoneLib's BoneMenu: pages of elements kept in order, and the player's actions on
// them (open a page, press, toggle, step, cycle), each calling the element's callback. Setting
// Value from code calls none. The game draws the menu; here examples/CineLabHost shows it as text.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        Page(string name, Color color, Page parent)
        {
            Name = name; Color = color; Parent = parent;
        }

        public static Page Root { get; } = new Page("BoneMenu", Color.white, null);

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color, this);
            Elements.Add(new PageLinkElement(page));
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
            => Add(new BoolElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
            => Add(new EnumElement(name, color, value, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement(name, color, callback));

        public void RemoveAll() => Elements.Clear();

        T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }

        /// <summary>The page that pressing this element opens.</summary>
        public Page LinkedPage { get; }
    }

    public sealed class FunctionElement : Element
    {
        readonly Action callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }

        public void Press() => callback?.Invoke();
    }

    public sealed class BoolElement : Element
    {
        readonly Action<bool> callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value; this.callback = callback;
        }

        public bool Value { get; set; }

        public void Toggle()
        {
            Value = !Value;
            callback?.Invoke(Value);
        }
    }

    public sealed class FloatElement : Element
    {
        readonly Action<float> callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; this.callback = callback;
        }

        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        /// <summary>One press of the up (+1) or down (-1) arrow.</summary>
        public void Step(int direction)
        {
            Value = Mathf.Clamp(Value + Math.Sign(direction) * Increment, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }

    public sealed class EnumElement : Element
    {
        readonly Action<Enum> callback;

        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value; this.callback = callback;
        }

        public Enum Value { get; set; }

        /// <summary>One press of the next (+1) or previous (-1) arrow; wraps around.</summary>
        public void Cycle(int direction)
        {
            Array values = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(values, Value) + Math.Sign(direction);
            Value = (Enum)values.GetValue((i + values.Length) % values.Length);
            callback?.Invoke(Value);
        }
    }
}
