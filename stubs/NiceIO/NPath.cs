// Stand-in for the NiceIO path library: a normalised path with '/' separators over the real file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Forward,
        Native
    }

    public class NPath : IEquatable<NPath>
    {
        readonly string _path;

        public NPath(string path)
        {
            var parts = new List<string>();
            foreach (var part in path.Replace('\\', '/').Split('/'))
            {
                if (part == "" || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[^1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }

            var joined = string.Join("/", parts);
            _path = path.StartsWith('/') || path.StartsWith('\\') ? "/" + joined : joined == "" ? "." : joined;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => _path;

        public bool Equals(NPath other) => other is not null && other._path == _path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => _path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);

        public NPath Parent
        {
            get
            {
                var slash = _path.LastIndexOf('/');
                return slash < 0 ? "." : slash == 0 ? "/" : _path.Substring(0, slash);
            }
        }

        public string FileName => _path.Substring(_path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        /// <summary>
        /// In this stub an absolute argument is returned as it is, replacing this path, whereas
        /// NiceIO's Combine throws an ArgumentException for a non-relative path.
        /// </summary>
        public NPath Combine(NPath other) => other._path.StartsWith('/') ? other : new NPath(_path + "/" + other._path);
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.MakeAbsolute()._path, MakeAbsolute()._path);
        public NPath MakeAbsolute() => Path.GetFullPath(_path);
        public bool IsChildOf(NPath other) => MakeAbsolute()._path.StartsWith(other.MakeAbsolute()._path.TrimEnd('/') + "/", StringComparison.Ordinal);
        public bool IsSameAsOrChildOf(NPath other) => MakeAbsolute() == other.MakeAbsolute() || IsChildOf(other);
        public bool HasExtension(params string[] extensions) => extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase));
        public NPath ChangeExtension(string extension) => Path.ChangeExtension(_path, extension);

        public bool FileExists() => File.Exists(_path);
        public bool DirectoryExists() => Directory.Exists(_path);
        public FileAttributes Attributes => File.GetAttributes(_path);
        public string ReadAllText() => File.ReadAllText(_path);
        public void WriteAllText(string text) => File.WriteAllText(_path, text);

        static NPath[] Sorted(IEnumerable<string> paths) => paths.Order(StringComparer.Ordinal).ToNPaths().ToArray();

        public NPath[] Files(string filter = "*", bool recurse = false) =>
            Sorted(Directory.GetFiles(_path, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        public NPath[] Files(bool recurse) => Files("*", recurse);
        public NPath[] Files(string[] extensions, bool recurse = false) => Files("*", recurse).Where(f => f.HasExtension(extensions)).ToArray();
        public NPath[] FilesIfExists(string filter = "*", bool recurse = false) => DirectoryExists() ? Files(filter, recurse) : Array.Empty<NPath>();
        public NPath[] Directories() => Sorted(Directory.GetDirectories(_path));
        public NPath[] DirectoriesIfExists() => DirectoryExists() ? Directories() : Array.Empty<NPath>();
        public NPath[] Contents() => Sorted(Directory.GetFileSystemEntries(_path));

        public string InQuotes() => InQuotes(SlashMode.Forward);
        public string InQuotes(SlashMode slashMode) => (slashMode == SlashMode.Native ? _path.Replace('/', Path.DirectorySeparatorChar) : _path).InQuotes();
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
        public static string InQuotes(this string text) => "\"" + text + "\"";
    }
}
