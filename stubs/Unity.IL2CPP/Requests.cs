// Stand-in for the IL-to-C++ converter's request data: the options the build program hands the
// converter and the compile step.
namespace Unity.IL2CPP.Api
{
    public enum BuildConfiguration
    {
        Debug,
        Release,
        Master
    }

    public enum GenericsOptions
    {
        None,
        EnableFullSharing
    }
}

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    using Unity.IL2CPP.Api;

    public class IL2CPPExeBuildProgramData
    {
        public ConversionRequest ConversionRequest { get; set; }
        public CompilationRequest CompilationRequest { get; set; }
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation { get; set; }
    }

    public class ConversionRequest
    {
        public string[] Assembly { get; set; }
        public string[] ExtraTypesFile { get; set; }
        public string Generatedcppdir { get; set; }
        public ConversionSettings Settings { get; set; }
        public string[] AdditionalCpp { get; set; }
        public bool EnableAnalytics { get; set; }
    }

    public class ConversionSettings
    {
        public bool EmitNullChecks { get; set; }
        public bool EnableStacktrace { get; set; }
        public bool EnableArrayBoundsCheck { get; set; }
        public bool EnableDivideByZeroCheck { get; set; }
        public bool EnableDeepProfiler { get; set; }
        public GenericsOptions GenericsOption { get; set; }
    }

    public class SettingsForConversionAndCompilation
    {
        public bool WriteBarrierValidation { get; set; }
        public string DataFolder { get; set; }
        public string Dotnetprofile { get; set; }
        public bool EnableDebugger { get; set; }
        public bool ProfilerReport { get; set; }
        public bool PrintCommandLine { get; set; }
        public string ExternalLibIl2Cpp { get; set; }
    }

    public class CompilationRequest
    {
        public string Outputpath { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
        public string ToolChainPath { get; set; }
        public string SysrootPath { get; set; }
        public string BaselibDirectory { get; set; }
        public string[] AdditionalLibraries { get; set; }
        public string[] AdditionalDefines { get; set; }
        public string[] AdditionalIncludeDirectories { get; set; }
        public string[] AdditionalLinkDirectories { get; set; }
        public CompilationSettings Settings { get; set; }
    }

    public class CompilationSettings
    {
        public bool TargetBitcode { get; set; }
        public int IncrementalGCTimeSlice { get; set; }
        public BuildConfiguration Configuration { get; set; }
        public string OutputFileExtension { get; set; }
        public string[] CompilerFlags { get; set; }
        public string[] LinkerFlags { get; set; }
        public string LinkerFlagsFile { get; set; }
        public string RelativeDataPath { get; set; }
    }
}
