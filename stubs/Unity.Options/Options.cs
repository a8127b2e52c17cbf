// Stand-in for the tools' command line option library: option names, and parsing "--name=value"
// arguments into the converter's request data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NiceIO;
using Unity.Api.Attributes;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace Unity.Api.Attributes
{
    /// <summary>
    /// Gives an option another name than the one made from its member name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAliasAttribute : Attribute
    {
        public OptionAliasAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Unity.Options
{
    public static class OptionsFormatter
    {
        /// <summary>
        /// "--kebab-case-name" of the member, or the name its option attribute gives; null when
        /// <typeparamref name="T"/> has no such member.
        /// </summary>
        public static string NameFor<T>(string memberName) =>
            typeof(T).GetProperty(memberName) is { } property ? OptionName<OptionAliasAttribute>(property) : null;

        internal static string OptionName<TAttribute>(PropertyInfo property) where TAttribute : OptionAliasAttribute =>
            "--" + (property.GetCustomAttribute<TAttribute>()?.Name ?? Regex.Replace(property.Name, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant());

        /// <summary>
        /// Every set member of the options and of their nested option objects as "--name=value";
        /// a true flag as a bare "--name", a list as one argument per item.
        /// </summary>
        internal static IEnumerable<string> ArgumentsFor(object options) =>
            options.GetType().GetProperties().SelectMany(property =>
            {
                var name = OptionName<OptionAliasAttribute>(property);
                return property.GetValue(options) switch
                {
                    null or false => Array.Empty<string>(),
                    true => new[] { name },
                    string text => new[] { $"{name}={Quoted(text)}" },
                    IEnumerable items => items.Cast<object>().Select(item => $"{name}={Quoted(item.ToString())}"),
                    var nested when nested.GetType().IsClass => ArgumentsFor(nested),
                    var value => new[] { $"{name}={Quoted(value.ToString())}" },
                };
            });

        static string Quoted(string value) => value.Contains(' ') ? value.InQuotes() : value;
    }

    public static class OptionsParser
    {
        /// <summary>
        /// Creates each nested option object that is still null and returns every option of the
        /// graph by its name, the first one of a name winning.
        /// </summary>
        public static Dictionary<string, (object Instance, PropertyInfo Option)> PrepareInstances<TAttribute>(object instance) where TAttribute : OptionAliasAttribute
        {
            var options = new Dictionary<string, (object, PropertyInfo)>();
            foreach (var property in instance.GetType().GetProperties())
            {
                var type = property.PropertyType;
                if (type.IsClass && type != typeof(string) && !type.IsArray)
                {
                    var nested = property.GetValue(instance) ?? Activator.CreateInstance(type);
                    property.SetValue(instance, nested);
                    foreach (var option in PrepareInstances<TAttribute>(nested))
                        options.TryAdd(option.Key, option.Value);
                }
                else
                    options.TryAdd(OptionsFormatter.OptionName<TAttribute>(property), (instance, property));
            }
            return options;
        }
    }

    public static class CommandLineParsing
    {
        /// <summary>
        /// Fills fresh request data from "--name=value" and bare "--switch" arguments; a list
        /// option collects every value. Arguments that name no option go to remaining.
        /// </summary>
        public static IL2CPPExeBuildProgramData ParseIntoObjectGraph(string[] args,
            Func<object, Dictionary<string, (object Instance, PropertyInfo Option)>> prepareInstances, out string[] remaining)
        {
            var data = new IL2CPPExeBuildProgramData();
            var options = prepareInstances(data);
            var rest = new List<string>();
            foreach (var arg in args)
            {
                var equals = arg.IndexOf('=');
                if (!options.TryGetValue(equals < 0 ? arg : arg.Substring(0, equals), out var option))
                {
                    rest.Add(arg);
                    continue;
                }

                var text = equals < 0 ? "true" : arg.Substring(equals + 1).Trim('"');
                var type = option.Option.PropertyType;
                option.Option.SetValue(option.Instance, type == typeof(string[])
                    ? ((string[])option.Option.GetValue(option.Instance) ?? Array.Empty<string>()).Append(text).ToArray()
                    : type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            }
            remaining = rest.ToArray();
            return data;
        }
    }
}
