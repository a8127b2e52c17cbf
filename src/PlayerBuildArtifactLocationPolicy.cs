using Bee.NativeProgramSupport;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    // Our PlayerBuild has some extremely deep filepaths, by using a no file name trick TundraBackend can resolve the overly long paths without an exception being thrown
    public class PlayerBuildArtifactLocationPolicy:ShortPathArtifactLocationPolicy
    {
        /// <summary>
        /// A file name length of 0 leaves only a 12-character hash in each artifact path, which
        /// keeps very deep paths short.
        /// </summary>
        public PlayerBuildArtifactLocationPolicy(NPath root):base(root)
        { NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }

        /// <summary>
        /// Uses the same settings as the root-only constructor, so both ways of building the policy
        /// give the same path lengths.
        /// </summary>
        public PlayerBuildArtifactLocationPolicy(NPath artifactsPath, NativeProgram program, NativeProgramConfiguration configuration) : base(artifactsPath, program, configuration)
        {
            NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }
    }
}
