using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using Example;
using NiceIO;
using PlayerBuildProgramLibrary;
using Xunit;

// The tests share the static backend and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerBuildProgramLibrary.Tests
{
    /// <summary>
    /// The example's platform program, with the platform choices a test sets and its protected
    /// members reachable.
    /// </summary>
    public class TestProgram : DesktopPlayerBuildProgram
    {
        public TestProgram(string[] args) : base(args)
        {
        }

        public FeatureChecks Features { get; set; } = new();
        public bool EngineStripping { get; set; }
        protected override FeatureChecks FeatureChecks => Features;
        protected override bool SupportsEngineStripping => EngineStripping;
        public NPath Il2CppOutputPath => Il2CppOutput;

        public string Script(string architecture, string[] commandLine, bool detectHostArchitecture) => GetIl2CppBuildScript(architecture, commandLine, detectHostArchitecture);

        public string[] IdeCommandLine()
        {
            SetupIl2CppIdeCommandLine(out var arguments);
            return arguments;
        }

        public NPath[] CopyIl2CppContents(NPath outputDir, params string[] paths) => SetupCopyIl2CppContentsForIDEProject(outputDir, paths);
    }

    /// <summary>
    /// A small game project in a temporary folder, which is the current directory while it lives:
    /// a data folder, two managed assemblies and the editor's input data for a Mono player.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>The tool stand-ins of the checkout, which the configuration data points at.</summary>
        public static readonly NPath Tools = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/tools"));

        readonly string _previousDirectory = Environment.CurrentDirectory;
        public readonly NPath Root = Directory.CreateTempSubdirectory("game").FullName;
        public readonly JsonObject Input;
        public JsonNode Config => Input["PlayerBuildConfig"];

        public Game()
        {
            Environment.CurrentDirectory = Root.ToString();
            Write("Data/boot.config", "gfx-jobs=1\n");
            Write("Data/level0");
            Directory.CreateDirectory("Managed");
            File.Copy(typeof(NPath).Assembly.Location, "Managed/A.dll");
            File.Copy(typeof(PlayerBuildProgramBase).Assembly.Location, "Managed/B.dll");
            Input = JsonNode.Parse($$"""
                {
                  "PlayerBuildConfig": { "DestinationPath": "Build/Game.x86_64", "StagingArea": "Staging", "DataFolder": "Data",
                    "CompanyName": "Acme", "ProductName": "Game", "Architecture": "x64", "ManagedAssemblies": ["Managed/A.dll", "Managed/B.dll"] },
                  "ConfigurationData": { "Il2CppPath": "{{Tools}}/il2cpp/build/il2cpp", "Il2CppDir": "{{Tools}}/il2cpp",
                    "UnityLinkerPath": "{{Tools}}/linker/linker", "EditorContentsPath": "{{Tools}}/editor" },
                  "PluginsData": { "Plugins": [] }
                }
                """).AsObject();
        }

        public NPath Write(NPath path, string text = "x")
        {
            Directory.CreateDirectory(path.Parent.ToString());
            path.WriteAllText(text);
            return path;
        }

        public TestProgram Program()
        {
            File.WriteAllText("input.json", Input.ToJsonString());
            return new TestProgram(new[] { "actions", "output.json", "input.json" });
        }

        public TestProgram Setup(Action<TestProgram> configure = null)
        {
            var program = Program();
            configure?.Invoke(program);
            program.RunBuildProgram();
            return program;
        }

        /// <summary>
        /// Runs the example's start on the input data.
        /// </summary>
        public void Run()
        {
            File.WriteAllText("input.json", Input.ToJsonString());
            Assert.Equal(0, Example.Program.Main(new[] { "actions", "output.json", "input.json" }));
        }

        /// <summary>
        /// Managed code stripping, with the editor's data and the modules asset beside it.
        /// </summary>
        public void AddLinkerConfig()
        {
            Input["LinkerConfig"] = JsonNode.Parse("""
                { "AssembliesToProcess": ["A.dll"], "Runtime": "mono", "Profile": "unityaot", "Ruleset": "Aggressive",
                  "EditorToLinkerData": "editor.json", "ModulesAssetPath": "modules.json" }
                """);
            Write("editor.json", """["GameObject", "Camera"]""");
            Write("modules.json", """{ "Physics": ["Rigidbody", "Collider"], "Core": ["GameObject"] }""");
        }

        public static BackendAction Action(string name) => Backend.Current.Actions.Single(a => a.Name == name);

        public static string[] FilesUnder(NPath directory) => directory.Files(true).Select(f => f.RelativeTo(directory).ToString()).ToArray();

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Root.ToString(), true);
        }
    }
}
