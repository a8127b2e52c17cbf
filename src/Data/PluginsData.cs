using System;

namespace PlayerBuildProgramLibrary.Data
{
    public class PluginsData
    {
        public Plugin[] Plugins { get; set; } = Array.Empty<Plugin>();
    }

    public class Plugin
    {
        public string AssetPath { get; set; }
        /// <summary>
        /// The path inside the player's plugins folder; an empty one is not copied.
        /// </summary>
        public string DestinationPath { get; set; }
        public string Architecture { get; set; }
    }
}
