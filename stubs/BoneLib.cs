// Stand-in for BoneLib: Player (the host scene's rig and controllers) and BoneMenu pages that
// keep their elements, so the host can list and use them as the in-game menu does.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
        public static BaseController LeftController { get; internal set; }
        public static BaseController RightController { get; internal set; }
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>One menu entry; Value shows its state, Use is a press of it (back steps an enum or float down).</summary>
    public abstract class Element
    {
        public string ElementName { get; internal set; }
        internal abstract string Value { get; }
        internal abstract void Use(bool back);
    }

    public class FunctionElement : Element
    {
        internal Action Callback;
        internal override string Value => "(function)";
        internal override void Use(bool back) => Callback();
    }

    public class BoolElement : Element
    {
        internal bool State;
        internal Action<bool> Callback;
        internal override string Value => State.ToString();
        internal override void Use(bool back) { State = !State; Callback(State); }
    }

    public class FloatElement : Element
    {
        internal float State, Increment, Min, Max;
        internal Action<float> Callback;
        internal override string Value => State.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        internal override void Use(bool back)
        {
            State = Mathf.Clamp(State + (back ? -Increment : Increment), Min, Max);
            Callback(State);
        }
    }

    public class EnumElement : Element
    {
        internal Enum State;
        internal Action<Enum> Callback;
        internal override string Value => State.ToString();

        internal override void Use(bool back)
        {
            Array values = Enum.GetValues(State.GetType());
            int i = (Array.IndexOf(values, State) + (back ? values.Length - 1 : 1)) % values.Length;
            State = (Enum)values.GetValue(i);
            Callback(State);
        }
    }

    public class Page : Element
    {
        internal readonly List<Element> Elements = new List<Element>();
        public static Page Root { get; internal set; } = new Page { ElementName = "Root" };
        internal override string Value => "(page)";
        /// <summary>
        /// Using a page does nothing in this stub, while in BoneMenu selecting a page opens it; the
        /// host's menu command lists a page's elements instead.
        /// </summary>
        internal override void Use(bool back) { }

        private T Add<T>(T e) where T : Element
        {
            Elements.Add(e);
            return e;
        }

        /// <summary>
        /// The color argument is ignored here and in every Create method below, while BoneLib shows
        /// the element in that colour.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new Page { ElementName = name });

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement { ElementName = name, Callback = callback });

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement { ElementName = name, State = startValue, Callback = callback });

        public FloatElement CreateFloat(string name, Color color, float increment, float startValue, float min, float max, Action<float> callback) =>
            Add(new FloatElement { ElementName = name, Increment = increment, State = startValue, Min = min, Max = max, Callback = callback });

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
            Add(new EnumElement { ElementName = name, State = value, Callback = callback });
    }
}
