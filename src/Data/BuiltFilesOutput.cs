namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>
    /// What the build program hands back to the editor: the files that ship with the game.
    /// </summary>
    public class BuiltFilesOutput
    {
        public string[] Files { get; set; }
        public string BootConfigArtifact { get; set; }
    }

    /// <summary>
    /// The argument of the editor's callback that makes native plugins from the managed assemblies.
    /// </summary>
    public class GenerateNativePluginsForAssembliesArgs
    {
        public string[] Assemblies { get; set; }
        public string PluginOutputFolder { get; set; }
        public string SymbolOutputFolder { get; set; }
    }
}
