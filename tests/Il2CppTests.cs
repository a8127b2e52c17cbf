/*
 * Exercises the IL2CPP route of the player build program through the Game fixture. The tests cover
 * a full run that converts, compiles and ships GameAssembly.so, and the errors for unsupported
 * architectures and a missing tool chain. They also cover the argument list written for an IDE
 * project and the Xcode build script, which the last test also runs under bash. Il2CppGame turns
 * on UseIl2Cpp and adds a Release configuration with one additional .cpp file. Each test disposes
 * its game, which restores the current directory and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class Il2CppTests
    {
        /// <summary>
        /// The caller owns the returned game and must dispose it. Only the first test writes the
        /// Assets/extra.cpp named here.
        /// </summary>
        static Game Il2CppGame()
        {
            var game = new Game();
            game.Config["UseIl2Cpp"] = true;
            game.Input["Il2CppConfig"] = JsonNode.Parse("""{ "ConfigurationName": "Release", "Profile": "unityaot", "AdditionalCppFiles": ["Assets/extra.cpp"] }""");
            return game;
        }

        [Fact]
        public void Il2CppPlayerConvertsCompilesAndShipsGameAssembly()
        {
            using var game = Il2CppGame();
            game.AddLinkerConfig();
            // AddLinkerConfig asks for the mono runtime; this player needs the il2cpp one.
            game.Input["LinkerConfig"]["Runtime"] = "il2cpp";
            // C linkage keeps the name unmangled, so the library exports it as plain "Extra".
            game.Write("Assets/extra.cpp", "extern \"C\" void Extra()\n{\n}\n");

            // Run fails the test unless the program's Main returns 0.
            game.Run();

            // One function per stripped assembly, converted, and the additional .cpp file.
            var library = NativeLibrary.Load(Path.GetFullPath("Build/GameAssembly.so"));
            // The function name is passed as the message, so a failure shows which export is
            // missing.
            Assert.All(new[] { "A", "B", "Extra" }, function => Assert.True(NativeLibrary.TryGetExport(library, function, out _), function));
            NativeLibrary.Free(library);
            // The metadata written holds the converted assembly names, one per line.
            Assert.Equal("A.dll\nB.dll\n", File.ReadAllText("Build/Game_Data/il2cpp_data/Metadata/global-metadata.dat"));
            Assert.True(File.Exists("Build/Game_Data/il2cpp_data/Resources/A.dll-resources.dat"));
            // Assert.Subset takes the superset first: A.cpp and B.cpp must be among the files kept
            // in the folder that is not shipped.
            Assert.Subset(Game.FilesUnder("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/il2cppOutput").ToHashSet(), new[] { "A.cpp", "B.cpp" }.ToHashSet());
            // An IL2CPP player ships no managed assemblies.
            Assert.False(Directory.Exists("Build/Game_Data/Managed"));
        }

        [Fact]
        public void Il2CppArchitectureAndToolChainErrors()
        {
            using var game = Il2CppGame();

            game.Config["Architecture"] = "x64arm64";
            // Each Setup writes input.json again, so a change to the configuration takes effect on
            // the next call.
            Assert.Contains("multi-architectures", Assert.Throws<NotImplementedException>(() => game.Setup()).Message);
            game.Config["Architecture"] = "mips";
            Assert.Equal("Unsupported architecture 'mips'", Assert.Throws<NotImplementedException>(() => game.Setup()).Message);
            game.Config["Architecture"] = "x64";
            game.Input["Il2CppConfig"]["ToolChainPath"] = "/no/such/toolchain";
            // The message names the path, as PlatformBuildLogic.UserAvailableToolchainFor builds
            // it when the folder does not exist.
            Assert.Contains("/no/such/toolchain", Assert.Throws<ToolchainNotFoundException>(() => game.Setup()).Message);

            // The missing tool chain path is still set, yet with an IDE project Setup no longer
            // throws and declares neither conversion nor link.
            game.Config["GenerateIdeProject"] = true;
            game.Setup();
            Assert.DoesNotContain(Backend.Current.Actions, a => a.Name is "IL2CPP_CodeGen" or "Link");
        }

        [Fact]
        public void IdeProjectCommandLineAndIl2CppContents()
        {
            using var game = Il2CppGame();
            game.Config["GenerateIdeProject"] = true;
            // Relative tool paths point into the game folder, where the two writes below put the
            // files to copy.
            game.Input["ConfigurationData"]["Il2CppPath"] = "Tools/il2cpp/build/il2cpp";
            game.Input["ConfigurationData"]["Il2CppDir"] = "Tools/il2cpp";
            var il2cpp = game.Input["Il2CppConfig"];
            il2cpp["ToolChainPath"] = "/config/toolchain";
            il2cpp["AdditionalDefines"] = new JsonArray("CONFIG_DEFINE");
            // These user arguments set the same two options as the configuration does, plus an
            // option that is not known.
            il2cpp["AdditionalArgs"] = new JsonArray("--tool-chain-path=/user/toolchain", "--additional-defines=USER_DEFINE", "--custom");
            game.Write("Tools/il2cpp/build/il2cpp");
            game.Write("Tools/il2cpp/libil2cpp/il2cpp.h");
            // Program only writes the input; the build program is not run.
            var program = game.Program();

            var arguments = program.IdeCommandLine();

            // The user's arguments come last, in their order, followed by the folder for the
            // generated code.
            Assert.Equal(new[] { "--tool-chain-path=/user/toolchain", "--additional-defines=USER_DEFINE", "--custom", "--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"" },
                arguments.TakeLast(4));
            var compileRequest = arguments.SkipLast(4).ToArray();
            // The user's tool chain path takes the place of the configured one.
            Assert.Contains("--tool-chain-path=/user/toolchain", compileRequest);
            Assert.DoesNotContain("--tool-chain-path=/config/toolchain", compileRequest);
            // A list option collects values, so the configured define and the user's define are
            // both kept.
            Assert.Contains("--additional-defines=CONFIG_DEFINE", compileRequest);
            Assert.Contains("--additional-defines=USER_DEFINE", compileRequest);
            Assert.Contains("--configuration=Release", compileRequest);

            // The listed folders are copied under Ide/IL2CPP, with build taken from its deploy
            // subfolder.
            Assert.Equal(new NPath[] { "Ide/IL2CPP/build/deploy/il2cpp", "Ide/IL2CPP/libil2cpp/il2cpp.h" }, program.CopyIl2CppContents("Ide", "build", "libil2cpp"));
        }

        [Fact]
        public void XcodeScriptBuildsBothSlicesAndJoinsThem()
        {
            using var game = new Game();
            var program = game.Program();
            // The old output path should not reach the converter calls, while the unknown option
            // should.
            var commandLine = new[] { "--outputpath=\"old\"", "--custom" };

            var script = program.Script("x64arm64", commandLine, true).Split('\n');

            // Each slice gets its own architecture, output file and cache folder; the
            // configuration is read from a shell variable.
            Assert.Contains("\"$IL2CPP\" --custom --architecture=\"x64\" --outputpath=\"$CONFIGURATION_TEMP_DIR/x64/GameAssembly.so\" --cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/x64\" --configuration=\"$IL2CPP_CONFIG\" ", script);
            Assert.Contains("\"$IL2CPP\" --custom --architecture=\"arm64\" --outputpath=\"$CONFIGURATION_TEMP_DIR/arm64/GameAssembly.so\" --cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/arm64\" --configuration=\"$IL2CPP_CONFIG\" ", script);
            // lipo joins the two slices' static libraries into one in the build folder.
            Assert.Contains("lipo \"$CONFIGURATION_TEMP_DIR/x64/libGameAssembly.a\" \"$CONFIGURATION_TEMP_DIR/arm64/libGameAssembly.a\" -create -output \"$CONFIGURATION_BUILD_DIR/libGameAssembly.a\"", script);
            Assert.Contains("    IL2CPP_CONFIG=\"Release\"", script);
            // armv7 has no slice here, so the script is refused.
            Assert.Contains("Unsupported xcode architecture armv7", Assert.Throws<NotSupportedException>(() => program.Script("armv7", commandLine, false)).Message);

            // On an Intel Mac uname says x86_64, and the converter lies in the deploy_x64 folder.
            game.Write("Il2CppOutputProject/IL2CPP/build/deploy_x64/il2cpp", "echo \"$@\" > il2cpp.args");
            game.Write("Il2CppOutputProject/IL2CPP/build/deploy_x64/bee_backend/mac-x64/bee_backend");
            // A shell function takes precedence over the uname command, so the script sees an
            // Intel Mac.
            var run = new ProcessStartInfo("bash") { ArgumentList = { "-c", "uname() { echo x86_64; }\n" + program.Script("x64", commandLine, true) } };
            // PROJECT_DIR and ARCHS are the Xcode variables the script reads.
            run.Environment["PROJECT_DIR"] = game.Root.ToString();
            run.Environment["ARCHS"] = "x86_64";
            using (var process = Process.Start(run))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            // bash has removed the quotes around the architecture, so the converter receives x64
            // bare.
            Assert.Contains("--custom --architecture=x64 ", File.ReadAllText("il2cpp.args"));
        }
    }
}
