// Stand-in for the IL-to-C++ converter's and the managed code linker's build logic: this declares
// their commands from the requests (the tools themselves are the stand-ins in stubs/tools) and the
// C++ program that compiles the converter's output with the machine's compiler.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.Linker.Api;
using Unity.Options;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
        public string DirectoryHoldingIL2CPP { get; set; }
        public string DirectoryHoldingUnityLinker { get; set; }
        public string Il2CppDistributionDirectory { get; set; }
        public string BaselibDirectory { get; set; }
        public string LinkerInvocationString { get; set; }
        public string Il2CppInvocationString { get; set; }
    }

    /// <summary>
    /// A plain platform: the machine's C++ compiler, and the generated program as it is.
    /// </summary>
    public class PlatformBuildLogic
    {
        public virtual ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            if (toolChainPath != null && !toolChainPath.DirectoryExists())
                throw new ToolchainNotFoundException($"The tool chain path '{toolChainPath}' does not exist.");
            return new ToolChain(architecture);
        }

        public virtual void ConfigureGeneratedCodeProgram(NativeProgram program)
        {
        }

        public virtual BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram program, ConversionRequest conversionRequest, CompilationRequestConfiguration configuration) => program;
    }

    public class CompilationRequestConfiguration : NativeProgramConfiguration
    {
        public CompilationRequestConfiguration(CompilationSettings settings, ToolChain toolChain, SettingsForConversionAndCompilation conversionSettings, bool lump)
        {
            ToolChain = toolChain;
            Identifier = $"{settings.Configuration}_{toolChain.Architecture.DisplayName}";
            CompilerFlags = settings.CompilerFlags;
            LinkerFlags = settings.LinkerFlags;
        }
    }

    public record LinkResult(NPath[] Files);

    public class BuildLogic
    {
        public class ConversionResultNativeProgram
        {
            public NativeProgram GeneratedCode { get; init; }
        }

        readonly EnvironmentData _environment;

        public BuildLogic(EnvironmentData environment, PlatformBuildLogic[] platforms) => _environment = environment;

        /// <summary>
        /// Declares the converter's command and returns the program that compiles its output: the
        /// generated folder and the additional .cpp files.
        /// </summary>
        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(ConversionRequest conversionRequest, CompilationRequest compilationRequest,
            SettingsForConversionAndCompilation settings, string programName, string[] additionalArgs)
        {
            NPath generated = conversionRequest.Generatedcppdir;
            Backend.Current.AddAction("IL2CPP_CodeGen", new[] { generated, settings.DataFolder }, conversionRequest.Assembly.ToNPaths().ToArray(),
                _environment.Il2CppInvocationString, OptionsFormatter.ArgumentsFor(conversionRequest).Concat(OptionsFormatter.ArgumentsFor(settings)).Concat(additionalArgs).ToArray());

            var program = new NativeProgram(programName);
            program.Sources.Add(generated);
            program.Sources.Add(conversionRequest.AdditionalCpp.ToNPaths());
            return new ConversionResultNativeProgram { GeneratedCode = program };
        }

        public IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest compilationRequest, SettingsForConversionAndCompilation settings) =>
            OptionsFormatter.ArgumentsFor(compilationRequest).Concat(OptionsFormatter.ArgumentsFor(settings));

        /// <summary>
        /// Declares the linker's command; its stripped assemblies are one per allowed assembly in
        /// the output folder, beside the data file it writes for the editor.
        /// </summary>
        public LinkResult SetupLinkWithExplicitInputFiles(LinkRequest linkRequest, NPath[] inputFiles, string[] additionalArgs)
        {
            NPath output = linkRequest.Out;
            var files = linkRequest.AllowedAssembly.Select(a => output.Combine(new NPath(a).FileName)).ToArray();
            Backend.Current.AddAction("UnityLinker", files.Append(output.Combine("UnityLinkerToEditorData.json")).ToArray(), inputFiles,
                _environment.LinkerInvocationString, OptionsFormatter.ArgumentsFor(linkRequest).Concat(additionalArgs).ToArray());
            return new LinkResult(files);
        }

        /// <summary>
        /// The metadata is copied with the rest of the converter's data by the build program, so
        /// there is nothing more to deploy.
        /// </summary>
        public void DeployMetadataFor(Executable executable, ConversionResultNativeProgram conversionResult, CompilationRequestConfiguration configuration)
        {
        }
    }
}
