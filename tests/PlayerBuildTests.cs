/*
 * Tests drive a player build through a Game fixture: each test writes input files, edits the
 * fixture's Input and Config JSON, then calls Run, or Setup followed by a Backend build, and
 * asserts on the shipped files, generated text and command lines. Several tests then break the
 * input and call Setup again on the same fixture to check the error it throws. File checks use
 * paths relative to the current directory, while Game.Root supplies the absolute prefix expected
 * in package paths and linker arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class PlayerBuildTests
    {
        [Fact]
        public void MonoPlayerShipsDataStreamingAssetsSubsystemsAndManagedCode()
        {
            // Declared with using so Dispose runs when the test returns, even when an assertion
            // fails first.
            using var game = new Game();
            game.Write("Assets/StreamingAssets/a.txt");
            // The .meta beside the streaming asset is absent from the expected list, so meta files
            // do not ship.
            game.Write("Assets/StreamingAssets/a.txt.meta");
            game.Write("Staging/Data/UnitySubsystems/XR/manifest.json");
            // Development is not set here and the expected list has no pdb; the next test sets it
            // and expects A.pdb to ship.
            game.Write("Managed/A.pdb");

            game.Run();

            // B.dll is expected without being written here, so it comes from the fixture's own
            // managed assemblies. The entries are in ordinal order, uppercase before lowercase,
            // and the comparison depends on FilesUnder returning that order.
            Assert.Equal(new[] { "Managed/A.dll", "Managed/B.dll", "StreamingAssets/a.txt", "UnitySubsystems/XR/manifest.json", "app.info", "boot.config", "level0" },
                Game.FilesUnder("Build/Game_Data"));
            var bootConfig = File.ReadAllText("Build/Game_Data/boot.config");
            // The input boot.config is "gfx-jobs=1\n" (see the next test), so a build-guid line of
            // 32 lowercase hex digits has been appended to it.
            Assert.Matches("^gfx-jobs=1\nbuild-guid=[0-9a-f]{32}\n$", bootConfig);
            Assert.Equal("Acme\nGame", File.ReadAllText("Build/Game_Data/app.info"));
            var output = JsonNode.Parse(File.ReadAllText("output.json"))["BuiltFilesOutput"];
            // Both sides are ordered, so the order of the Files array does not matter, but every
            // file under Build must be listed and nothing else.
            Assert.Equal(Game.FilesUnder("Build").Select(f => "Build/" + f).Order(), output["Files"].AsArray().Select(f => (string)f).Order());
            Assert.Equal("Library/Bee/artifacts/DesktopPlayerBuildProgram/boot.config", (string)output["BootConfigArtifact"]);
        }

        [Fact]
        public void NoGuidCopiesBootConfigUnchangedAndDevelopmentShipsPdbs()
        {
            using var game = new Game();
            game.Write("Managed/A.pdb");
            // Setting both flags lets one run check the unchanged boot.config and the shipped pdb
            // together.
            game.Config["NoGUID"] = true;
            game.Config["Development"] = true;

            game.Run();

            Assert.Equal("gfx-jobs=1\n", File.ReadAllText("Build/Game_Data/boot.config"));
            Assert.True(File.Exists("Build/Game_Data/Managed/A.pdb"));
            // Without a generated GUID the reported artifact is the input boot.config, not the one
            // under the artifacts directory.
            Assert.Equal("Data/boot.config", (string)JsonNode.Parse(File.ReadAllText("output.json"))["BuiltFilesOutput"]["BootConfigArtifact"]);
        }

        [Fact]
        public void InputDataErrors()
        {
            using var game = new Game();
            game.Input.Remove("PluginsData");
            Assert.Contains("PluginsData", Assert.Throws<InvalidOperationException>(() => game.Setup()).Message);

            // Restoring PluginsData with an empty Plugins array gets Setup past the first check,
            // so the error below is the streaming-assets one.
            game.Input["PluginsData"] = new JsonObject { ["Plugins"] = new JsonArray() };
            game.Write("Assets/StreamingAssets/a.txt");
            // The entry claims the destination StreamingAssets/a.txt, which the file under
            // Assets/StreamingAssets already takes, and Setup throws naming that path.
            game.Config["StreamingAssetsFiles"] = JsonNode.Parse("""[{ "RelativePath": "a.txt", "File": "other.txt" }]""");
            Assert.Contains("StreamingAssets/a.txt", Assert.Throws<ArgumentException>(() => game.Setup()).Message);
        }

        [Fact]
        public void PluginsAndBurstOutputAreCopiedIntoPlugins()
        {
            using var game = new Game();
            game.Write("Assets/Plugins/native.so");
            game.Write("Assets/Plugins/Bundle.bundle/Contents/Info.plist");
            // This .meta inside the bundle is missing from the expected list, while the bundle's
            // other contents ship.
            game.Write("Assets/Plugins/Bundle.bundle/Contents/Info.plist.meta");
            // Its entry below has an empty DestinationPath, and it does not appear in Plugins.
            game.Write("Assets/Plugins/editor-only.so");
            game.Write("Cache/com.acme/Runtime/package.so");
            game.Write("Staging/BurstOutput/lib_burst_generated.so");
            game.Write("Staging/BurstOutput/Sub/burst.txt");
            // Packages/com.acme in the plugin entry is resolved through ResolvedPath, so
            // package.so is read from Cache/com.acme/Runtime under Root.
            game.Input["ConfigurationData"]["Packages"] = JsonNode.Parse($$"""[{ "Name": "com.acme", "ResolvedPath": "{{game.Root}}/Cache/com.acme" }]""");
            game.Input["PluginsData"]["Plugins"] = JsonNode.Parse("""
                [{ "AssetPath": "Assets/Plugins/native.so", "DestinationPath": "x86_64/native.so" },
                 { "AssetPath": "Assets/Plugins/Bundle.bundle", "DestinationPath": "Bundle.bundle" },
                 { "AssetPath": "Assets/Plugins/editor-only.so", "DestinationPath": "" },
                 { "AssetPath": "Packages/com.acme/Runtime/package.so", "DestinationPath": "package.so" }]
                """);

            game.Run();

            // Burst output keeps its subdirectories (Sub/burst.txt) and lands beside the plugins
            // at the Plugins root.
            Assert.Equal(new[] { "Bundle.bundle/Contents/Info.plist", "Sub/burst.txt", "lib_burst_generated.so", "package.so", "x86_64/native.so" },
                Game.FilesUnder("Build/Game_Data/Plugins"));
        }

        [Fact]
        public void ManagedCodeStrippingLinksAndMonoShipsTheStrippedAssemblies()
        {
            using var game = new Game();
            // A copy of B.dll under a new name; the asserts below find it passed as a root
            // assembly while B.dll is only allowed.
            File.Copy("Managed/B.dll", "Managed/I18N.West.dll");
            game.Config["ManagedAssemblies"].AsArray().Add("Managed/I18N.West.dll");
            game.Config["Development"] = true;
            game.Config["Services"] = JsonNode.Parse("""{ "EnableAnalytics": true }""");
            game.AddLinkerConfig();
            game.Write("Managed/A.pdb");

            game.Run();

            var linker = Game.Action("UnityLinker").CommandLine;
            // Each expected argument is wrapped in spaces so a match covers a whole argument, not
            // a prefix of a longer one.
            Assert.StartsWith($"\"{Game.Tools}/linker/linker\" ", linker);
            Assert.Contains($" --include-unity-root-assembly={game.Root}/Managed/A.dll ", linker);
            Assert.Contains($" --include-unity-root-assembly={game.Root}/Managed/I18N.West.dll ", linker);
            Assert.DoesNotContain($"--include-unity-root-assembly={game.Root}/Managed/B.dll", linker);
            Assert.Contains($" --allowed-assembly={game.Root}/Managed/B.dll ", linker);
            Assert.Contains(" --dotnetruntime=Mono --dotnetprofile=unityaot --rule-set=Aggressive ", linker);
            // Development from Config becomes an editor-settings flag, and EnableAnalytics becomes
            // the AnalyticsEnabled engine-stripping flag.
            Assert.Contains(" --editor-settings-flag=Development --engine-stripping-flag=AnalyticsEnabled ", linker);
            Assert.Contains(" --platform=Linux --out=Library/Bee/artifacts/DesktopPlayerBuildProgram/ManagedStripped ", linker);
            // The stripped assemblies ship, and no pdb beside them.
            Assert.Equal(new[] { "A.dll", "B.dll", "I18N.West.dll" }, Game.FilesUnder("Build/Game_Data/Managed"));
            // Every action writing into the shipped Managed folder takes its first input from
            // ManagedStripped, so no unstripped assembly is copied.
            Assert.All(Backend.Current.Actions.Where(a => a.Targets[0].IsChildOf("Build/Game_Data/Managed")),
                a => Assert.True(a.Inputs[0].IsChildOf("Library/Bee/artifacts/DesktopPlayerBuildProgram/ManagedStripped")));

            game.Input["LinkerConfig"]["Runtime"] = "coreclr";
            // Switching the runtime to coreclr makes Setup throw, with the runtime name in
            // backticks in the message.
            Assert.Contains("`coreclr`", Assert.Throws<InvalidOperationException>(() => game.Setup()).Message);
        }

        [Fact]
        public void FeatureChecksNameTheFeaturesEachAssemblyUses()
        {
            using var game = new Game();
            var checks = new FeatureChecks
            {
                Features = new Dictionary<string, string[]>
                {
                    ["Processes"] = new[] { "System.Diagnostics.Process" },
                    ["AssemblyReading"] = new[] { "System.Reflection.Metadata.MetadataReader", "System.Reflection.PortableExecutable.PEReader" },
                    ["Sockets"] = new[] { "System.Net.Sockets.Socket" },
                }
            };

            game.Setup(p => p.Features = checks);
            // Building the Player alias directly after Setup; this program's artifacts go under
            // TestProgram rather than DesktopPlayerBuildProgram.
            Backend.Current.Build("Player");

            // A uses only Process and B only the metadata reader, so each file names one feature
            // followed by a newline; Sockets matches neither.
            Assert.Equal("Processes\n", File.ReadAllText("Library/Bee/artifacts/TestProgram/Features/A.dll.features.txt"));
            Assert.Equal("AssemblyReading\n", File.ReadAllText("Library/Bee/artifacts/TestProgram/Features/B.dll.features.txt"));

            game.Config["ManagedAssemblies"] = new JsonArray();
            // With no managed assemblies there are no feature check files, and Setup throws.
            Assert.Contains("at least one feature check file", Assert.Throws<Exception>(() => game.Setup(p => p.Features = checks)).Message);
        }

        [Fact]
        public void NativePluginsCallbackGetsTheAssembliesAndItsPluginShips()
        {
            using var game = new Game();
            game.Config["GenerateNativePluginsForAssembliesSettings"] = JsonNode.Parse("""{ "HasCallback": true, "DisplayName": "Burst" }""");

            game.Run();

            // The generated plugin lists both assemblies, one per line, showing what the callback
            // received.
            Assert.Equal("Managed/A.dll\nManaged/B.dll\n", File.ReadAllText("Build/Game_Data/Plugins/lib_burst_generated.so"));
            // The callback made no symbols, and its placeholder file is not backed up.
            Assert.False(Directory.Exists("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame"));
        }

        [Fact]
        public void EngineStrippingRegistersTheNeededClassesAndTheEngineModulesInternalCalls()
        {
            using var game = new Game();
            game.AddLinkerConfig();
            File.Copy("Managed/B.dll", "Managed/UnityEngine.PhysicsModule.dll");
            game.Config["ManagedAssemblies"].AsArray().Add("Managed/UnityEngine.PhysicsModule.dll");
            game.Config["UseIl2Cpp"] = true;
            game.Input["Il2CppConfig"] = JsonNode.Parse("""{ "ConfigurationName": "Release" }""");

            // The linker keeps every class of the modules; the editor's data adds Camera.
            foreach (var (performEngineStripping, classes) in new[] { (true, "Camera Collider GameObject Rigidbody"), (false, "Collider GameObject Rigidbody") })
            {
                game.Input["LinkerConfig"]["PerformEngineStripping"] = performEngineStripping;
                // Each pass runs Setup again with the new PerformEngineStripping value and builds
                // only the two registration sources through an alias.
                var program = game.Setup(p => p.EngineStripping = true);
                var registration = program.Il2CppOutputPath.Combine("UnityClassRegistration.cpp");
                Backend.Current.AddAliasDependency("Registration", new[] { registration, program.Il2CppOutputPath.Combine("UnityICallRegistration.cpp") });
                Backend.Current.Build("Registration");

                // Takes the text between the first pair of double quotes on each RegisterClass
                // line, which is the class name.
                var registered = registration.ReadAllText().Split('\n').Where(l => l.StartsWith("    RegisterClass(")).Select(l => l.Split('"')[1]);
                // With engine stripping on, Camera is added to the classes the linker kept; with
                // it off, only those three remain.
                Assert.Equal(classes, string.Join(" ", registered));
            }
            // The second pass finds the stripped assemblies, and only the engine module's internal calls are registered.
            Assert.Equal("Library/Bee/artifacts/TestProgram/ManagedStripped/UnityEngine.PhysicsModule.dll\n",
                File.ReadAllText("Library/Bee/artifacts/TestProgram/ManagedStripped/icallsummary.txt"));
        }
    }
}
