using System.Collections.Generic;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// The features a platform wants checked: each a name and the full names of the types whose use
    /// by a managed assembly means the feature is used. The default checks none.
    /// </summary>
    public class FeatureChecks
    {
        public IReadOnlyDictionary<string, string[]> Features { get; init; } = new Dictionary<string, string[]>();
    }
}
