using System;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class Il2CppTests
    {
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

            var output = game.Setup().Il2CppOutputPath;

            var converter = Game.Action("IL2CPP_CodeGen");
            Assert.StartsWith($"\"Tools/il2cpp/build/il2cpp\" --assembly=Library/Bee/artifacts/TestProgram/ManagedStripped/dummy.dll", converter.CommandLine);
            Assert.Contains($" --generatedcppdir={output}/cpp --emit-null-checks --enable-array-bounds-check ", converter.CommandLine);
            Assert.Contains($" --data-folder={output}/data --dotnetprofile=unityaot ", converter.CommandLine);
            Assert.Contains($" --additional-cpp={game.Root}/Assets/extra.cpp ", converter.CommandLine);
            Assert.Equal(new NPath[] { $"{output}/cpp", $"{output}/data" }, converter.Targets);

            var link = Game.Action("Link");
            Assert.Matches("^Library/Bee/artifacts/TestProgram/[0-9a-f]{5}/GameAssembly.so$", link.Targets.Single().ToString());
            var compiles = Backend.Current.Actions.Where(a => a.Name == "C_Cpp").ToArray();
            Assert.Equal(2, compiles.Length);
            Assert.All(compiles, c => Assert.Matches($"^{link.Targets[0].Parent}/[0-9a-f]{{12}}_\\.o$", c.Targets.Single().ToString()));
            Assert.Equal(compiles.Select(c => c.Targets[0]), link.Inputs);
            // The generated folder is compiled through one lump file of its .cpp files.
            Assert.Equal($"{output}/cpp", Game.Action("LumpCpp").Inputs.Single());
            Assert.Contains(Backend.Current.Actions, a => a.Name == "Copy" && a.Inputs[0] == link.Targets[0] && a.Targets[0] == $"{output}/build/GameAssembly.so");
            Assert.Contains(Backend.Current.Actions, a => a.Name == "Copy" && a.Inputs[0] == $"{output}/build/GameAssembly.so" && a.Targets[0] == "Build/GameAssembly.so");
        }

        [Fact]
        public void Il2CppArchitectureAndToolChainErrors()
        {
            using var game = Il2CppGame();

            game.Config["Architecture"] = "x64arm64";
            Assert.Contains("multi-architectures", Assert.Throws<NotImplementedException>(() => game.Setup()).Message);
            game.Config["Architecture"] = "mips";
            Assert.Equal("Unsupported architecture 'mips'", Assert.Throws<NotImplementedException>(() => game.Setup()).Message);
            game.Config["Architecture"] = "x64";
            game.Input["Il2CppConfig"]["ToolChainPath"] = "/no/such/toolchain";
            Assert.Contains("/no/such/toolchain", Assert.Throws<ToolchainNotFoundException>(() => game.Setup()).Message);

            game.Config["GenerateIdeProject"] = true;
            game.Setup();
            Assert.DoesNotContain(Backend.Current.Actions, a => a.Name is "IL2CPP_CodeGen" or "Link");
        }

        [Fact]
        public void IdeProjectCommandLineAndIl2CppContents()
        {
            using var game = Il2CppGame();
            game.Config["GenerateIdeProject"] = true;
            var il2cpp = game.Input["Il2CppConfig"];
            il2cpp["ToolChainPath"] = "/config/toolchain";
            il2cpp["AdditionalDefines"] = new JsonArray("CONFIG_DEFINE");
            il2cpp["AdditionalArgs"] = new JsonArray("--tool-chain-path=/user/toolchain", "--additional-defines=USER_DEFINE", "--custom");
            game.Write("Tools/il2cpp/build/il2cpp");
            game.Write("Tools/il2cpp/libil2cpp/il2cpp.h");
            var program = game.Program();

            var arguments = program.IdeCommandLine();

            Assert.Equal(new[] { "--tool-chain-path=/user/toolchain", "--additional-defines=USER_DEFINE", "--custom", "--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"" },
                arguments.TakeLast(4));
            var compileRequest = arguments.SkipLast(4).ToArray();
            Assert.Contains("--tool-chain-path=/user/toolchain", compileRequest);
            Assert.DoesNotContain("--tool-chain-path=/config/toolchain", compileRequest);
            Assert.Contains("--additional-defines=CONFIG_DEFINE", compileRequest);
            Assert.Contains("--additional-defines=USER_DEFINE", compileRequest);
            Assert.Contains("--configuration=Release", compileRequest);

            Assert.Equal(new NPath[] { "Ide/IL2CPP/build/deploy/il2cpp", "Ide/IL2CPP/libil2cpp/il2cpp.h" }, program.CopyIl2CppContents("Ide", "build", "libil2cpp"));
        }

        [Fact]
        public void XcodeScriptBuildsBothSlicesAndJoinsThem()
        {
            using var game = new Game();
            var program = game.Program();
            var commandLine = new[] { "--outputpath=\"old\"", "--custom" };

            var script = program.Script("x64arm64", commandLine, true).Split('\n');

            Assert.Contains("\"$IL2CPP\" --custom --architecture=\"x64\" --outputpath=\"$CONFIGURATION_TEMP_DIR/x64/GameAssembly.so\" --cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/x64\" --configuration=\"$IL2CPP_CONFIG\" ", script);
            Assert.Contains("\"$IL2CPP\" --custom --architecture=\"arm64\" --outputpath=\"$CONFIGURATION_TEMP_DIR/arm64/GameAssembly.so\" --cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/arm64\" --configuration=\"$IL2CPP_CONFIG\" ", script);
            Assert.Contains("lipo \"$CONFIGURATION_TEMP_DIR/x64/libGameAssembly.a\" \"$CONFIGURATION_TEMP_DIR/arm64/libGameAssembly.a\" -create -output \"$CONFIGURATION_BUILD_DIR/libGameAssembly.a\"", script);
            Assert.Contains("    IL2CPP_CONFIG=\"Release\"", script);
            Assert.Contains("Unsupported xcode architecture armv7", Assert.Throws<NotSupportedException>(() => program.Script("armv7", commandLine, false)).Message);
        }
    }
}
