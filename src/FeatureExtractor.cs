/*
 * Declares one C# action per assembly that reads the assembly's metadata and writes which
 * configured features it references, and yields each assembly paired with its result file. A
 * feature counts as used when any of its listed type names equals the namespace-qualified name of
 * a type the assembly references.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Bee.Core;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public static class FeatureExtractor
    {
        /// <summary>
        /// One action per assembly writes the names of the features the assembly uses, one a line,
        /// into a result file in outputDirectory. Without features nothing is set up.
        /// </summary>
        public static IEnumerable<KeyValuePair<NPath, NPath>> Setup(FeatureChecks checks, IEnumerable<NPath> assemblies, NPath outputDirectory)
        {
            // As an iterator, this check and the actions below run only when the caller enumerates
            // the result, and again on each further enumeration.
            if (!checks.Features.Any())
                yield break;

            foreach (var assembly in assemblies)
            {
                var result = outputDirectory.Combine($"{assembly.FileName}.features.txt");
                Backend.Current.AddCSharpAction("FeatureExtractor", new[] { result }, new[] { assembly },
                    context => context.Targets[0].WriteAllText(string.Concat(UsedFeatures(checks, context.Inputs[0]).Select(feature => feature + "\n"))));
                yield return new KeyValuePair<NPath, NPath>(assembly, result);
            }
        }

        static IEnumerable<string> UsedFeatures(FeatureChecks checks, NPath assembly)
        {
            using var peReader = new PEReader(File.OpenRead(assembly.ToString()));
            var metadata = peReader.GetMetadataReader();
            // A type without a namespace keeps just its name: namespace "" and name "Foo" give
            // ".Foo", which is trimmed to "Foo".
            var referencedTypes = metadata.TypeReferences.Select(handle => metadata.GetTypeReference(handle))
                .Select(type => $"{metadata.GetString(type.Namespace)}.{metadata.GetString(type.Name)}".TrimStart('.'))
                .ToHashSet();
            // ToArray runs the query while the PEReader is still open; a lazy result would be read
            // after the using block had disposed it.
            return checks.Features.Where(feature => feature.Value.Any(referencedTypes.Contains)).Select(feature => feature.Key).ToArray();
        }
    }
}
