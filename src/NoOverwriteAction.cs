using Bee.Core;
using NiceIO;
using System;
using System.Linq;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// This allows us to effectively enforce a specificly placed file, file shadow or overwrite.
    /// Determine if a file already exists before writing, if so, error out.
    /// </summary>
    public static class NoOverwriteAction
    {
        private static NPath SetupOverwritePrevention(NPath target)
        {
            // The action claims the target as its output, so another action writing the same path
            // collides with it in the build graph; its command writes nothing.
            Backend.Current.AddAction("PreventOverwrite", new[] { target }, Array.Empty<NPath>(), "echo placeholder", Array.Empty<string>(), allowUnexpectedOutput: true);
            return target;
        }

        /// <summary>
        /// Writes the text to target unless the target already exists, in which case an error is emitted.
        /// </summary>
        /// <param name="target">The path to write to</param>
        /// <param name="content">Content to write at target</param>
        public static NPath SetupWriteText(NPath target, string content)
        {
            // Existence is checked when the graph is set up, not when it runs, so a file made
            // later by the build is not detected here.
            return target.FileExists() ? SetupOverwritePrevention(target) : TextFile.Setup(target, content);
        }

        /// <summary>
        /// Copies the source to the target, unless the target already exists, in which case an error is emitted.
        /// </summary>
        /// <param name="target">Where to copy to</param>
        /// <param name="source">What to copy from</param>
        public static NPath SetupCopy(NPath target, NPath source)
        {
            // A target already on disk is never copied over; only the claiming action is
            // registered instead.
            return target.FileExists() ? SetupOverwritePrevention(target) : Backend.Current.SetupCopyFile(target, source);
        }
    }
}
