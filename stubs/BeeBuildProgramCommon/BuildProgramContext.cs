// Stand-in for the build program host's context: reads the input data file, collects the output
// data, owns the backend and resolves package paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bee.Core;
using BeeBuildProgramCommon.Data;
using NiceIO;

namespace BeeBuildProgramCommon
{
    /// <summary>
    /// args[0] is the output data file, args[1] the input data file: one JSON object with a member
    /// per data class, keyed by the class name.
    /// </summary>
    public class BuildProgramContext : IDisposable
    {
        readonly NPath _outputDataPath;

        public BuildProgramContext(string[] args)
        {
            _outputDataPath = args[0];
            InputData = new InputData(JsonNode.Parse(File.ReadAllText(args[1])).AsObject());
            Backend.Current = Backend;
        }

        public InputData InputData { get; }
        public OutputData OutputData { get; } = new();
        public Backend Backend { get; } = new();

        public void Dispose() => _outputDataPath.WriteAllText(JsonSerializer.Serialize(OutputData.Values, new JsonSerializerOptions { WriteIndented = true }));
    }

    public class InputData
    {
        readonly JsonObject _data;

        public InputData(JsonObject data) => _data = data;

        public T Get<T>() => TryGet<T>(out var value) ? value : throw new InvalidOperationException($"The input data has no {typeof(T).Name}.");

        public bool TryGet<T>(out T value)
        {
            value = _data.TryGetPropertyValue(typeof(T).Name, out var node) ? node.Deserialize<T>() : default;
            return value != null;
        }
    }

    public class OutputData
    {
        internal Dictionary<string, object> Values { get; } = new();

        public void Add(object data) => Values[data.GetType().Name] = data;
    }

    public static class Packages
    {
        static PackageInfo[] s_Packages = Array.Empty<PackageInfo>();

        public static void Initialize(PackageInfo[] packages) => s_Packages = packages ?? Array.Empty<PackageInfo>();

        /// <summary>
        /// "Packages/name/rest" becomes "rest" under the resolved folder of that package; other
        /// paths stay as they are.
        /// </summary>
        public static NPath Resolve(NPath path)
        {
            var parts = path.ToString().Split('/', 3);
            var package = parts.Length > 1 && parts[0] == "Packages" ? s_Packages.FirstOrDefault(p => p.Name == parts[1]) : null;
            return package == null ? path : new NPath(package.ResolvedPath).Combine(parts.Length > 2 ? parts[2] : ".");
        }
    }
}

namespace BeeBuildProgramCommon.Data
{
    public class PackageInfo
    {
        public string Name { get; set; }
        public string ResolvedPath { get; set; }
    }

    public class ConfigurationData
    {
        public string DotNetExe { get; set; }
        public string NetCoreRunPath { get; set; }
        public PackageInfo[] Packages { get; set; }
        public bool EmitDataForBeeWhy { get; set; }
        public string Il2CppPath { get; set; }
        public string Il2CppDir { get; set; }
        public string UnityLinkerPath { get; set; }
        public string EditorContentsPath { get; set; }
    }
}
