/*
 * Holds the conversion and compile settings as plain properties with no behaviour. Every string
 * array starts empty and every string starts null, so an unset array can be enumerated without a
 * null check.
 */
using System;

namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>
    /// How the editor asks for managed code to be converted to C++ and compiled.
    /// </summary>
    public class Il2CppConfig
    {
        public bool EnableDeepProfilingSupport { get; set; }
        public bool EnableFullGenericSharing { get; set; }
        public string Profile { get; set; }
        public string ConfigurationName { get; set; }
        public bool GcWBarrierValidation { get; set; }
        public bool GcIncremental { get; set; }
        public bool AllowDebugging { get; set; }
        /// <summary>
        /// Under System.Text.Json a member missing from the JSON keeps this empty array, while an
        /// explicit null in the JSON replaces it with null. The same holds for the other array
        /// settings below.
        /// </summary>
        public string[] AdditionalArgs { get; set; } = Array.Empty<string>();
        public string[] AdditionalCppFiles { get; set; } = Array.Empty<string>();
        /// <summary>
        /// The string settings have no initializer, so one that the input leaves out stays null.
        /// </summary>
        public string ExtraTypes { get; set; }
        public string ToolChainPath { get; set; }
        public string SysRootPath { get; set; }
        public string[] AdditionalLibraries { get; set; } = Array.Empty<string>();
        public string[] AdditionalDefines { get; set; } = Array.Empty<string>();
        public string[] AdditionalIncludeDirectories { get; set; } = Array.Empty<string>();
        public string[] AdditionalLinkDirectories { get; set; } = Array.Empty<string>();
        public string CompilerFlags { get; set; }
        public string LinkerFlags { get; set; }
        public string LinkerFlagsFile { get; set; }
        public string RelativeDataPath { get; set; }
    }
}
