/*
 * Stand-in for the game's save system (Verse.Scribe): values and lists written to and read from
 * XML nodes, in a Saving pass or a LoadingVars pass followed by a PostLoadInit pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;

        /// <summary>Runs one pass of ExposeData calls with node as the current parent.</summary>
        public static void Run(LoadSaveMode passMode, XElement node, Action expose)
        {
            LoadSaveMode oldMode = mode;
            XElement oldNode = curNode;
            mode = passMode;
            curNode = node;
            try { expose(); }
            finally { mode = oldMode; curNode = oldNode; }
        }

        internal static void Within(XElement node, Action expose)
        {
            XElement old = curNode;
            curNode = node;
            try { expose(); } finally { curNode = old; }
        }

        internal static string ToText(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

        internal static T FromText<T>(string text)
        {
            Type t = typeof(T);
            if (t == typeof(string)) return (T)(object)text;
            if (t.IsEnum) return (T)Enum.Parse(t, text);
            return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Every non-null value is written here and defaultValue and forceSave are ignored,
                // whereas the game's Scribe_Values.Look leaves out a value equal to defaultValue
                // unless forceSave is true.
                if (value != null) Scribe.curNode.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.curNode?.Element(label);
                value = el == null ? defaultValue : Scribe.FromText<T>(el.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var el = new XElement(label);
                foreach (T item in list)
                {
                    var li = new XElement("li");
                    if (lookMode == LookMode.Deep) Scribe.Within(li, ((IExposable)item).ExposeData);
                    else li.Value = Scribe.ToText(item);
                    el.Add(li);
                }
                Scribe.curNode.Add(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.curNode?.Element(label);
                if (el == null) { list = null; return; }
                list = new List<T>();
                foreach (XElement li in el.Elements("li"))
                {
                    if (lookMode == LookMode.Deep)
                    {
                        T item = Activator.CreateInstance<T>();
                        Scribe.Within(li, ((IExposable)item).ExposeData);
                        list.Add(item);
                    }
                    else list.Add(Scribe.FromText<T>(li.Value));
                }
            }
            else if (Scribe.mode == LoadSaveMode.PostLoadInit && lookMode == LookMode.Deep && list != null)
            {
                foreach (T item in list) Scribe.Within(null, ((IExposable)item).ExposeData);
            }
        }
    }
}
