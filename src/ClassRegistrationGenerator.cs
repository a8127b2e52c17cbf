using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Writes the C++ function that registers each engine class the player needs. The linker's and
    /// the editor's data are JSON arrays of class names; the modules asset is a JSON object that maps
    /// each module name to an array of its class names.
    /// </summary>
    public static class ClassRegistrationGenerator
    {
        public static NPath Setup(NPath linkerToEditorData, NPath editorToLinkerData, NPath modulesAssetPath, NPath outputDirectory, bool performEngineStripping)
        {
            var output = outputDirectory.Combine("UnityClassRegistration.cpp");
            Backend.Current.AddCSharpAction("ClassRegistrationGenerator", new[] { output }, new[] { linkerToEditorData, editorToLinkerData, modulesAssetPath },
                context => context.Targets[0].WriteAllText(RegistrationSource(performEngineStripping
                    ? Read<string[]>(context.Inputs[0]).Concat(Read<string[]>(context.Inputs[1]))
                    : Read<Dictionary<string, string[]>>(context.Inputs[2]).Values.SelectMany(classes => classes))));
            return output;
        }

        static T Read<T>(NPath file) => JsonSerializer.Deserialize<T>(file.ReadAllText());

        static string RegistrationSource(IEnumerable<string> classes) =>
            "void RegisterClass(const char* name);\n\nvoid RegisterAllClasses()\n{\n" +
            string.Concat(classes.Distinct().Order().Select(name => $"    RegisterClass(\"{name}\");\n")) + "}\n";
    }
}
