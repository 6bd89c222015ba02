using System;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Marks a property that takes a positional (unnamed) argument of a verb: its name for the
    /// help text, and its index among the positional arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ValueAttribute : Attribute
    {
        public ValueAttribute(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }

        public int Index { get; }

        public bool Required { get; set; }

        public string HelpText { get; set; }
    }
}
