/*
 * Gives build artifacts short paths: object files and generated lump files go straight into one
 * root directory, each named by a short hash of its full path plus the tail of its file name. The
 * root is either passed in directly or built under the artifacts path, from a hash of the program
 * name and configuration identifier or from those two names spelled out.
 */
using System;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public override NPath Root { get; }
        /// <summary>
        /// If the file name is shorter than this, Math.Max clamps the Substring start to 0 and the
        /// whole name is kept.
        /// </summary>
        public int NumberOfCharactersToUseForFilename { get; set; } = 10;
        public int NumberOfCharactersToUseForHash { get; set; } = 4;

        public ShortPathArtifactLocationPolicy(NPath root) => Root = root;

        public ShortPathArtifactLocationPolicy(NPath artifactsPath, NativeProgram program, NativeProgramConfiguration configuration, bool hashProgramAndConfig = true)
        {
            // Hashing the program name and configuration together keeps the root short. With
            // false, the root is artifactsPath/name/identifier.
            if (hashProgramAndConfig)
            {
                var hash = new KnuthHash();
                hash.Add(program.Name);
                hash.Add(configuration.Identifier);
                Root = $"{artifactsPath}/{hash.GetStringValue(5)}";
            }
            else
            {
                Root = $"{artifactsPath}/{program.Name}/{configuration.Identifier}";
            }
        }

        string ShortenedNameWithoutExtensionFor(NPath path)
        {
            var hash = new KnuthHash();
            hash.Add(path);
            // Keeps a hash of the full path plus at most the last characters of the file name (4 and
            // 10 by default), so "VeryLongSourceFileName" becomes "xxxx_ceFileName".
            return hash.GetStringValue(NumberOfCharactersToUseForHash) +"_" + path.FileNameWithoutExtension.Substring(Math.Max(0, path.FileNameWithoutExtension.Length - NumberOfCharactersToUseForFilename));
        }

        /// <summary>
        /// The bucket number follows the shortened directory name, so each bucket of one directory
        /// gets its own file, such as "xxxx_Directory3.lump.cpp".
        /// </summary>
        public override NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier)
            => Root.Combine($"{ShortenedNameWithoutExtensionFor(directoryContainingLumpedFiles)}{bucketIdentifier}.lump.{extension}");

        /// <summary>
        /// Every object file lands directly in Root, so the hash of the full source path is what
        /// keeps same-named sources from different directories apart.
        /// </summary>
        protected override NPath ForObjectFileImpl(NPath sourceFile, string objectExtension)
            => Root.Combine(ShortenedNameWithoutExtensionFor(sourceFile) + "."+objectExtension);
    }
}
