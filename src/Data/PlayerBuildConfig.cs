/*
 * Holds a build request and its nested settings as plain properties with no behaviour. The
 * request's arrays start empty and its two nested objects start as fresh instances, so a request
 * that leaves them out still has non-null values to walk.
 */
using System;

namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>
    /// What the editor asks the build program to build.
    /// </summary>
    public class PlayerBuildConfig
    {
        public string DestinationPath { get; set; }
        public string StagingArea { get; set; }
        public string DataFolder { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string Architecture { get; set; }
        public bool NoGUID { get; set; }
        public bool UseIl2Cpp { get; set; }
        public bool GenerateIdeProject { get; set; }
        public bool Development { get; set; }
        /// <summary>
        /// Under System.Text.Json an absent member keeps these initial values, but an explicit null
        /// in the JSON still sets null.
        /// </summary>
        public string[] ManagedAssemblies { get; set; } = Array.Empty<string>();
        public StreamingAssetsFile[] StreamingAssetsFiles { get; set; } = Array.Empty<StreamingAssetsFile>();
        /// <summary>
        /// Left unset, this is a settings object whose HasCallback is false, whose additional input
        /// files are empty and whose DisplayName is null.
        /// </summary>
        public GenerateNativePluginsForAssembliesSettings GenerateNativePluginsForAssembliesSettings { get; set; } = new();
        public Services Services { get; set; } = new();
    }

    /// <summary>
    /// A streaming assets file a build callback adds, at its path inside the streaming assets folder.
    /// </summary>
    public class StreamingAssetsFile
    {
        public string RelativePath { get; set; }
        public string File { get; set; }
    }

    public class GenerateNativePluginsForAssembliesSettings
    {
        public bool HasCallback { get; set; }
        public string DisplayName { get; set; }
        public string[] AdditionalInputFiles { get; set; } = Array.Empty<string>();
    }

    public class Services
    {
        /// <summary>
        /// All four switches are false unless the input sets them.
        /// </summary>
        public bool EnableUnityConnect { get; set; }
        public bool EnablePerformanceReporting { get; set; }
        public bool EnableAnalytics { get; set; }
        public bool EnableCrashReporting { get; set; }
    }
}
