using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Bee.BuildLogic;

namespace Example
{
    /// <summary>
    /// A desktop platform's build program: the player's data sits beside it in "Name_Data".
    /// </summary>
    public class DesktopPlayerBuildProgram : PlayerBuildProgramBase
    {
        public DesktopPlayerBuildProgram(string[] args) : base(args)
        {
        }

        protected override NPath PlayerDataDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Data";
        protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";
        protected override NPath PlayerLibDir => DestinationPath.Parent;
        protected override NPath GeneratedCodeLibraryExtension => ".so";
        protected override string Il2CppPlatformName => "Linux";
        protected override NPath BurstPluginSourcePath => $"{PlayerBuildConfig.StagingArea}/BurstOutput";

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new PlatformBuildLogic();

        public override IEnumerable<NPath> SetupPlayerBuild() => base.SetupPlayerBuild().Concat(SetupAppInfo());
    }

    public static class Program
    {
        /// <summary>
        /// args[0] is handed to C# actions, args[1] is the output data file, args[2] the input data file.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // The host's part: build what the program declared, then declare again with a fresh
                // program, as the backend reruns a build program whose listed folders changed (the
                // linker's and the converter's output), until the graph stays the same.
                NPath[] declared = null;
                while (true)
                {
                    using var program = new DesktopPlayerBuildProgram(args);
                    Backend.Current.RegisterRPCHandler("GenerateNativePluginsForAssemblies", GenerateNativePlugins);
                    program.RunBuildProgram();
                    var outputs = Backend.Current.AllOutputFiles;
                    if (declared != null && outputs.SequenceEqual(declared))
                        return 0;
                    declared = outputs;
                    Backend.Current.Build("Player");
                }
            }
            catch (Exception e)
            {
                PlayerBuildProgramBase.EmitError(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Stands in for the editor's callback that makes native plugins of the managed assemblies:
        /// one plugin naming them, one a line, and no symbols.
        /// </summary>
        static void GenerateNativePlugins(object argument)
        {
            var arguments = (GenerateNativePluginsForAssembliesArgs)argument;
            File.WriteAllLines($"{arguments.PluginOutputFolder}/lib_burst_generated.so", arguments.Assemblies);
            File.WriteAllText($"{arguments.SymbolOutputFolder}/no_symbols_were_generated.txt", "");
        }
    }
}
