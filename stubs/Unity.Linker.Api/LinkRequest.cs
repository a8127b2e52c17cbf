// Stand-in for the managed code linker's request data: the options the build program hands the
// linker.
using System;
using System.Collections.Generic;

namespace Unity.Linker.Api
{
    public enum DotnetRuntime
    {
        Il2CPP,
        Mono
    }

    public enum RuleSet
    {
        Minimal,
        Conservative,
        Aggressive
    }

    [Flags]
    public enum EditorSettingsFlags
    {
        None = 0,
        Development = 1,
        AllowDebugging = 2
    }

    public enum EngineStrippingFlags
    {
        UnityConnectEnabled,
        PerformanceReportingEnabled,
        AnalyticsEnabled,
        CrashReportingEnabled
    }

    public class LinkRequest
    {
        public List<string> IncludeLinkXml { get; set; }
        public string[] IncludeUnityRootAssembly { get; set; }
        public string[] AllowedAssembly { get; set; }
        public string EditorDataFile { get; set; }
        public DotnetRuntime Dotnetruntime { get; set; }
        public string Dotnetprofile { get; set; }
        public RuleSet RuleSet { get; set; }
        public string EngineModulesAssetFile { get; set; }
        public bool EnableEngineModuleStripping { get; set; }
        public EditorSettingsFlags EditorSettingsFlag { get; set; }
        public List<EngineStrippingFlags> EngineStrippingFlag { get; set; }
        public bool UseEditorOptions { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
        public string Out { get; set; }
        public string[] IncludeDirectory { get; set; }
        public bool PrintCommandLine { get; set; }
        public bool ProfilerReport { get; set; }
        public bool EnableAnalytics { get; set; }
    }
}
