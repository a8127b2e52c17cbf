/*
 * Builds a player by describing the build as a dependency graph for the Bee backend rather than by
 * running the steps directly. The constructor reads the player, il2cpp and editor configuration
 * from the build context's input data and sets up the backend's artifact locations, C# action
 * runner and hashing rules. RunBuildProgram then calls SetupPlayerBuild, which in order sets up
 * data-file copies, plugin copies, managed-assembly linking, il2cpp conversion and native
 * compilation, and copying of il2cpp data. Each step returns target paths, and all of them become
 * dependencies of the "Player" alias. CreateOutputData then reports the shippable outputs.
 * Subclasses supply platform folders, library formats and platform build logic through the
 * abstract and virtual members, and can produce a shell script that runs il2cpp inside an IDE
 * project.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using BeeBuildProgramCommon;
using BeeBuildProgramCommon.Data;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.Api.Attributes;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.Linker.Api;
using Unity.Options;


namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Abstract base for one platform's player build program; a subclass fills in the platform
    /// folders and build logic, and the entry point constructs it with the command-line arguments,
    /// calls RunBuildProgram and disposes it.
    /// </summary>
    public abstract class PlayerBuildProgramBase : IDisposable
    {
        /// <summary>
        /// Created in the constructor from every command-line argument after the first; Dispose
        /// disposes it and sets it to null, and every member that reads InputData or OutputData
        /// depends on it still being set.
        /// </summary>
        protected BuildProgramContext m_Context;
        /// <summary>
        /// Relative path "Library/Bee/artifacts/&lt;ArtifactsSubFolderName&gt;"; everything under
        /// it counts as intermediate output, and CreateOutputData leaves it out of the shipped file
        /// list.
        /// </summary>
        protected NPath m_Artifacts;
        protected const string m_PlayerAlias = "Player";
        /// <summary>
        /// Appended to the destination file name without its extension to name the backup folder,
        /// so "Build/Game.exe" gives "Build/Game_BackUpThisFolder_ButDontShipItWithYourGame".
        /// </summary>
        protected const string kBackupFolderPostfix = "_BackUpThisFolder_ButDontShipItWithYourGame";


        /// <summary>
        /// Filled by SetupUnityLinker with the targets produced by the feature checks; it stays
        /// null until SetupPlayerBuild has run.
        /// </summary>
        protected List<NPath> m_FeaturesCheckedList;

        protected NPath DestinationPath
        {
            get { return PlayerBuildConfig.DestinationPath; }
        }

        /// <summary>
        /// Relative folder name; SetupCopyDataManaged joins it under PlayerDataDir, so managed
        /// assemblies land in "&lt;PlayerDataDir&gt;/Managed".
        /// </summary>
        protected NPath PlayerMonoDataDir
        {
            get { return "Managed"; }
        }

        /// <summary>
        /// Relative folder under PlayerDataDir that receives the il2cpp Metadata and Resources
        /// copies made in SetupCopyDataIl2cpp.
        /// </summary>
        protected virtual NPath PlayerIl2CppDataDir
        {
            get { return "il2cpp_data"; }
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        public ConfigurationData EditorConfig { get; }
        public NPath Artifacts => m_Artifacts;
                /// <summary>
                /// Sits beside the destination, not inside it, so for "Build/Game.exe" it is
                /// "Build/Game_BackUp...". SetupCopyDataIl2cpp and the native plugin step put the
                /// generated C++ sources, the stripped assemblies and the plugin symbols here.
                /// </summary>
                protected virtual NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}{kBackupFolderPostfix}";
        /// <summary>
        /// False when a platform returns null for PlayerLibDir, and then SetupCopyDataIl2cpp does
        /// not call SetupCopyIl2CppLibraries at all.
        /// </summary>
        protected virtual bool Il2CppLibrariesAllowed => PlayerLibDir != null;
        protected virtual NPath BaseLibDir => PlatformBuildTargetDir;
        protected virtual bool CopyIl2CppResources => true;
        protected virtual string StreamingAssetsFolderName => "StreamingAssets";
        protected virtual Func<NPath, bool> CopyIl2CppEtcFilter => file => true;
        /// <summary>
        /// Folder where the linker writes the stripped assemblies; Il2CppDataFor lists it to get
        /// the conversion inputs, and the il2cpp backup copies it.
        /// </summary>
        protected NPath LinkerOutput => $"{m_Artifacts}/ManagedStripped";
        protected virtual IEnumerable<NPath> AdditionalUnityLinkerInputDirectories => Array.Empty<NPath>();
        protected NPath LinkerToEditorData => $"{LinkerOutput}/UnityLinkerToEditorData.json";
        /// <summary>
        /// Made absolute, unlike the other artifact paths, because it is passed to il2cpp as its
        /// generated code and data folders and is also used as the deploy directory for the native
        /// build.
        /// </summary>
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput".ToNPath().MakeAbsolute();

        protected NPath CoreCLRSharedFolder => $"{PlatformBuildTargetDir}/Variations/CoreCLRShared";
        /// <summary>
        /// Null by default; Il2CppDataFor's null-conditional ToString then passes null for the
        /// external libil2cpp setting.
        /// </summary>
        protected virtual NPath ExternalLibIl2Cpp => null;
        /// <summary>
        /// Defaults to the plugins folder; both the Burst plugin copies and the plugins produced by
        /// the native-plugin callback go here.
        /// </summary>
        protected virtual NPath BurstPluginDestinationPath => PlayerPluginsDir;
                /// <summary>
                /// Staging-area folder whose contents SetupDataFiles copies into the data folder,
                /// keeping the "UnitySubsystems" folder name in their relative paths.
                /// </summary>
                protected virtual NPath UnitySubsystemsPath => PlayerBuildConfig.StagingArea + "/Data/UnitySubsystems";
                /// <summary>
                /// Uses the runtime type's assembly, so the folder is the one holding the platform
                /// subclass's DLL, not this base class's; BaseLibDir defaults to it.
                /// </summary>
                protected NPath PlatformBuildTargetDir => GetType().Assembly.Location.ToNPath().Parent;

        /// <summary>
        /// Null by default; the value goes unchanged into the linker request's Architecture field.
        /// </summary>
        protected virtual string LinkerArchitecture => null;
        /// <summary>
        /// May be null; SetupPlayerDataFile then sets up nothing, so no data, managed-assembly or
        /// il2cpp data copies are made.
        /// </summary>
        protected abstract NPath PlayerDataDir { get; }

        protected abstract NPath PlayerPluginsDir { get; }

        /// <summary>
        /// Destination folder for the built game assembly; returning null turns off that copy
        /// through Il2CppLibrariesAllowed.
        /// </summary>
        protected abstract NPath PlayerLibDir { get; }

        /// <summary>
        /// Extension including its dot, such as ".dll", used to name GameAssembly and the
        /// placeholder for generated native plugins.
        /// </summary>
        protected abstract NPath GeneratedCodeLibraryExtension { get; }

        /// <summary>
        /// Called once for each SetupIl2Cpp call with the environment data just built;
        /// SetupIl2CppBuild calls methods on the result without a null check.
        /// </summary>
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected abstract string Il2CppPlatformName { get; }

        /// <summary>
        /// When null, SetupCopyPlugins copies no Burst plugins; when set, each file and each
        /// subfolder in it is copied into BurstPluginDestinationPath.
        /// </summary>
        protected abstract NPath BurstPluginSourcePath { get; }

        /// <summary>
        /// Where the boot.config with an added build GUID is written; when NoGUID is set it is a
        /// plain copy of BootConfigSrc.
        /// </summary>
        NPath BootConfigArtifact => Artifacts.Combine("boot.config");
        NPath BootConfigSrc => PlayerBuildConfig.DataFolder + "/boot.config";
        /// <summary>
        /// Third command-line argument, or null when there are fewer than three; when set, it is an
        /// input of the boot-config GUID action, so a change to the input data also gives a new
        /// GUID.
        /// </summary>
        NPath InputDataPath { get; init; }

        /// <summary>
        /// Returns an empty sequence when PlayerDataDir is null and otherwise one copy target at
        /// "&lt;PlayerDataDir&gt;/&lt;dataRelativePath&gt;". Callers flatten the result with
        /// SelectMany or AddRange, so a platform without a data folder skips these copies without
        /// any special case.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (PlayerDataDir == null)
                yield break;
            yield return FilesHelper.SetupCopyFile($"{PlayerDataDir}/{dataRelativePath}", srcFile);
        }

        /// <summary>
        /// Exact, case-sensitive match on the configured name: "arm64" maps to Arm64, "Arm64"
        /// throws NotImplementedException. Plugin architectures in CanLinkPlugin go through the
        /// same mapping, so an unknown plugin architecture also throws.
        /// </summary>
        protected virtual Architecture ParseArchitecture(string architectureName)
        {
            switch (architectureName)
            {
                case "x86":
                    return Architecture.x86;
                case "x64":
                    return Architecture.x64;
                case "armv7":
                    return Architecture.Armv7;
                case "arm64":
                    return Architecture.Arm64;
                case "Wasm":
                    return EmscriptenArchitecture.Wasm;
                case "AsmJS":
                    return EmscriptenArchitecture.AsmJs;
                default:
                    throw new NotImplementedException("Unsupported architecture '" + architectureName + "'");
            }
        }

        /// <summary>
        /// Reads the configured architecture again on each access and returns a new array. The
        /// combined name "x64arm64" yields x64 then Arm64, and SetupIl2CppBuild builds one native
        /// program for each entry, while SetupIl2Cpp uses only entry 0.
        /// </summary>
        protected virtual Architecture[] Architectures
        {
            get
            {
                string architectureName = m_Context.InputData.Get<PlayerBuildConfig>().Architecture;
                switch(architectureName)
                {
                    case "x64arm64":
                        return new Architecture[] { Architecture.x64, Architecture.Arm64 };
                    default:
                        return new [] { ParseArchitecture(architectureName) };
                }
            }
        }

        /// <summary>
        /// With an extension of ".dll" this is "GameAssembly.dll"; SetupIl2Cpp strips the extension
        /// again to name the generated-code program.
        /// </summary>
        protected virtual string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        /// <summary>
        /// When false, SetupRegistrationFilesForCodeStripping yields nothing and the linker request
        /// turns off engine module stripping even if the linker config asks for it.
        /// </summary>
        protected virtual bool SupportsEngineStripping => false;
        protected virtual bool AddEngineStrippingSourcesToIl2CppOutput => true;
        /// <summary>
        /// Read from the constructor before a subclass constructor body has run, so an override
        /// must not depend on fields that the subclass constructor sets.
        /// </summary>
        protected virtual string ArtifactsSubFolderName => GetType().Name;
        /// <summary>
        /// SetupIl2CppBuild passes this format for each toolchain; the default builds a dynamic
        /// library, which GetIl2CppBuildScript's lipo step also expects when it does not detect the
        /// host architecture.
        /// </summary>
        protected virtual NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.DynamicLibraryFormat;

        /// <summary>
        /// Reads Il2CppConfig, so it requires il2cpp configuration in the input data; full generic
        /// sharing is turned on only when the config enables it.
        /// </summary>
        protected virtual ConversionSettings CreateIl2CppConversionSettings() =>
            new()
            {
                EmitNullChecks = true,
                EnableStacktrace = false,
                EnableArrayBoundsCheck = true,
                EnableDivideByZeroCheck = false,
                EnableDeepProfiler = Il2CppConfig.EnableDeepProfilingSupport,
                GenericsOption = Il2CppConfig.EnableFullGenericSharing
                    ? GenericsOptions.EnableFullSharing
                    : GenericsOptions.None,
            };

        /// <summary>
        /// Writes to standard output with a "warning: " or "error: " prefix on the line; EmitError
        /// is used just before throwing on streaming asset conflicts.
        /// </summary>
        public static void EmitWarning(string msg) => Console.WriteLine("warning: " + msg);
        public static void EmitError(string msg) => Console.WriteLine("error: " + msg);

        /// <summary>
        /// args[0] is passed on to C# actions, args[1] onward go to the build context, and args[2]
        /// is also kept as InputDataPath. The artifact policy must be set and the editor config
        /// read before anything builds paths or actions, so this order has to stay.
        /// </summary>
        public PlayerBuildProgramBase(string[] args)
        {
            InputDataPath = args.Length > 2 ? args[2] : null;
            m_Context = new BuildProgramContext(args.Skip(1).ToArray());
            m_Artifacts = "Library/Bee/artifacts/" + ArtifactsSubFolderName;

            // The lambda captures the field, so any artifact location requested later resolves
            // under this program's artifact folder.
            ArtifactLocationPolicy.Factory = (program, configuration) => new PlayerBuildArtifactLocationPolicy(m_Artifacts, program, configuration);

            // Registers every DLL and EXE beside the platform assembly as influencing the graph,
            // so a rebuilt build program makes the backend regenerate the graph.
            foreach (var file in GetType().Assembly.Location.ToNPath().Parent.Files(new[] { "dll", "exe" }))
                Backend.Current.RegisterFileInfluencingGraph(file);

            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            // TryGet leaves Il2CppConfig null when the input data holds none; the conversion
            // settings, Il2CppDataFor and AdditionalCppFilesForIl2Cpp dereference it without a
            // check.
            m_Context.InputData.TryGet<Il2CppConfig>(out var il2CppConfig);
            Il2CppConfig = il2CppConfig;
            EditorConfig = m_Context.InputData.Get<ConfigurationData>();
            Backend.Current.DotNetExe = EditorConfig.DotNetExe;
            // C# actions such as WriteBootConfigAction run in a separate process: NetCoreRunPath
            // is started with this assembly's path and the quoted first argument, or an empty
            // string when no arguments were given.
            Backend.Current.ConfigureCSharpActions(new Bee.Tools.Shell.ExecuteArgs()
            {
                Executable = EditorConfig.NetCoreRunPath,
                Arguments = GetType().Assembly.Location.InQuotes() + " " + (args.Empty() ? "" : args[0].InQuotes()),
            });

            // Initialized before any setup method runs, because plugin, streaming asset and extra
            // C++ paths are passed through Packages.Resolve.
            Packages.Initialize(EditorConfig.Packages);

            m_Context.Backend.EmitDataForBeeWhy = EditorConfig.EmitDataForBeeWhy;

            ((Backend)m_Context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp("winmd", "dll", "pdb", "cpp", "cc", "c", "hpp", "h", "json",  "rsp", "xml", "txt", "config");
        }

        /// <summary>
        /// Disposes the build context and drops the reference; call it after RunBuildProgram has
        /// finished.
        /// </summary>
        public void Dispose()
        {
            m_Context.Dispose();
            m_Context = null;

        }

        /// <summary>
        /// ToArray forces the whole setup to run before CreateOutputData, which reads the backend's
        /// full output list and would otherwise miss targets that had not been added yet.
        /// </summary>
        public virtual void RunBuildProgram()
        {
            using (TinyProfiler2.Global.Section("RunBuildProgram"))
            {
                Backend.Current.AddAliasDependency(m_PlayerAlias, SetupPlayerBuild().ToArray());
                CreateOutputData();
            }
        }

        /// <summary>
        /// The Concat arguments are evaluated as soon as the lambda runs, so the steps are set up
        /// in this order: data files, plugins, linker, il2cpp build, il2cpp data copy. The il2cpp
        /// steps depend on the linker's output folder and on LinkerToEditorData, so the linker step
        /// has to come before them.
        /// </summary>
        public virtual IEnumerable<NPath> SetupPlayerBuild() =>
            TinyProfiler2.Global.Section("PlayerBuildProgramBase.SetupPlayerBuild",
                () => SetupDataFiles()
                    .Concat(SetupCopyPlugins())
                    .Concat(SetupUnityLinker())
                    .Concat(SetupIl2CppBuild())
                    .Concat(SetupCopyDataIl2cpp())
            );

        /// <summary>
        /// Keeps outputs under the destination's parent folder but not under artifacts. With
        /// destination "Build/Game.exe", "Build/Game_Data/x" is listed and
        /// "Library/Bee/artifacts/..." is not. With NoGUID the reported boot config is the source
        /// file, not the copied artifact.
        /// </summary>
        public virtual void CreateOutputData()
        {
            var filesToShipWithGame = m_Context.Backend.AllOutputFiles
                .Where(f => !f.IsChildOf(m_Artifacts) && f.IsChildOf(DestinationPath.Parent));

            m_Context.OutputData.Add(new BuiltFilesOutput
            {
                Files = filesToShipWithGame.Select(f => f.ToString()).ToArray(),
                BootConfigArtifact = (PlayerBuildConfig.NoGUID ? BootConfigSrc : BootConfigArtifact).ToString()
            });
        }

        /// <summary>
        /// Returns a new FeatureChecks on each access; SetupUnityLinker reads it twice, once in
        /// SetupVerifyManagedLibraries and once for the feature count.
        /// </summary>
        protected virtual FeatureChecks FeatureChecks => new FeatureChecks();

        /// <summary>
        /// Iterator, so nothing is set up until it is enumerated; SetupUnityLinker enumerates it
        /// once with ToList and keeps only the result values, which are the check output files.
        /// </summary>
        protected IEnumerable<NPath> SetupVerifyManagedLibraries(IEnumerable<NPath> assemblies)
        {
            var featuresArtifacts = $"{m_Artifacts}/Features";
            foreach (var result in FeatureExtractor.Setup(FeatureChecks, assemblies, featuresArtifacts))
            {
                yield return result.Value;
            }
        }

        /// <summary>
        /// Writes a two-line text file (company name, newline, product name) into the artifacts and
        /// copies it to "app.info" in the player data folder.
        /// </summary>
        protected IEnumerable<NPath> SetupAppInfo()
        {
            return SetupPlayerDataFile("app.info",
                TextFile.Setup($"{m_Artifacts}/Data/app.info",
                    string.Join("\n", PlayerBuildConfig.CompanyName, PlayerBuildConfig.ProductName)));
        }

        /// <summary>
        /// With NoGUID the source is copied as is. Otherwise a C# action appends a fresh GUID, and
        /// it depends on the whole data folder, the managed assemblies and the input data file, so
        /// a change to any of them regenerates the GUID.
        /// </summary>
        private NPath SetupBootConfig()
        {
            if (PlayerBuildConfig.NoGUID)
                return CopyTool.Instance().Setup(BootConfigArtifact , BootConfigSrc);

            var inputs = new List<NPath>();
            // Must stay first in the list, because WriteBootConfigAction reads context.Inputs[0]
            // as the text to extend.
            inputs.Add(BootConfigSrc);
            inputs.AddRange(new NPath(PlayerBuildConfig.DataFolder).Files(true));
            inputs.AddRange(PlayerBuildConfig.ManagedAssemblies.ToNPaths());

            if (InputDataPath != null)
                inputs.Add(InputDataPath);

            Backend.Current.AddCSharpAction("AddBootConfigGUID",
                new[] {BootConfigArtifact},
                inputs.ToArray(),
                WriteBootConfigAction);

            return BootConfigArtifact;

        }

        /// <summary>
        /// Runs in the C# action process. It appends a line "build-guid=" plus a new GUID in "N"
        /// format (32 hex digits, no hyphens) to the source text, so each run of the action gives a
        /// different value.
        /// </summary>
        static void WriteBootConfigAction(CSharpActionContext context)
        {
            string buildConfigString = context.Inputs[0].ReadAllText();
            buildConfigString += "build-guid=" + Guid.NewGuid().ToString("N") + "\n";
            context.Targets[0].WriteAllText(buildConfigString);
        }

        /// <summary>
        /// Collects copy targets for the data folder contents, boot.config, streaming assets and
        /// subsystem files. A conflict between a streaming assets callback and a project file is
        /// reported and thrown here, before any later build step is set up.
        /// </summary>
        private List<NPath> SetupDataFiles()
        {
            using (TinyProfiler2.Global.Section("SetupDataFiles"))
            {
                NPath assetsSourceDir = PlayerBuildConfig.DataFolder;
                var filesToCopyToDataFolder = new List<NPath>();

                // The Managed subfolder is left out because SetupUnityLinker copies assemblies
                // itself. Every file named boot.config, at any depth, is left out because it gets
                // the GUID treatment below.
                filesToCopyToDataFolder.AddRange(
                    assetsSourceDir.Files(true)
                        .Where(file =>
                            !file.IsSameAsOrChildOf($"{assetsSourceDir}/Managed") &&
                            file.FileName != "boot.config")
                        .SelectMany(file =>
                            SetupPlayerDataFile(file.RelativeTo(assetsSourceDir), file)
                        ));

                filesToCopyToDataFolder.AddRange(SetupPlayerDataFile("boot.config", SetupBootConfig()));

                NPath streamingAssetsSourceDir = "Assets/StreamingAssets";

                var streamingAssetsFiles = streamingAssetsSourceDir.FilesIfExists("*", true) // To mark StreamingAssets as an input dependency for BeeNet to avoid dirty tracking
                    .Where(FilesHelper.SkipMetaFiles)
                    .ToDictionary(file => ($"{StreamingAssetsFolderName}/{file.RelativeTo(streamingAssetsSourceDir)}").ToNPath(),
                                  file => file);

                // Callback entries are merged into the same dictionary. A path that already exists
                // in the project is reported and throws ArgumentException, and two callback
                // entries with the same relative path make Dictionary.Add throw as well.
                foreach (var streamingAsset in PlayerBuildConfig.StreamingAssetsFiles)
                {
                    // For example, RelativePath "config/a.json" with the default folder name gives
                    // the packaged key "StreamingAssets/config/a.json".
                    string packagedStreamingAssetPath = $"{StreamingAssetsFolderName}/{streamingAsset.RelativePath}";
                    if (streamingAssetsFiles.ContainsKey(packagedStreamingAssetPath))
                    {
                        string message = $"Callback provided streaming assets file conflicts with file already present in project." +
                            $" Project file '{packagedStreamingAssetPath}'. Callback provided file '{streamingAsset.File}'.";
                        EmitError(message);
                        throw new ArgumentException(message);
                    }
                    streamingAssetsFiles.Add(packagedStreamingAssetPath.ToNPath(), Packages.Resolve(streamingAsset.File));
                }
                filesToCopyToDataFolder.AddRange(
                    streamingAssetsFiles.SelectMany(e => SetupPlayerDataFile(e.Key, e.Value))
                );

                // Paths are taken relative to the parent of the subsystems folder, so
                // "<staging>/Data/UnitySubsystems/Foo/x.json" is copied to
                // "UnitySubsystems/Foo/x.json" under the data folder.
                var unitySubsystemDataDir = UnitySubsystemsPath.Parent;
                filesToCopyToDataFolder.AddRange(
                    UnitySubsystemsPath.FilesIfExists("*", true)
                        .SelectMany(file =>
                        {
                            return SetupPlayerDataFile(file.RelativeTo(unitySubsystemDataDir), file);
                        }));

                return filesToCopyToDataFolder;
            }
        }

        /// <summary>
        /// Keeps only the file name, so "Library/X/A.dll" is copied to "Managed/A.dll"; two inputs
        /// with the same file name would map to the same target.
        /// </summary>
        IEnumerable<NPath> SetupCopyDataManaged(IEnumerable<NPath> managedAssemblies)
        {
            return managedAssemblies.SelectMany(file => SetupPlayerDataFile($"{PlayerMonoDataDir}/{file.FileName}", file));
        }

        /// <summary>
        /// Gets the toolchain-to-program map built in SetupIl2CppBuild; this default deploys the
        /// single entry and throws for any other count, so platforms that build more than one
        /// architecture override it.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
        {
            // Note, sometimes an executable actually deploys multiple executables (such as the actual executable for iOS, as well as a PlayerScriptRuntime needed to run the app )
            if (builtNativePrograms.Count != 1)
                throw new NotImplementedException("The default player build program cannot handle multi-architectures il2cpp builds. Please implement this in the platform build program.");

            return builtNativePrograms.Values.First().DeployTo(deployDirectory).Paths;
        }

        /// <summary>
        /// Copies GameAssembly from the il2cpp build folder into PlayerLibDir under the same file
        /// name.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
        {
            yield return Backend.Current.SetupCopyFile(new NPath(PlayerLibDir + "/" + GameAssemblyName), new NPath(il2CppOutputPath + "/" + GameAssemblyName));
        }

        protected virtual bool SupportsStaticLibraryPlugins => false;
        /// <summary>
        /// A plugin is linked into a configuration only when its path has the toolchain's static
        /// library extension and its architecture string maps to the same architecture as the
        /// toolchain.
        /// </summary>
        private bool CanLinkPlugin(NativeProgramConfiguration config, Plugin plugin)
        {
            return new NPath(plugin.AssetPath).HasExtension(config.ToolChain.StaticLibraryFormat.Extension) &&
                config.ToolChain.Architecture == ParseArchitecture(plugin.Architecture);
        }

        /// <summary>
        /// Iterator that yields nothing unless engine stripping is supported. Otherwise it yields
        /// the class registration source generated from the linker data and the internal call
        /// registration file, both written into Il2CppOutput.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupRegistrationFilesForCodeStripping()
        {
            if (SupportsEngineStripping)
            {
                var linkerConfig = m_Context.InputData.Get<LinkerConfig>();
                yield return ClassRegistrationGenerator.Setup(
                    LinkerToEditorData,
                    linkerConfig.EditorToLinkerData,
                    linkerConfig.ModulesAssetPath,
                    Il2CppOutput,
                    performEngineStripping: linkerConfig.PerformEngineStripping
                );

                yield return SetupGenerateInternalCallSummaryFile($"{LinkerOutput}/icallsummary.txt", LinkerOutput, Il2CppOutput);
            }
        }

        /// <summary>
        /// Builds environment data, platform logic and the il2cpp request data, then asks the build
        /// logic for the conversion and the generated-code native program. The request data uses
        /// only the first architecture; per-architecture toolchains are chosen later in
        /// SetupIl2CppBuild.
        /// </summary>
        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            using (TinyProfiler2.Global.Section("SetupIl2Cpp"))
            {
                Il2CppSetup setup = new Il2CppSetup();

                setup.EnvironmentData = EnvironmentDataFor(EditorConfig, BaseLibDir.ToString());
                setup.PlatformBuildLogic = MakePlatformBuildLogic(setup.EnvironmentData);
                // A null platform logic gives an empty platform list rather than a list containing
                // null.
                setup.BuildLogic = new BuildLogic(setup.EnvironmentData, setup.PlatformBuildLogic != null ? new[] { setup.PlatformBuildLogic } : Array.Empty<PlatformBuildLogic>());



                setup.Il2CppData = Il2CppDataFor(gameAssemblyOutput, Architectures[0]);

                setup.ConversionResult = setup.BuildLogic.SetupConversionAndReturnNativePrograms(
                    setup.Il2CppData.ConversionRequest,
                    setup.Il2CppData.CompilationRequest,
                    setup.Il2CppData.SettingsForConversionAndCompilation,
                    GameAssemblyName.ToNPath().FileNameWithoutExtension,
                    Il2CppConfig.AdditionalArgs);

                // The registration files are added both as sources and as non-lumpable files, so
                // they are compiled but not merged into combined translation units.
                if (AddEngineStrippingSourcesToIl2CppOutput)
                {
                    var nonLumpableFiles = SetupRegistrationFilesForCodeStripping().ToArray();
                    setup.ConversionResult.GeneratedCode.Sources.Add(nonLumpableFiles);
                    setup.ConversionResult.GeneratedCode.NonLumpableFiles.Add(nonLumpableFiles);
                }

                // The predicate is evaluated per build configuration, so each static-library
                // plugin is linked only into configurations whose toolchain extension and
                // architecture match it.
                if (SupportsStaticLibraryPlugins)
                {
                    var pluginsData = m_Context.InputData.Get<PluginsData>();
                    foreach (var plugin in pluginsData.Plugins)
                    {
                        setup.ConversionResult.GeneratedCode.Libraries.Add(
                            config => CanLinkPlugin(config, plugin),
                            new StaticLibrary(Packages.Resolve(plugin.AssetPath))
                        );
                    }
                }

                return setup;
            }
        }

        /// <summary>
        /// Runs the same setup as a normal il2cpp build, but uses the bare GameAssemblyName as
        /// output path. It adds the configured extra arguments and a fixed generated-source folder
        /// inside the IDE project, and returns the full argument list through the out parameter.
        /// </summary>
        protected Unity.IL2CPP.Bee.BuildLogic.BuildLogic.ConversionResultNativeProgram SetupIl2CppIdeCommandLine(out string[] arguments)
        {
            using (TinyProfiler2.Global.Section("SetupIl2CppIdeCommandLine"))
            {
                var setup = SetupIl2Cpp(GameAssemblyName);

                var il2CppCommandLine = setup.BuildLogic.IL2CPPCompileCppCommandLineFor(setup.Il2CppData.CompilationRequest, setup.Il2CppData.SettingsForConversionAndCompilation).ToList();

                if (Il2CppConfig.AdditionalArgs.Length != 0)
                {
                    il2CppCommandLine.AddRange(Il2CppConfig.AdditionalArgs);
                }
                il2CppCommandLine.Add("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"");
                arguments = il2CppCommandLine.ToArray();

                return setup.ConversionResult;
            }
        }

        /// <summary>
        /// The "$" variables are left for the shell script to expand. When isSimulator is false the
        /// last element is an empty string, so the joined command line gets an extra space.
        /// </summary>
        private static string[] Il2CppArgsForArchitecture(string architecture, string outputname, bool isSimulator) => new string[] {
            "--architecture=\"" + architecture + "\"",
            "--outputpath=\"" + outputname + "\"",
            "--cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/" + architecture + "\"",
            "--configuration=\"$IL2CPP_CONFIG\"",
            isSimulator ? "--target-is-simulator" : ""
        };

        /// <summary>
        /// Removes every source argument that starts with any of the given prefixes, then appends
        /// the new ones. For example "--outputpath=foo" is dropped and replaced by this
        /// architecture's output path.
        /// </summary>
        private static IEnumerable<string> ReplaceArgsForXcode(IEnumerable<string> srcArgs, IEnumerable<string> argsToAdd, IEnumerable<string> argsToRemove) =>
            srcArgs.Where((sourceArg) => !argsToRemove.Any((removeArg) => sourceArg.StartsWith(removeArg))).Concat(argsToAdd);

        // This are arguments which il2cpp generally sets either way, so we don't need to pass them. This list is small enough we can just list them.
        private static IEnumerable<string> ArgsToRemove() => new string[]
        {
            "--architecture=", "--outputpath=", "--cachedirectory=", "--configuration=", "--data-folder=", "--profiler-output-file="
        };

        /// <summary>
        /// Produces one shell line that runs "$IL2CPP" with the IDE arguments, with output, cache,
        /// configuration and architecture swapped for the ones this architecture needs.
        /// </summary>
        private static string Il2CppCommandArchitecture(string[] args, string architecture, string outputname, bool isSimulator)
        {
            var il2cppArgs = Il2CppArgsForArchitecture(architecture, outputname, isSimulator);
            return "\"$IL2CPP\" " + ReplaceArgsForXcode(args, il2cppArgs, ArgsToRemove()).SeparateWithSpace();
        }

        protected virtual BuildConfiguration Il2CppConfigForXcodeDebug => BuildConfiguration.Debug;
        protected virtual BuildConfiguration Il2CppConfigForXcodeRelease => BuildConfiguration.Release;
        /// <summary>
        /// Uses an explicit "\n" so the generated shell script has Unix line endings whatever the
        /// host platform.
        /// </summary>
        private static void AppendLineUnix(StringBuilder sb, string line)
        {
            sb.Append($"{line}\n");
        }

        /// <summary>
        /// Returns a shell script, to be run with the IDE's build variables, that picks the il2cpp
        /// configuration from $CONFIGURATION, finds the il2cpp executable and runs it once per
        /// architecture. For "x64arm64" it runs il2cpp twice and joins the results with lipo.
        /// </summary>
        protected string GetIl2CppBuildScript(string architecture, string[] il2cppCommandLine, bool detectHostArchitecture = false, bool isSimulator = false)
        {
            var commandsSB = new StringBuilder();
            // Any IDE configuration other than exactly "Debug" maps to the release il2cpp
            // configuration.
            AppendLineUnix(commandsSB, $"if [ \"$CONFIGURATION\" = \"Debug\" ];");
            AppendLineUnix(commandsSB, $"then");
            AppendLineUnix(commandsSB, $"    IL2CPP_CONFIG=\"{Il2CppConfigForXcodeDebug}\"");
            AppendLineUnix(commandsSB, $"else");
            AppendLineUnix(commandsSB, $"    IL2CPP_CONFIG=\"{Il2CppConfigForXcodeRelease}\"");
            AppendLineUnix(commandsSB, $"fi");
            AppendLineUnix(commandsSB, $"");

            var architectureToCompileFor = architecture;

            if (detectHostArchitecture)
            {
                // Detect ARCHS environment variable to construct build filename for LIB_ARCH, the architectures Xcode is asking us to compile for
                // Hoist its architecture to HOST_ARCH to lookup the il2cpp commandline (because it is tied to e.g. "deploy_arm64" and "bee_backend/mac-arm64")
                AppendLineUnix(commandsSB, $"HOST_ARCH=$(uname -m)");
                // uname reports "arm64" on Apple silicon, and anything else is treated as x64 when
                // choosing the deploy and bee_backend folders.
                AppendLineUnix(commandsSB, $"if [ \"$HOST_ARCH\" = \"arm64\" ];");
                AppendLineUnix(commandsSB, $"then");
                AppendLineUnix(commandsSB, $"    HOST_ARCH_BEE=\"arm64\"");
                AppendLineUnix(commandsSB, $"else");
                AppendLineUnix(commandsSB, $"    HOST_ARCH_BEE=\"x64\"");
                AppendLineUnix(commandsSB, $"fi");
                AppendLineUnix(commandsSB, $"");
                // An exact match only, so a list such as "arm64 x86_64" in ARCHS falls through to
                // the host architecture.
                AppendLineUnix(commandsSB, $"if [ \"$ARCHS\" = \"arm64\" ];");
                AppendLineUnix(commandsSB, $"then");
                AppendLineUnix(commandsSB, $"    LIB_ARCH=\"arm64\"");
                AppendLineUnix(commandsSB, $"elif [ \"$ARCHS\" = \"x86_64\" ];");
                AppendLineUnix(commandsSB, $"then");
                AppendLineUnix(commandsSB, $"   LIB_ARCH=\"x64\"");
                AppendLineUnix(commandsSB, $"else");
                AppendLineUnix(commandsSB, $"   LIB_ARCH=\"$HOST_ARCH_BEE\"");
                AppendLineUnix(commandsSB, $"fi");
                AppendLineUnix(commandsSB, $"");
                AppendLineUnix(commandsSB, $"echo \"Lib arch: $LIB_ARCH\"");
                AppendLineUnix(commandsSB, $"echo \"Host arch: $HOST_ARCH\"");
                AppendLineUnix(commandsSB, $"echo \"Bee arch: $HOST_ARCH_BEE\"");
                AppendLineUnix(commandsSB, $"");
                // HOST_ARCH is raw uname output, such as "arm64" or "x86_64", while the deploy folders
                // are named "arm64" and "x64", so the folder uses HOST_ARCH_BEE.
                AppendLineUnix(commandsSB, $"IL2CPP_DIR=\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/build/deploy_$HOST_ARCH_BEE\"");
                AppendLineUnix(commandsSB, $"IL2CPP=\"$IL2CPP_DIR/il2cpp\"");
                AppendLineUnix(commandsSB, $"chmod +x \"$IL2CPP\"");
                AppendLineUnix(commandsSB, $"chmod +x \"$IL2CPP_DIR/bee_backend/mac-$HOST_ARCH_BEE/bee_backend\"");
                AppendLineUnix(commandsSB, $"");

                // From here the architecture is the shell variable, so il2cpp receives the value
                // chosen at build time rather than the one passed to this method.
                architectureToCompileFor = "$LIB_ARCH";
            }
            else
            {
                // Without host detection there is one deploy folder;
                // SetupCopyIl2CppContentsForIDEProject copies the il2cpp executable's folder into
                // this same "IL2CPP/build/deploy" location.
                AppendLineUnix(commandsSB, $"IL2CPP=\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/build/deploy/il2cpp\"");
            }

            // The switch uses the method's architecture argument, not architectureToCompileFor, so
            // the host-detected variable only changes the argument passed to il2cpp for
            // single-architecture builds.
            switch (architecture)
            {
                case "x64":
                case "arm64":
                    AppendLineUnix(commandsSB, Il2CppCommandArchitecture(il2cppCommandLine, architectureToCompileFor, "$CONFIGURATION_BUILD_DIR/" + GameAssemblyName, isSimulator));
                    break;
                case "x64arm64":
                    // Each architecture writes into its own temp folder so the two outputs do not
                    // overwrite each other before lipo combines them.
                    AppendLineUnix(commandsSB, Il2CppCommandArchitecture(il2cppCommandLine, "x64", "$CONFIGURATION_TEMP_DIR/x64/" + GameAssemblyName, isSimulator));
                    AppendLineUnix(commandsSB, Il2CppCommandArchitecture(il2cppCommandLine, "arm64", "$CONFIGURATION_TEMP_DIR/arm64/" + GameAssemblyName, isSimulator));
                    AppendLineUnix(commandsSB, "mkdir -p \"$CONFIGURATION_BUILD_DIR\"");
                    // When cross compiling the CONFIGURATION_BUILD_DIR is for a single architecture, so the combined library is created manually with lipo.
                    if (detectHostArchitecture)
                    {
                        // The lipo inputs use fixed library file names, so they must match the
                        // names il2cpp writes for GameAssemblyName on this platform.
                        AppendLineUnix(commandsSB, "lipo \"$CONFIGURATION_TEMP_DIR/x64/libGameAssembly.a\" \"$CONFIGURATION_TEMP_DIR/arm64/libGameAssembly.a\" -create -output \"$CONFIGURATION_BUILD_DIR/libGameAssembly.a\"");
                    }
                    else
                    {
                        AppendLineUnix(commandsSB, "lipo \"$CONFIGURATION_TEMP_DIR/x64/GameAssembly.dylib\" \"$CONFIGURATION_TEMP_DIR/arm64/GameAssembly.dylib\" -create -output \"$CONFIGURATION_BUILD_DIR/GameAssembly.dylib\"");
                    }

                    break;
                default:
                    // Any value other than "x64", "arm64" or "x64arm64" throws.
                    throw new NotSupportedException("Unsupported xcode architecture " + architecture);
            }

            return commandsSB.ToString();
        }

        /// <summary>
        /// Returns no targets when the player does not use il2cpp or when an IDE project is
        /// generated instead. Otherwise it builds one native program per architecture, lets the
        /// platform post-process and deploy them into Il2CppOutput/build, and adds the metadata
        /// deployment for the first deployed file.
        /// </summary>
        IEnumerable<NPath> SetupIl2CppBuild()
        {
            if (!PlayerBuildConfig.UseIl2Cpp)
                return Array.Empty<NPath>();

            if (PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            using (TinyProfiler2.Global.Section("SetupIl2CppBuild"))
            {
                string gameAssemblyOutput = $"{Il2CppOutput}/{GameAssemblyName}";
                var setup = SetupIl2Cpp(gameAssemblyOutput);


                // Called without a null check on PlatformBuildLogic, so a platform using this path
                // must return build logic from MakePlatformBuildLogic.
                setup.PlatformBuildLogic.ConfigureGeneratedCodeProgram(setup.ConversionResult.GeneratedCode);

                var builtNativePrograms = new Dictionary<ToolChain, BuiltNativeProgram>();
                // After the loop this holds the last architecture's configuration, and that one is
                // passed to DeployMetadataFor.
                CompilationRequestConfiguration requestConfiguration = null;

                foreach (var architecture in Architectures)
                {
                    var toolChain = GetIl2CppToolChain(setup.PlatformBuildLogic,
                        architecture,
                        setup.Il2CppData.CompilationRequest.ToolChainPath,
                        setup.Il2CppData.CompilationRequest.SysrootPath);

                    var compilationConfig = new CompilationRequestConfiguration(
                        setup.Il2CppData.CompilationRequest.Settings,
                        toolChain,
                        setup.Il2CppData.SettingsForConversionAndCompilation,
                        true);

                    requestConfiguration = compilationConfig;

                    var builtNativeProgram = setup.ConversionResult.GeneratedCode
                        .SetupSpecificConfiguration(
                            compilationConfig,
                            Il2CppNativeProgramFormatFor(toolChain),
                            null);
                    builtNativeProgram = setup.PlatformBuildLogic.PostProcessBuiltNativeProgram(builtNativeProgram, setup.Il2CppData.ConversionRequest, compilationConfig);

                    // Keyed by toolchain, so a second architecture that resolved to an equal
                    // toolchain would replace the first entry.
                    builtNativePrograms[toolChain] = builtNativeProgram;
                }

                // Metadata deployment is tied to the first deployed path only; when nothing is
                // deployed no metadata step is added.
                var deployed = SetupPostProcessingAndDeploymentOfIl2CppPrograms(builtNativePrograms, $"{Il2CppOutput}/build").ToArray();
                if (deployed.Length > 0)
                    setup.BuildLogic.DeployMetadataFor(new Executable(deployed[0]), setup.ConversionResult, requestConfiguration);

                return deployed;
            }
        }

        /// <summary>
        /// Passes the request's toolchain and sysroot paths to the platform. When no toolchain is
        /// found it prints an "error:" line naming the architecture and rethrows the same
        /// exception.
        /// </summary>
        protected virtual ToolChain GetIl2CppToolChain(Unity.IL2CPP.Bee.BuildLogic.PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            using (TinyProfiler2.Global.Section("GetIl2CppToolChain"))
            {
                try
                {
                    return platform.UserAvailableToolchainFor(architecture, toolChainPath, sysrootPath);
                }
                catch (ToolchainNotFoundException e)
                {
                    Console.WriteLine("error: Could not set up a toolchain for Architecture " + architecture.DisplayName + ". Make sure you have the right build tools installed for il2cpp builds. Details:\n" + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Skipped for non-il2cpp and IDE-project builds. The Metadata and Resources folders are
        /// checked on disk while the graph is built, so on a fresh build, before il2cpp has run,
        /// those copies are not set up.
        /// </summary>
        IEnumerable<NPath> SetupCopyDataIl2cpp()
        {
            if (!PlayerBuildConfig.UseIl2Cpp)
                return Array.Empty<NPath>();

            if (PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            using (TinyProfiler2.Global.Section("SetupCopyDataIl2cpp"))
            {
                var copiedFiles = new List<NPath>();

                // C++ metadata
                NPath metaDataOutput = $"{Il2CppOutput}/data/Metadata";
                // FilesIfNotEmptyOrDummy filters the listing, and each file keeps its path
                // relative to the Metadata folder under "<PlayerIl2CppDataDir>/Metadata".
                if (metaDataOutput.DirectoryExists())
                {
                    copiedFiles.AddRange(FilesHelper.FilesIfNotEmptyOrDummy(metaDataOutput, true)
                        .SelectMany(file =>
                            SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Metadata/{file.RelativeTo(metaDataOutput)}", file)
                        ));
                }

                // Unity resources
                NPath resourcesOutput = $"{Il2CppOutput}/data/Resources";
                if (CopyIl2CppResources && resourcesOutput.DirectoryExists())
                {
                    copiedFiles.AddRange(FilesHelper.FilesIfNotEmptyOrDummy(resourcesOutput, true)
                        .SelectMany(file =>
                            SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Resources/{file.RelativeTo(resourcesOutput)}", file)
                        ));
                }

                // Il2Cpp generated project with source files from generated il2cpp cpp
                if (Il2CppLibrariesAllowed)
                {
                    // Copies from the same Il2CppOutput/build folder that SetupIl2CppBuild deploys
                    // into.
                    foreach (var file in SetupCopyIl2CppLibraries($"{Il2CppOutput}/build"))
                    {
                        copiedFiles.Add(file);
                    }
                }

                // For backup, copy generated il2cpp sources and managed assemblies (stripped or not) in a folder for possible later use in symbolication
                if (PlayerBackupDir != null)
                {
                    // The backup copies the C++ generated by il2cpp and the linker's stripped
                    // assemblies into the backup folder beside the destination.
                    copiedFiles.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/il2cppOutput", $"{Il2CppOutput}/cpp"));
                    copiedFiles.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/Managed", LinkerOutput));
                }
                return copiedFiles;
            }
        }

        /// <summary>
        /// Extra link XML files for the platform; LinkRequestFor appends them after the linker
        /// config's own files.
        /// </summary>
        protected virtual string[] GetPlatformLinkXmls()
        {
            return Array.Empty<string>();
        }

        /// <summary>
        /// When a callback is registered, it adds an RPC action that turns the assemblies into
        /// native plugins and symbols in two artifact folders. It then sets up copies of those
        /// plugins and a backup of the symbols, and returns the targets; with no callback it
        /// returns an empty list.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupGenerateNativePluginsForAssembliesArgs(IEnumerable<NPath> assemblies)
        {
            var files = new List<NPath>();

            var callback = PlayerBuildConfig.GenerateNativePluginsForAssembliesSettings;
            if (callback.HasCallback)
            {
                NPath pluginDir = $"{Artifacts}/AsyncPluginsFromLinker";
                NPath symbolDir = $"{Artifacts}/AsyncPluginsFromLinkerSymbols";

                var arg = new RPCActionArgs<GenerateNativePluginsForAssembliesArgs>();
                arg.DisplayName = callback.DisplayName;
                arg.Name = "GenerateNativePluginsForAssemblies";
                arg.Argument = new()
                {
                    Assemblies = assemblies.Select(a => a.ToString()).ToArray(),
                    PluginOutputFolder = pluginDir.ToString(),
                    SymbolOutputFolder = symbolDir.ToString(),
                };
                arg.OutputDirectories.Add(pluginDir);
                arg.OutputDirectories.Add(symbolDir);
                // The assemblies and the callback's extra files are inputs of the action, so a
                // change to any of them reruns the callback.
                arg.Inputs.Add(assemblies);
                arg.Inputs.Add(callback.AdditionalInputFiles.ToNPaths());
                Backend.Current.AddRPCAction(arg);

                // The folder is listed while the graph is built, so its contents come from the
                // previous build.
                var results = pluginDir.DirectoryExists()? pluginDir.Contents() : Array.Empty<NPath>();

                // Note: With Managed code stripping levels above "minimal", the linker will never explicitly remove these, but might silently remove them because they are unused
                if (results.Empty())
                {
                    // With an extension of ".dll" the expected single output is
                    // "lib_burst_generated.dll" in the plugin folder, so the copy target exists in
                    // the graph even before the callback has produced anything.
                    results = new[] { pluginDir.Combine($"lib_burst_generated{GeneratedCodeLibraryExtension}") };
                }

                foreach (var file in results)
                    files.AddRange(SetupCopyPlugin(file, $"{BurstPluginDestinationPath}/{file.FileName}"));

                // The symbol backup folder is named after the first plugin file name without
                // extension, and the marker file "no_symbols_were_generated.txt" is not copied.
                files.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/{results.FirstOrDefault(new NPath("GeneratedPlugin")).FileNameWithoutExtension}",
                    symbolDir,
                    path => path.FileName != "no_symbols_were_generated.txt"));
            }

            return files;
        }

        /// <summary>
        /// Hook that lets a platform replace or change the managed assembly list before it reaches
        /// the linker or the plain copy step; the default returns the array unchanged.
        /// </summary>
        protected virtual NPath[] PatchManagedAssembliesBeforeLinking(NPath[] managedAssemblies) => managedAssemblies;

        /// <summary>
        /// With a linker config, it strips the assemblies into LinkerOutput; il2cpp builds keep the
        /// stripped output there and Mono builds copy it into Managed. Without one, it copies the
        /// assemblies unchanged, plus pdbs for development builds. Both paths then run the feature
        /// checks and the native-plugin callback.
        /// </summary>
        IEnumerable<NPath> SetupUnityLinker()
        {
            using (TinyProfiler2.Global.Section("SetupUnityLinker"))
            {
                // A missing linker config leaves linker null, which chooses the plain copy branch
                // below.
                m_Context.InputData.TryGet<LinkerConfig>(out var linker);

                var managedAssemblies = PatchManagedAssembliesBeforeLinking(PlayerBuildConfig.ManagedAssemblies.ToNPaths().ToArray());
                NPath[] copyAssemblyFiles;
                NPath[] postProcessAssemblyFiles;
                NPath[] featureCheckAssemblyFiles;

                if (linker != null)
                {
                    var envData = EnvironmentDataFor(EditorConfig);
                    var buildLogic = new BuildLogic(envData, Array.Empty<PlatformBuildLogic>());

                    // Roots are the assemblies named in AssembliesToProcess and every assembly
                    // whose file name starts with "I18N."; the other assemblies are only allowed,
                    // not rooted.
                    var rootPaths = managedAssemblies.Where(p =>
                        linker.AssembliesToProcess.Any(a => a == p.FileName) ||
                        p.FileName.StartsWith("I18N.")).ToArray();

                    var rootAssemblyDirectories = new HashSet<NPath>(rootPaths.Select(a => a.Parent));

                    // The roots' folders come first, then the other assemblies' folders, then the
                    // platform's extra folders, with duplicates removed.
                    var inputDirectories = rootAssemblyDirectories.Concat(managedAssemblies.Select(a => a.Parent).Where(a => !rootAssemblyDirectories.Contains(a))).Concat(AdditionalUnityLinkerInputDirectories).Distinct();
                    // The .winmd and .dll files from the extra folders join the allowed list and
                    // the tracked inputs, so the linker may use them and a change to them reruns
                    // it.
                    managedAssemblies = managedAssemblies.Concat(AdditionalUnityLinkerInputDirectories.SelectMany(d => d.Files("*.winmd").Concat(d.Files("*.dll")))).ToArray();
                    var linkRequest = LinkRequestFor(linker, inputDirectories.ToArray(), rootPaths, managedAssemblies, LinkerOutput);
                    // Every file the linker reads, including link XMLs, editor data and the
                    // modules asset, is an explicit input, so a change to any of them reruns the
                    // link.
                    var assemblyFilesToProcessByLinker = managedAssemblies.Concat(linker.LinkXmlFiles.ToNPaths()).Concat(new[] { linker.EditorToLinkerData, linker.ModulesAssetPath }.ToNPaths()).ToArray();
                    var linkBundle = buildLogic.SetupLinkWithExplicitInputFiles(linkRequest, assemblyFilesToProcessByLinker, linker.AdditionalArgs);

                    // For il2cpp the stripped files stay in artifacts for conversion; for Mono
                    // they are copied into the data folder's Managed subfolder.
                    copyAssemblyFiles = PlayerBuildConfig.UseIl2Cpp ? linkBundle.Files.ToArray() : SetupCopyDataManaged(linkBundle.Files).ToArray();
                    postProcessAssemblyFiles = linkBundle.Files.ToArray();
                }
                else
                {
                    copyAssemblyFiles = SetupCopyDataManaged(managedAssemblies).ToArray();
                    postProcessAssemblyFiles = managedAssemblies;

                    if (PlayerBuildConfig.Development)
                    {
                        // Development player: ship the pdbs next to the dll's so we can have a debug session on the device
                        var pdbFilesToCopy = managedAssemblies.Select(p => p.ChangeExtension("pdb")).Where(p => p.FileExists());
                        copyAssemblyFiles = copyAssemblyFiles.Concat(SetupCopyDataManaged(pdbFilesToCopy)).ToArray();
                    }
                }

                // Only .dll files go to the feature checks and the native-plugin callback, so
                // .winmd and .pdb files are left out.
                featureCheckAssemblyFiles = postProcessAssemblyFiles.Where(p => p.HasExtension("dll")).ToArray();

                m_FeaturesCheckedList = SetupVerifyManagedLibraries(featureCheckAssemblyFiles).ToList();

                // When feature checks are defined but no result was produced, setup stops with an
                // exception rather than building without them.
                if (FeatureChecks.Features.Count() > 0 && m_FeaturesCheckedList.Count == 0)
                    throw new Exception("Expected to have at least one feature check file but had zero.");

                return copyAssemblyFiles
                    .Concat(m_FeaturesCheckedList)
                    .Concat(SetupGenerateNativePluginsForAssembliesArgs(featureCheckAssemblyFiles));
            }
        }

        /// <summary>
        /// A folder plugin is copied file by file, skipping .meta files; a single file is one copy.
        /// The plugin argument is not read by this default.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            if (pluginPath.DirectoryExists())
                return FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath, FilesHelper.SkipMetaFiles);
            else
                return new[] { CopyTool.Instance().Setup(pluginDest, pluginPath) };
        }

        List<NPath> SetupCopyPlugins()
        {
            using (TinyProfiler2.Global.Section("SetupCopyPlugins"))
            {
                var data = m_Context.InputData.Get<PluginsData>();

                var pluginFiles = new List<NPath>();
                foreach (var plugin in data.Plugins)
                {
                    // The Plugin class now support collections which currently we are not interested in.
                    if (string.IsNullOrEmpty(plugin.DestinationPath))
                    {
                        continue;
                    }
                    pluginFiles.AddRange(SetupCopyPlugin(
                        Packages.Resolve(plugin.AssetPath),
                        $"{PlayerPluginsDir}/{plugin.DestinationPath}",
                        plugin));
                }

                // Copies each top-level file and each subfolder of the Burst source folder to the
                // Burst destination, keeping the file or folder name.
                if (BurstPluginSourcePath != null)
                {
                    foreach (var file in BurstPluginSourcePath.FilesIfExists())
                        pluginFiles.AddRange(SetupCopyPlugin(file, $"{BurstPluginDestinationPath}/{file.FileName}"));

                    foreach (var dir in BurstPluginSourcePath.DirectoriesIfExists())
                        pluginFiles.AddRange(SetupCopyPlugin(dir, $"{BurstPluginDestinationPath}/{dir.FileName}"));
                }

                return pluginFiles;
            }
        }

        /// <summary>
        /// The il2cpp and linker folders are the parents of their executable paths, and both
        /// invocation strings are the quoted executable paths.
        /// </summary>
        protected static EnvironmentData EnvironmentDataFor(ConfigurationData _editorConfig, string _baselibDirectory = null) => new EnvironmentData()
        {
            DirectoryHoldingIL2CPP = _editorConfig.Il2CppPath.ToNPath().Parent.ToString(),
            DirectoryHoldingUnityLinker = _editorConfig.UnityLinkerPath.ToNPath().Parent.ToString(),
            Il2CppDistributionDirectory = _editorConfig.Il2CppDir,
            BaselibDirectory = _baselibDirectory,
            LinkerInvocationString = _editorConfig.UnityLinkerPath.InQuotes(),
            Il2CppInvocationString = _editorConfig.Il2CppPath.InQuotes(),
        };

        /// <summary>
        /// Each extra C++ file is resolved through Packages and made absolute.
        /// </summary>
        protected virtual string[] AdditionalCppFilesForIl2Cpp => Il2CppConfig.AdditionalCppFiles.Select(file => Packages.Resolve(file).MakeAbsolute().ToString()).ToArray();

        /// <summary>
        /// Parses the configured additional il2cpp arguments into an options object and merges them
        /// with Il2CppConfig to build the conversion, shared settings and compilation requests;
        /// SetupIl2Cpp passes the results to BuildLogic.
        /// </summary>
        protected virtual IL2CPPExeBuildProgramData Il2CppDataFor(NPath libraryOutputFile, Architecture architecture)
        {
            string[] remainingArgs;

            var il2CppCommandLineArguments = CommandLineParsing.ParseIntoObjectGraph(Il2CppConfig.AdditionalArgs, OptionsParser.PrepareInstances<OptionAliasAttribute>, out remainingArgs);

            // Merge rules for the compilation request: a non-blank toolchain or sysroot path from
            // the user arguments wins over the config. Lists are concatenated with the config
            // first. For the linker flags file the config wins when it is set. Bitcode comes only
            // from the arguments, the GC time slice is 3 when incremental GC is on and 0
            // otherwise, and an unknown configuration name makes Enum.Parse throw.
            return new IL2CPPExeBuildProgramData
            {
                ConversionRequest = new ConversionRequest
                {
                    Assembly = LinkerOutput.FilesIfExists("*", false).Where( p => p.HasExtension("dll", "exe", "winmd")).IfEmpty(() => new[] { LinkerOutput.Combine("dummy.dll") }).Select(path => path.ToString()).ToArray(), // Add dummy.dll if we need to run the conversion steps without any user dlls
                    ExtraTypesFile = string.IsNullOrEmpty(Il2CppConfig.ExtraTypes) ? Array.Empty<string>() : new []{ Il2CppConfig.ExtraTypes },
                    Generatedcppdir = $"{Il2CppOutput}/cpp",
                    Settings = CreateIl2CppConversionSettings(),
                    AdditionalCpp = AdditionalCppFilesForIl2Cpp,
                    EnableAnalytics = true
                },

                SettingsForConversionAndCompilation = new SettingsForConversionAndCompilation
                {
                    WriteBarrierValidation = Il2CppConfig.GcWBarrierValidation,
                    DataFolder = $"{Il2CppOutput}/data",
                    Dotnetprofile = Il2CppConfig.Profile,
                    EnableDebugger = Il2CppConfig.AllowDebugging,
                    ProfilerReport = true,
                    PrintCommandLine = true, // This is printed out on all failures, so we always want it
                    ExternalLibIl2Cpp = ExternalLibIl2Cpp?.ToString()
                },

                CompilationRequest = new CompilationRequest
                {
                    Outputpath = libraryOutputFile.ToString(),
                    Platform = Il2CppPlatformName,

                    Architecture = architecture.DisplayName,

                    ToolChainPath = PickUserStringArgumentOverOurs(Il2CppConfig.ToolChainPath, il2CppCommandLineArguments.CompilationRequest.ToolChainPath),
                    SysrootPath = PickUserStringArgumentOverOurs(Il2CppConfig.SysRootPath, il2CppCommandLineArguments.CompilationRequest.SysrootPath),

                    BaselibDirectory = BaseLibDir.ToString(),
                    AdditionalLibraries = CombineStringArrays(Il2CppConfig.AdditionalLibraries, il2CppCommandLineArguments.CompilationRequest.AdditionalLibraries),
                    AdditionalDefines = CombineStringArrays(Il2CppConfig.AdditionalDefines, il2CppCommandLineArguments.CompilationRequest.AdditionalDefines),
                    AdditionalIncludeDirectories = CombineStringArrays(Il2CppConfig.AdditionalIncludeDirectories, il2CppCommandLineArguments.CompilationRequest.AdditionalIncludeDirectories),
                    AdditionalLinkDirectories = CombineStringArrays(Il2CppConfig.AdditionalLinkDirectories, il2CppCommandLineArguments.CompilationRequest.AdditionalLinkDirectories),
                    Settings = new CompilationSettings
                    {
                        TargetBitcode = il2CppCommandLineArguments.CompilationRequest.Settings.TargetBitcode,
                        IncrementalGCTimeSlice = Il2CppConfig.GcIncremental ? 3 : 0,
                        Configuration = (BuildConfiguration)Enum.Parse(typeof(BuildConfiguration), Il2CppConfig.ConfigurationName),
                        OutputFileExtension = libraryOutputFile.Extension,
                        CompilerFlags = CombineStringArrays(GenerateStringArrayArgumentFromString(Il2CppConfig.CompilerFlags), il2CppCommandLineArguments.CompilationRequest.Settings.CompilerFlags),
                        LinkerFlags = CombineStringArrays(GenerateStringArrayArgumentFromString(Il2CppConfig.LinkerFlags), il2CppCommandLineArguments.CompilationRequest.Settings.LinkerFlags),
                        LinkerFlagsFile = Il2CppConfig.LinkerFlagsFile ?? il2CppCommandLineArguments.CompilationRequest.Settings.LinkerFlagsFile,
                        RelativeDataPath = Il2CppConfig.RelativeDataPath,
                    }
                }
            };
        }

        /// <summary>
        /// Adds one flag for each service enabled in the player config; with every service off the
        /// list is empty.
        /// </summary>
        List<EngineStrippingFlags> GetEngineStrippingFlags()
        {
            var services = PlayerBuildConfig.Services;

            var strippingFlags = new List<EngineStrippingFlags>();

            if (services.EnableUnityConnect)
                strippingFlags.Add(EngineStrippingFlags.UnityConnectEnabled);

            if (services.EnablePerformanceReporting)
                strippingFlags.Add(EngineStrippingFlags.PerformanceReportingEnabled);

            if (services.EnableAnalytics)
                strippingFlags.Add(EngineStrippingFlags.AnalyticsEnabled);

            if (services.EnableCrashReporting)
                strippingFlags.Add(EngineStrippingFlags.CrashReportingEnabled);

            return strippingFlags;
        }

        /// <summary>
        /// The runtime name must be exactly "il2cpp" or "mono" or this throws. The ruleset must be
        /// a RuleSet name or Enum.Parse throws. Engine module stripping needs both the config flag
        /// and platform support, and the settings flags combine development and debugging bits, or
        /// 0 when neither is set.
        /// </summary>
        LinkRequest LinkRequestFor(LinkerConfig linkerConfig, NPath[] inputDirectories, NPath[] assemblies, NPath[] allowedAssemblies, NPath outputDirectory)
        {
            return new LinkRequest
            {
                IncludeLinkXml = linkerConfig.LinkXmlFiles.Concat(GetPlatformLinkXmls()).ToList(),
                IncludeUnityRootAssembly = assemblies.Select(path => path.MakeAbsolute().ToString()).ToArray(),
                AllowedAssembly = allowedAssemblies.Select(path => path.MakeAbsolute().ToString()).ToArray(),
                EditorDataFile = linkerConfig.EditorToLinkerData,
                Dotnetruntime = linkerConfig.Runtime switch {
                                     "il2cpp" => DotnetRuntime.Il2CPP,
                                     "mono" => DotnetRuntime.Mono,
                                     _ => throw new InvalidOperationException($"Unsupported linker runtime `{linkerConfig.Runtime}`.")
                                 },
                Dotnetprofile = linkerConfig.Profile,
                RuleSet = (RuleSet)Enum.Parse(typeof(RuleSet), linkerConfig.Ruleset),
                EngineModulesAssetFile = linkerConfig.ModulesAssetPath,
                EnableEngineModuleStripping = linkerConfig.PerformEngineStripping && SupportsEngineStripping,
                EditorSettingsFlag = (PlayerBuildConfig.Development ? EditorSettingsFlags.Development : 0) | (linkerConfig.AllowDebugging ? EditorSettingsFlags.AllowDebugging : 0),
                EngineStrippingFlag = GetEngineStrippingFlags(),
                UseEditorOptions = true,
                Platform = Il2CppPlatformName,
                Architecture = LinkerArchitecture,
                Out = outputDirectory.ToString(),
                IncludeDirectory = inputDirectories.Select(p => p.MakeAbsolute().ToString()).ToArray(),

                PrintCommandLine = true,
                ProfilerReport = true,
                EnableAnalytics = true
            };
        }

        /// <summary>
        /// An empty or whitespace user value counts as absent, so the config value is used.
        /// </summary>
        private string PickUserStringArgumentOverOurs(string unitySuppliedValue, string userSuppliedValue)
        {
            if (!string.IsNullOrWhiteSpace(userSuppliedValue))
                return userSuppliedValue;

            return unitySuppliedValue;
        }

        private string CombineStringArguments(params string[] values)
        {
            if (values == null || values.Length == 0)
                return null;

            var sb = new StringBuilder();

            foreach (var v in values)
            {
                if (string.IsNullOrWhiteSpace(v))
                    continue;

                sb.Append(v);
                sb.Append(' ');
            }

            var value = sb.ToString();
            if (string.IsNullOrEmpty(value))
                return null;

            return value.TrimEnd();
        }

        /// <summary>
        /// Wraps a non-empty string as a one-element array; a null or empty string gives an empty
        /// array rather than an array containing an empty string.
        /// </summary>
        private string[] GenerateStringArrayArgumentFromString(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return new string[0];

            return new[] { argument };
        }

        /// <summary>
        /// When only one array is non-null, that same array is returned, not a copy. When both are
        /// null the result is an empty array, never null.
        /// </summary>
        string[] CombineStringArrays(string[] first, string[] second)
        {
            if (first != null && second != null)
                return first.Concat(second).ToArray();

            if (first == null && second != null)
                return second;

            if (second == null && first != null)
                return first;

            return Array.Empty<string>();
        }

        string ParseArgumentsForOption<T>(string[] additionalArgs, string optionName)
        {
            // Construct option name based on the Option Attribute (and Property name if Attribute is not given).
            string expectedCommandSwitch = OptionsFormatter.NameFor<T>(optionName) + "=";
            foreach (var arg in additionalArgs)
            {
                if (arg.StartsWith(expectedCommandSwitch))
                {
                    return arg.Substring(expectedCommandSwitch.Length).Trim('"');
                }
            }

            return null;
        }

        bool ParseArgumentsBoolForOption<T>(string[] additionalArgs, string optionName)
        {
            // Construct option name based on the Option Attribute (and Property name if Attribute is not given).
            string expectedCommandSwitch = OptionsFormatter.NameFor<T>(optionName) ?? "";
            foreach (var arg in additionalArgs)
            {
                if (arg == expectedCommandSwitch)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds an action that runs InternalCallRegistrationWriter under the editor's bundled mono,
        /// reading the stripped engine module DLLs. It writes UnityICallRegistration.cpp into the
        /// generated source folder and the summary file, and returns the .cpp path.
        /// </summary>
        NPath SetupGenerateInternalCallSummaryFile(NPath icallSummaryPath, NPath strippedDllFolder, NPath sourceOutputDir)
        {
            var pathToExe = $"{EditorConfig.EditorContentsPath}/Tools/InternalCallRegistrationWriter/InternalCallRegistrationWriter.exe".ToNPath();
            // The module DLLs are the action's inputs and are joined into one semicolon-separated
            // "-assembly" value; Aggregate has no seed, so at least one matching DLL must be
            // listed.
            var inputIcall = FilesHelper.FilesIfNotEmptyOrDummy(strippedDllFolder, false, "UnityEngine.*Module.dll");
            var outputIcall = $"{sourceOutputDir}/UnityICallRegistration.cpp".ToNPath();

            Backend.Current.AddAction(
                actionName: "ICallRegistrationGenerator",
                targetFiles: new[] { outputIcall },
                inputs: inputIcall.Concat(new[] { pathToExe }).ToArray(),
                executableStringRepresentation: (EditorConfig.EditorContentsPath + "/MonoBleedingEdge/bin/mono").InQuotes(),
                commandLineArguments: new[]
                {
                    pathToExe.InQuotes(SlashMode.Native),
                    ("-output=" + outputIcall.InQuotes(SlashMode.Native)),
                    ("-summary=" + icallSummaryPath.InQuotes(SlashMode.Native)),
                    ("-assembly=\"" + inputIcall.Select(p => p.ToString()).Aggregate((dllArg, next) => dllArg + ";" + next) + "\"")
                },
                allowUnexpectedOutput: false,
                allowedOutputSubstrings: null,
                allowedOutputFiles: null,
                responseFileData: null);

            return outputIcall;

        }

        /// <summary>
        /// For "build" it copies the il2cpp executable's folder into
        /// "&lt;outputDir&gt;/IL2CPP/build/deploy", the path GetIl2CppBuildScript uses without host
        /// detection. Any other name is copied from the il2cpp distribution folder into
        /// "&lt;outputDir&gt;/IL2CPP/&lt;name&gt;".
        /// </summary>
        protected NPath[] SetupCopyIl2CppContentsForIDEProject(NPath outputDir, params string[] requestedPaths)
        {
            using (TinyProfiler2.Global.Section("SetupCopyIl2CppContentsForIDEProject"))
            {
                return requestedPaths.SelectMany(dir => dir == "build"
                    ? FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/build/deploy", $"{EditorConfig.Il2CppPath.ToNPath().Parent}")
                    : FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/{dir}", EditorConfig.Il2CppDir + "/" + dir)
                ).ToArray();
            }
        }

        /// <summary>
        /// Value type that carries the objects created in SetupIl2Cpp to its callers; copies share
        /// the same referenced objects, so later calls such as ConfigureGeneratedCodeProgram act on
        /// the same conversion result.
        /// </summary>
        protected struct Il2CppSetup
        {
            public BuildLogic BuildLogic;
            public EnvironmentData EnvironmentData;
            public PlatformBuildLogic PlatformBuildLogic;
            public IL2CPPExeBuildProgramData Il2CppData;
            public BuildLogic.ConversionResultNativeProgram ConversionResult;
        }
    }
}
