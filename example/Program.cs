using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;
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
                using var program = new DesktopPlayerBuildProgram(args);
                program.RunBuildProgram();
                // The host's part: build what the program declared.
                Backend.Current.Build("Player");
                return 0;
            }
            catch (Exception e)
            {
                PlayerBuildProgramBase.EmitError(e.Message);
                return 1;
            }
        }
    }
}
