// Stand-in for the build backend's helpers: copy and text file actions, the profiler, the host
// platform and sequence extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public class CopyTool
    {
        static readonly CopyTool s_Instance = new();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath source) => Backend.Current.SetupCopyFile(destination, source);
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents)
        {
            Backend.Current.AddCSharpAction("WriteText", new[] { path }, Array.Empty<NPath>(), context => context.Targets[0].WriteAllText(contents));
            return path;
        }
    }

    /// <summary>
    /// Sections pass straight through: nothing is timed.
    /// </summary>
    public class TinyProfiler2 : IDisposable
    {
        public static TinyProfiler2 Global { get; } = new();

        public IDisposable Section(string name) => this;

        public T Section<T>(string name, Func<T> section) => section();

        public void Dispose()
        {
        }
    }

    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();

        public static T Pick<T>(T mac, T linux, T windows) => IsWindows ? windows : OperatingSystem.IsMacOS() ? mac : linux;
    }

    public static class EnumerableExtensions
    {
        public static bool Empty<T>(this IEnumerable<T> items) => !items.Any();

        public static IEnumerable<T> IfEmpty<T>(this IEnumerable<T> items, Func<IEnumerable<T>> fallback) => items.Any() ? items : fallback();

        public static string SeparateWithSpace(this IEnumerable<string> items) => string.Join(" ", items);
    }
}
