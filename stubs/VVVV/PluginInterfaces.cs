// Stand-in for vvvv (beta), the host program: the plug-in interfaces (VVVV.PluginInterfaces.V1 and
// V2) that the nodes are written against. The host itself is example/, which creates the pins.
using System;
using System.Collections;
using System.Collections.Generic;

namespace VVVV.PluginInterfaces.V1
{
    public interface IPluginEvaluate
    {
        void Evaluate(int SpreadMax);
    }
}

namespace VVVV.PluginInterfaces.V2
{
    public enum StringType
    {
        String,
        Filename,
    }

    public enum PinVisibility
    {
        True,
        OnlyInspector,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Help { get; set; }
        public string Tags { get; set; }
        public string Author { get; set; }
        public bool AutoEvaluate { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OutputAttribute : Attribute
    {
        public string Name { get; }

        public OutputAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InputAttribute : OutputAttribute
    {
        public InputAttribute(string name) : base(name) { }

        public StringType StringType { get; set; }
        public bool IsToggle { get; set; }
        public bool IsBang { get; set; }
        public bool IsSingle { get; set; }
        public bool DefaultBoolean { get; set; }
        public double DefaultValue { get; set; }
        public string DefaultEnumEntry { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public PinVisibility Visibility { get; set; }
    }

    public interface ISpread<T> : IEnumerable<T>
    {
        int SliceCount { get; set; }
        T this[int index] { get; set; }
        bool IsChanged { get; }
    }

    public interface IDiffSpread<T> : ISpread<T>
    {
    }

    /// <summary>
    /// A pin's spread. Slice i is read and written at i modulo the slice count, so a shorter spread
    /// repeats; a new pin holds one default slice.
    /// </summary>
    public class Pin<T> : IDiffSpread<T>
    {
        private List<T> _slices = new List<T> { default(T) };

        /// <summary>
        /// Set by the host once a frame, before the node is evaluated.
        /// </summary>
        public bool IsChanged { get; set; }

        public int SliceCount
        {
            get { return _slices.Count; }
            set
            {
                // Growing keeps the slices there are and adds default ones.
                while (_slices.Count < value)
                    _slices.Add(default(T));
                if (_slices.Count > value)
                    _slices.RemoveRange(value, _slices.Count - value);
            }
        }

        public T this[int index]
        {
            get { return _slices[index % _slices.Count]; }
            set { _slices[index % _slices.Count] = value; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _slices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
