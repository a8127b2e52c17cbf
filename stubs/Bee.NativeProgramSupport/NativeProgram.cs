// Stand-in for the build backend's native program support: declares the lump, compile and link
// actions of a C++ program for the machine's C++ compiler.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public class Architecture
    {
        public static readonly Architecture x86 = new("x86"), x64 = new("x64"), Armv7 = new("armv7"), Arm64 = new("arm64");

        protected Architecture(string displayName) => DisplayName = displayName;

        public string DisplayName { get; }
    }

    public class EmscriptenArchitecture : Architecture
    {
        public static readonly EmscriptenArchitecture Wasm = new("wasm"), AsmJs = new("asmjs");

        EmscriptenArchitecture(string displayName) : base(displayName)
        {
        }
    }

    public class NativeProgramFormat
    {
        public NativeProgramFormat(string extension) => Extension = extension;

        public string Extension { get; }
    }

    public class ToolChain
    {
        public ToolChain(Architecture architecture) => Architecture = architecture;

        public Architecture Architecture { get; }
        public string Compiler => "c++";
        public NativeProgramFormat DynamicLibraryFormat { get; } = new("so");
        public NativeProgramFormat StaticLibraryFormat { get; } = new("a");
    }

    public class ToolchainNotFoundException : Exception
    {
        public ToolchainNotFoundException(string message) : base(message)
        {
        }
    }

    public class NativeProgramConfiguration
    {
        public ToolChain ToolChain { get; init; }
        public string Identifier { get; init; }
        public string[] CompilerFlags { get; init; } = Array.Empty<string>();
        public string[] LinkerFlags { get; init; } = Array.Empty<string>();
    }

    public class BuiltNativeProgram
    {
        public BuiltNativeProgram(params NPath[] paths) => Paths = paths;

        public NPath[] Paths { get; }

        public BuiltNativeProgram DeployTo(NPath directory) =>
            new(Paths.Select(p => Backend.Current.SetupCopyFile(directory.Combine(p.FileName), p)).ToArray());
    }

    public class Executable : BuiltNativeProgram
    {
        public Executable(NPath path) : base(path)
        {
        }
    }

    public class StaticLibrary : BuiltNativeProgram
    {
        public StaticLibrary(NPath path) : base(path)
        {
        }
    }

    public class LibraryList : List<(Func<NativeProgramConfiguration, bool> Filter, BuiltNativeProgram Library)>
    {
        public void Add(Func<NativeProgramConfiguration, bool> filter, BuiltNativeProgram library) => Add((filter, library));
    }

    public abstract class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory { get; set; }

        public abstract NPath Root { get; }

        public abstract NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier);

        protected internal abstract NPath ForObjectFileImpl(NPath sourceFile, string objectExtension);
    }

    public class NativeProgram
    {
        public NativeProgram(string name) => Name = name;

        public string Name { get; }
        /// <summary>Source files, and folders whose .cpp files are compiled as one lump file.</summary>
        public NPathList Sources { get; } = new();
        public NPathList NonLumpableFiles { get; } = new();
        public LibraryList Libraries { get; } = new();

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration config, NativeProgramFormat format, NPath outputPath)
        {
            var policy = ArtifactLocationPolicy.Factory(this, config);
            var objects = new List<NPath>();
            var excluded = NonLumpableFiles.Select(f => f.MakeAbsolute()).ToArray();
            foreach (var source in Sources.Distinct())
            {
                var file = source;
                if (!source.HasExtension("c", "cc", "cpp"))
                {
                    file = policy.ForGeneratedLumpCppFilePath(source, "cpp", 0);
                    Backend.Current.AddCSharpAction("LumpCpp", new[] { file }, new[] { source }, context => context.Targets[0].WriteAllText(
                        string.Concat(source.Files("*.cpp").Select(f => f.MakeAbsolute()).Except(excluded).Select(f => $"#include {f.InQuotes()}\n"))));
                }

                var objectFile = policy.ForObjectFileImpl(file, "o");
                Backend.Current.AddAction("C_Cpp", new[] { objectFile }, new[] { file }, config.ToolChain.Compiler,
                    new[] { "-c", "-fPIC", file.InQuotes(), "-o", objectFile.InQuotes() }.Concat(config.CompilerFlags).ToArray());
                objects.Add(objectFile);
            }

            var output = outputPath ?? policy.Root.Combine($"{Name}.{format.Extension}");
            var libraries = Libraries.Where(l => l.Filter(config)).SelectMany(l => l.Library.Paths).ToArray();
            var archive = format == config.ToolChain.StaticLibraryFormat;
            var arguments = archive
                ? new[] { "rcs", output.InQuotes() }.Concat(objects.Select(o => o.InQuotes()))
                : new[] { "-shared", "-o", output.InQuotes() }.Concat(objects.Concat(libraries).Select(o => o.InQuotes())).Concat(config.LinkerFlags);
            Backend.Current.AddAction(archive ? "Archive" : "Link", new[] { output }, objects.Concat(libraries).ToArray(),
                archive ? "ar" : config.ToolChain.Compiler, arguments.ToArray());
            return new BuiltNativeProgram(output);
        }
    }
}
