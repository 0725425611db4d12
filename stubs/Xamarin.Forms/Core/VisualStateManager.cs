// Stand-in for Xamarin.Forms: VisualStateManager, VisualStateGroupList, VisualStateGroup, VisualState.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    public static class VisualStateManager
    {
        public class CommonStates
        {
            public const string Normal = "Normal";
            public const string Disabled = "Disabled";
            public const string Focused = "Focused";
            public const string Selected = "Selected";
        }

        /// <summary>
        /// The default value creator builds its list without IsDefault, so IsDefault reads false on
        /// an element's default list here. Xamarin.Forms creates that list with new
        /// VisualStateGroupList(true).
        /// </summary>
        public static readonly BindableProperty VisualStateGroupsProperty = BindableProperty.CreateAttached("VisualStateGroups", typeof(VisualStateGroupList), typeof(VisualElement), null,
            coerceValue: (b, v) =>
            {
                // one list per element: a list already used elsewhere (e.g. from a style setter) is copied
                var list = v as VisualStateGroupList;
                if (list != null && list.VisualElement != null && list.VisualElement != b) list = list.Clone();
                return list;
            },
            propertyChanged: (b, o, n) =>
            {
                if (o is VisualStateGroupList ol) { ol.Unapply(); ol.VisualElement = null; }
                if (n is VisualStateGroupList nl) { nl.VisualElement = (VisualElement)b; ((VisualElement)b).ChangeVisualState(); }
            },
            defaultValueCreator: b => new VisualStateGroupList { VisualElement = (VisualElement)b });

        public static IList<VisualStateGroup> GetVisualStateGroups(VisualElement visualElement) => (IList<VisualStateGroup>)visualElement.GetValue(VisualStateGroupsProperty);
        public static void SetVisualStateGroups(VisualElement visualElement, VisualStateGroupList value) => visualElement.SetValue(VisualStateGroupsProperty, value);

        public static bool GoToState(VisualElement visualElement, string name)
        {
            if (visualElement == null || !visualElement.IsSet(VisualStateGroupsProperty)) return false;
            var groups = (VisualStateGroupList)visualElement.GetValue(VisualStateGroupsProperty);
            foreach (var group in groups)
            {
                if (group.CurrentState?.Name == name) return true;
                var target = group.States.FirstOrDefault(s => s.Name == name);
                if (target == null) continue;
                group.GoTo(visualElement, target);
                return true;
            }
            return false;
        }
    }

    public class VisualStateGroupList : IList<VisualStateGroup>
    {
        readonly List<VisualStateGroup> groups = new List<VisualStateGroup>();
        public VisualStateGroupList() { }
        public VisualStateGroupList(bool isDefault) { IsDefault = isDefault; }
        internal bool IsDefault { get; }
        internal VisualElement VisualElement { get; set; }

        internal VisualStateGroupList Clone()
        {
            var c = new VisualStateGroupList();
            foreach (var g in groups) c.Add(g.Clone());
            return c;
        }

        internal void Unapply() { foreach (var g in groups) g.Leave(); }

        public VisualStateGroup this[int index] { get => groups[index]; set => groups[index] = value; }
        public int Count => groups.Count;
        public bool IsReadOnly => false;
        /// <summary>
        /// Add, Insert and the indexer accept repeated group names, or repeated state names across
        /// groups, without a check. Xamarin.Forms validates each addition and throws
        /// InvalidOperationException on such duplicates.
        /// </summary>
        public void Add(VisualStateGroup item) => groups.Add(item);
        public void Clear() => groups.Clear();
        public bool Contains(VisualStateGroup item) => groups.Contains(item);
        public void CopyTo(VisualStateGroup[] array, int arrayIndex) => groups.CopyTo(array, arrayIndex);
        public IEnumerator<VisualStateGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(VisualStateGroup item) => groups.IndexOf(item);
        public void Insert(int index, VisualStateGroup item) => groups.Insert(index, item);
        public bool Remove(VisualStateGroup item) => groups.Remove(item);
        public void RemoveAt(int index) => groups.RemoveAt(index);
    }

    [Xamarin.Forms.Xaml.RuntimeNameProperty(nameof(Name))]
    [ContentProperty(nameof(States))]
    public sealed class VisualStateGroup
    {
        readonly List<Action> undo = new List<Action>();

        public Type TargetType { get; set; }
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
        public VisualState CurrentState { get; internal set; }

        internal VisualStateGroup Clone()
        {
            var c = new VisualStateGroup { Name = Name, TargetType = TargetType };
            foreach (var s in States) c.States.Add(s.Clone());
            return c;
        }

        internal void GoTo(VisualElement element, VisualState state)
        {
            Leave();
            foreach (var s in state.Setters) undo.Add(s.Apply(element));
            CurrentState = state;
        }

        internal void Leave()
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
            CurrentState = null;
        }
    }

    [Xamarin.Forms.Xaml.RuntimeNameProperty(nameof(Name))]
    public sealed class VisualState
    {
        public string Name { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public Type TargetType { get; set; }

        internal VisualState Clone()
        {
            var c = new VisualState { Name = Name, TargetType = TargetType };
            foreach (var s in Setters) c.Setters.Add(s);
            return c;
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    // The property that x:Name also sets on a non-element object (e.g. VisualState.Name).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class RuntimeNamePropertyAttribute : Attribute
    {
        public RuntimeNamePropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
