// Stand-in for the build backend's tools: a string hash for short paths and the process arguments
// type.
using System;

namespace Bee.Tools
{
    /// <summary>
    /// Knuth's multiplicative string hash; the same input always gives the same text.
    /// </summary>
    public class KnuthHash
    {
        ulong _value = 3074457345618258791ul;

        public void Add(object value)
        {
            foreach (var c in value.ToString())
                _value = (_value + c) * 3074457345618258799ul;
        }

        /// <summary>
        /// The first <paramref name="length"/> hex digits of the hash, at most 16.
        /// </summary>
        public string GetStringValue(int length) => _value.ToString("x16").Substring(0, Math.Min(length, 16));
    }

    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable { get; set; }
            public string Arguments { get; set; }
        }
    }
}
