// Stand-in for BoneLib: the player's head and rig (given by the host's level), the level-loaded hook,
// the BoneMenu pages and elements (pressed as a player does) and the notifier, which prints.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo { }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        internal static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    }

    public static class Player
    {
        public static Transform Head { get; internal set; }
        public static GameObject RigManager { get; internal set; }
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>A page keeps its elements in order; a sub page stands in it as a link.</summary>
    public sealed class Page
    {
        public static Page Root { get; } = new("Root");
        public string Name { get; }
        public readonly List<Element> Elements = new();

        private Page(string name) => Name = name;

        private T Add<T>(T e) where T : Element
        {
            Elements.Add(e);
            return e;
        }

        /// <summary>
        /// The color and maxElements arguments are ignored here, so the page and its link carry no
        /// color; in BoneLib the color tints the element shown in the menu.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name);
            if (createLink) Add(new PageLinkElement(p));
            return p;
        }

        /// <summary>
        /// Each Create method drops its color argument, so no element here keeps a color for
        /// display as BoneLib's elements do.
        /// </summary>
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, value, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, startingValue, increment, minValue, maxValue, callback));
    }

    /// <summary>Setting Value only moves the widget; Press is the player's press and calls back.</summary>
    public abstract class Element
    {
        public string ElementName { get; }
        protected Element(string name) => ElementName = name;
        public abstract void Press(int step = 1);
    }

    public sealed class PageLinkElement : Element
    {
        public Page LinkedPage { get; }
        public PageLinkElement(Page page) : base(page.Name) => LinkedPage = page;
        public override void Press(int step = 1) { }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> callback;
        public bool Value { get; set; }
        public BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; this.callback = callback; }
        public override void Press(int step = 1) => callback(Value = !Value);
    }

    /// <summary>A press moves to the next member, wrapping.</summary>
    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> callback;
        public Enum Value { get; set; }
        public EnumElement(string name, Enum value, Action<Enum> callback) : base(name) { Value = value; this.callback = callback; }

        public override void Press(int step = 1)
        {
            var all = Enum.GetValues(Value.GetType());
            int i = (Array.IndexOf(all, Value) + step + all.Length) % all.Length;
            callback(Value = (Enum)all.GetValue(i));
        }
    }

    /// <summary>A press moves by the increment (down for a negative step), within min..max.</summary>
    public sealed class FloatElement : Element
    {
        private readonly Action<float> callback;
        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            this.callback = callback;
        }

        public override void Press(int step = 1) => callback(Value = Math.Clamp(Value + step * Increment, MinValue, MaxValue));
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action callback;
        public FunctionElement(string name, Action callback) : base(name) => this.callback = callback;
        public override void Press(int step = 1) => callback();
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// Only Title and Message are printed to the console; Type, PopupLength and
        /// ShowTitleOnPopup are ignored, where BoneLib shows an in-game popup that uses them.
        /// </summary>
        public static void Send(Notification n) => Console.WriteLine($"[Notification] {n.Title}: {n.Message}");
    }
}
