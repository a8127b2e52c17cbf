using System;

namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>
    /// How the editor asks for managed code to be stripped; without it nothing is stripped.
    /// </summary>
    public class LinkerConfig
    {
        public string[] AssembliesToProcess { get; set; } = Array.Empty<string>();
        public string[] LinkXmlFiles { get; set; } = Array.Empty<string>();
        public string[] AdditionalArgs { get; set; } = Array.Empty<string>();
        public string EditorToLinkerData { get; set; }
        public string ModulesAssetPath { get; set; }
        public string Runtime { get; set; }
        public string Profile { get; set; }
        public string Ruleset { get; set; }
        public bool PerformEngineStripping { get; set; }
        public bool AllowDebugging { get; set; }
    }
}
