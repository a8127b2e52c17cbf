// Stand-in for the build backend: records the build graph the build program declares and runs it
// for an alias in this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bee.Tools;
using NiceIO;

namespace Bee.Core
{
    public class Backend
    {
        public static Backend Current { get; set; }

        readonly List<BackendAction> _actions = new();
        readonly Dictionary<NPath, BackendAction> _producers = new();
        readonly Dictionary<string, List<NPath>> _aliases = new();
        readonly Dictionary<string, Action<object>> _rpcHandlers = new();

        public IReadOnlyList<BackendAction> Actions => _actions;
        public NPath[] AllOutputFiles => _actions.SelectMany(a => a.Targets).ToArray();
        public List<NPath> FilesInfluencingGraph { get; } = new();
        public HashSet<string> ExtensionsScannedByHash { get; } = new();
        public Shell.ExecuteArgs CSharpActionsRunner { get; private set; }
        public NPath DotNetExe { get; set; }
        public bool EmitDataForBeeWhy { get; set; }

        public void RegisterFileInfluencingGraph(NPath file) => FilesInfluencingGraph.Add(file);
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(params string[] extensions) => ExtensionsScannedByHash.UnionWith(extensions);
        public void ConfigureCSharpActions(Shell.ExecuteArgs runner) => CSharpActionsRunner = runner;

        public void AddAliasDependency(string alias, NPath[] paths)
        {
            if (!_aliases.TryGetValue(alias, out var list))
                _aliases[alias] = list = new List<NPath>();
            list.AddRange(paths);
        }

        /// <summary>
        /// The host's part: registers the callback that RPC actions of this name run.
        /// </summary>
        public void RegisterRPCHandler(string name, Action<object> handler) => _rpcHandlers[name] = handler;

        void Add(string name, NPath[] targets, NPath[] inputs, string commandLine, Action<CSharpActionContext> run)
        {
            var action = new BackendAction { Name = name, Targets = targets, Inputs = inputs, CommandLine = commandLine, Run = run };
            foreach (var target in targets)
            {
                if (_producers.TryGetValue(target.MakeAbsolute(), out var other) && other != action)
                    throw new InvalidOperationException($"{name} writes '{target}', which {other.Name} already writes.");
                _producers[target.MakeAbsolute()] = action;
            }
            _actions.Add(action);
        }

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringRepresentation, string[] commandLineArguments,
            bool allowUnexpectedOutput = false, string[] allowedOutputSubstrings = null, NPath[] allowedOutputFiles = null, string responseFileData = null)
        {
            var commandLine = string.Join(" ", commandLineArguments.Prepend(executableStringRepresentation));
            Add(actionName, targetFiles, inputs, commandLine, _ => RunCommand(actionName, commandLine));
        }

        public void AddCSharpAction(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext> action) =>
            Add(actionName, targetFiles, inputs, null, action);

        public void AddRPCAction<T>(RPCActionArgs<T> args) =>
            Add(args.Name, args.OutputDirectories.ToArray(), args.Inputs.ToArray(), null, _ =>
            {
                if (!_rpcHandlers.TryGetValue(args.Name, out var handler))
                    throw new InvalidOperationException($"The host has no handler for the RPC action {args.Name}.");
                args.OutputDirectories.ForEach(d => Directory.CreateDirectory(d.ToString()));
                handler(args.Argument);
            });

        public NPath SetupCopyFile(NPath target, NPath source)
        {
            Add("Copy", new[] { target }, new[] { source }, null, _ =>
            {
                if (File.Exists(target.ToString()) || Directory.Exists(target.ToString()))
                    File.Delete(target.ToString());
                var link = new FileInfo(source.ToString()).LinkTarget;
                if (link != null)
                    File.CreateSymbolicLink(target.ToString(), link);
                else
                    File.Copy(source.ToString(), target.ToString());
            });
            return target;
        }

        /// <summary>
        /// The host's part: runs every action the alias needs once, the producers of an action's
        /// inputs before it.
        /// </summary>
        public void Build(string alias)
        {
            if (!_aliases.TryGetValue(alias, out var paths))
                throw new ArgumentException($"No alias '{alias}' was declared.");
            var done = new HashSet<BackendAction>();
            foreach (var path in paths)
                Build(path, done);
        }

        void Build(NPath path, HashSet<BackendAction> done)
        {
            var full = path.MakeAbsolute();
            var action = _producers.GetValueOrDefault(full) ?? _producers.FirstOrDefault(p => full.IsChildOf(p.Key)).Value;
            if (action == null || !done.Add(action))
                return;
            foreach (var input in action.Inputs)
                Build(input, done);
            foreach (var target in action.Targets)
                Directory.CreateDirectory(target.MakeAbsolute().Parent.ToString());
            Console.WriteLine($"{action.Name} {action.Targets.FirstOrDefault()}");
            action.Run(new CSharpActionContext { Inputs = action.Inputs, Targets = action.Targets });
        }

        static void RunCommand(string name, string commandLine)
        {
            var startInfo = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(commandLine);
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Console.Write(output.Result + errors);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{name} failed with exit code {process.ExitCode}: {commandLine}");
        }
    }

    public class BackendAction
    {
        public string Name { get; init; }
        public NPath[] Targets { get; init; }
        public NPath[] Inputs { get; init; }
        /// <summary>The shell command of a command action; null for one that runs in this process.</summary>
        public string CommandLine { get; init; }
        internal Action<CSharpActionContext> Run { get; init; }
    }

    public class CSharpActionContext
    {
        public NPath[] Inputs { get; init; }
        public NPath[] Targets { get; init; }
    }

    public class NPathList : List<NPath>
    {
        public void Add(IEnumerable<NPath> paths) => AddRange(paths);
    }

    public class RPCActionArgs<T>
    {
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public T Argument { get; set; }
        public List<NPath> OutputDirectories { get; } = new();
        public NPathList Inputs { get; } = new();
    }
}
