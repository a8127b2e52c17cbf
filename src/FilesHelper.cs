using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Bee.Core;
using NiceIO;
using Bee.Tools;
using BeeBuildProgramCommon.Data;

namespace PlayerBuildProgramLibrary
{
    /*
    Main Purpose:
     This is a set of helper functions used to manage files
    */
    public static class FilesHelper
    {
        /// <summary>
        /// A property rather than a cached field, so every use asks CopyTool.Instance() afresh
        /// instead of holding one captured instance.
        /// </summary>
        private static CopyTool s_CopyTool => CopyTool.Instance();

        // Returns the files in this directory if any exist, otherwise returns a dummy object
        public static NPath[] FilesIfNotEmptyOrDummy(this NPath directory, bool recurse = false, string filter = "*", string dummyFileName = "dummy.file")
        {
            var files = directory.FilesIfExists(filter, recurse);
            // The dummy path is only a name under the directory; nothing here creates that file,
            // so a caller using it as a copy source depends on it being produced elsewhere.
            if (files.Empty())
                return new[] { (NPath)$"{directory}/{dummyFileName}" };
            return files;
        }

        public static bool SkipMetaFiles(NPath path)
        {
            return path.Extension != "meta";
        }

        public static NPath SetupCopyFile(NPath destinationFile, NPath sourceFile)
        {
            return s_CopyTool.Setup(destinationFile, sourceFile);
        }

        public static NPath SetupCopyFileTo(NPath destinationDirectory, NPath sourceFile)
        {
            return s_CopyTool.Setup($"{destinationDirectory}/{sourceFile.FileName}", sourceFile);
        }

        /// <summary>
        /// 	Copies the contents of a directory into another directory.
        ///     If the contents are empty, copies in a dummy file.
        /// </summary>
        /// <param name="destinationDirectory">Destination directory to put files.</param>
        /// <param name="sourceDirectory">Source directory to copy files from.</param>
        /// <param name="shouldCopy">Optional function to determine whether to copy.</param>
        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(
            NPath destinationDirectory,
            NPath sourceDirectory,
            Func<NPath, bool> shouldCopy = null)
        {
            // A missing source directory yields an empty sequence, while an existing but empty one
            // yields a single dummy entry, so the destination still gets a placeholder file.
            return sourceDirectory.DirectoryExists() ? SetupCopyOf(destinationDirectory, sourceDirectory, shouldCopy,
                sourceDirectory.FilesIfNotEmptyOrDummy(true), null) : Array.Empty<NPath>();
        }

        /// <summary>
        /// Copies the contents of a directory into another directory,
        /// where the folder structure is resolve links intead of copied
        /// eg.
        /// A (folder)/ foo.txt (regular file)
        /// B (folder sym link to folder A)/ bar.txt (regular file)
        ///
        /// on linux running `cp -r A B` will copy A and its contents and B and its contents will be resolved as a new folder with a copy of A's file
        /// on windows running CopySingleFileTo(A, B) will result in a folder B that contains a duplicate copy of A
        /// on windows running CopySingleFileTo(sym linked folder to A, B) will result in a folder B that contains a sym linked folder to A
        /// This function replicates the unix behavior to be use on windows
        /// </summary>
        /// <param name="destinationDirectory">Destination directory to put files.</param>
        /// <param name="sourceDirectory">Source directory to copy files from.</param>
        /// <param name="shouldCopy">Optional function to determine whether to copy.</param>
        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectoryPreserveSymlinks(NPath destinationDirectory,
            NPath sourceDirectory,
            Func<NPath, bool> shouldCopy = null)
        {
            if (!sourceDirectory.DirectoryExists())
                return Array.Empty<NPath>();

            var filesInSourceDirectory = new List<NPath>(sourceDirectory.Files());
            // Top-level files go in first, then subdirectories depth first, so output order
            // follows this traversal rather than a full sorted listing.
            GetFilesRecursivelyPreserveSymlinks(sourceDirectory.Directories(), filesInSourceDirectory);

            var outputFiles = new List<NPath>();
            foreach (var sourceFile in filesInSourceDirectory)
            {
                if (shouldCopy != null && !shouldCopy(sourceFile))
                {
                    continue;
                }

                // Relative layout is kept, e.g. source/a/b.txt copied into dest gives
                // dest/a/b.txt.
                var destinationFile = destinationDirectory.Combine(sourceFile.RelativeTo(sourceDirectory));
                outputFiles.Add(SetupCopyFile(destinationFile, sourceFile));
            }

            return outputFiles;
        }

        static void GetFilesRecursivelyPreserveSymlinks(NPath[] directories, List<NPath> files)
        {
            foreach (var dir in directories)
            {
                // A directory symlink is a reparse point; it is added as a single entry so its
                // link is copied instead of the files it points to.
                if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    // We don't want to follow sym links and get the files in it:
                    files.Add(dir);
                else
                {
                    files.AddRange(dir.Files());
                    GetFilesRecursivelyPreserveSymlinks(dir.Directories(), files);
                }
            }
        }

        /// <summary>
        /// 	Copies the contents of a directory into another directory.
        /// </summary>
        /// <param name="destinationDirectory">Destination directory to put files.</param>
        /// <param name="sourceDirectory">Source directory to copy files from.</param>
        /// <param name="shouldCopy">Optional function to determine whether to copy.</param>
        /// <param name="destinationConverter">If set, converts the destination for custom paths.</param>
        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(
            NPath destinationDirectory,
            NPath sourceDirectory,
            Func<NPath, bool> shouldCopy = null,
            Func<NPath, NPath> destinationConverter = null)
        {
            return sourceDirectory.DirectoryExists() ? SetupCopyOf(destinationDirectory, sourceDirectory, shouldCopy,
               sourceDirectory.Files(true), destinationConverter) : Array.Empty<NPath>();
        }

        public static IEnumerable<NPath> SetupCopyOf(NPath destinationDirectory, NPath sourceDirectory, Func<NPath, bool> shouldCopy, NPath[] files, Func<NPath, NPath> destinationConverter = null)
        {
            // The sequence is lazy, so copy actions are only registered when the caller enumerates
            // the result, and once more on each further enumeration.
            return files.Where(
                sourceFile => shouldCopy == null || shouldCopy(sourceFile)).Select(sourceFile =>
            {
                var relativePath = sourceFile.RelativeTo(sourceDirectory);
                var fullPath = $"{destinationDirectory}/{relativePath}";
                if (destinationConverter != null)
                {
                    // The converter gets the already joined destination path, not the relative
                    // one, so it must return a full path.
                    fullPath = destinationConverter(fullPath).ToString();
                }

                return s_CopyTool.Setup(fullPath, sourceFile);
            });
        }

        public static NPath SetupSymlink(NPath pathToPointTo, NPath symLinkToCreate)
        {
            // Windows is rejected up front because the action runs ln, which is not a Windows
            // command.
            if (HostPlatform.IsWindows)
                throw new NotImplementedException("SetupSymlink is not supported on Windows.");

            // The link is the only declared output and there are no declared inputs, so the target
            // of the link is not tracked as a dependency.
            Backend.Current.AddAction(
                "Symlink",
                new[] { symLinkToCreate },
                Array.Empty<NPath>(),
                "ln",
                new[] { "-sfF", pathToPointTo.InQuotes(SlashMode.Forward), symLinkToCreate.InQuotes()});
            return symLinkToCreate;
        }

        private static readonly char[] InvalidFilenameChars;
        static FilesHelper()
        {
            List<char> invalidCharacters = new List<char>();
            // Both separators are added explicitly because the set of invalid file name characters
            // depends on the platform and may not contain both.
            invalidCharacters.AddRange(Path.GetInvalidFileNameChars());
            invalidCharacters.Add(Path.DirectorySeparatorChar);
            invalidCharacters.Add(Path.AltDirectorySeparatorChar);

            InvalidFilenameChars = invalidCharacters.ToArray();
        }

        public static NPath MakeValidFileName(this string unsafeFileName)
        {
            // FormD splits accented letters into a base letter and a combining mark, so that the
            // marks can be dropped further down, e.g. "é" becomes "e".
            var trimmedFilename = unsafeFileName.Trim().Normalize(NormalizationForm.FormD);
            var validStringBuilder = new StringBuilder();

            var characterEnumerator= StringInfo.GetTextElementEnumerator(trimmedFilename);
            while (characterEnumerator.MoveNext())
            {
                var character  = characterEnumerator.GetTextElement();

                // character is string (not char) as per Ret-Conning UTF-16. GetTextElementEnumerator returns full graphemes which may be made up of multiple chars
                // See: https://stackoverflow.com/questions/1831368/why-do-some-strings-require-two-code-units-to-store-a-single-char
                // See: https://docs.microsoft.com/en-us/dotnet/api/system.globalization.stringinfo.gettextelementenumerator
                if (character.Length == 1 && InvalidFilenameChars.Contains(character[0]))
                {
                    continue;
                }

                // A text element holds a base letter together with its combining marks, so the
                // marks are dropped from within each element.
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(character, 0);
                if (unicodeCategory == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                validStringBuilder.Append(string.Concat(character.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)));
            }

            // Anything left that still decomposes is recombined, so the name is returned in
            // composed form.
            return validStringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static NPath SetupWriteTextWithUTF8Bom(NPath path, string contents)
        {
            // U+FEFF at the start is written by the UTF-8 encoder as the bytes EF BB BF, giving
            // the file a byte-order mark.
            return TextFile.Setup(path, "\uFEFF" + contents);
        }

        public static NPath SetupWriteTextWithUTF8BomNoOverwrite(NPath path, string contents)
        {
            return NoOverwriteAction.SetupWriteText(path, "\uFEFF" + contents);
        }

        /// <summary>
        /// cd /d is needed on Windows so the drive can change along with the directory.
        /// </summary>
        public static string ChangeWorkingDirCommand => HostPlatform.Pick("cd", "cd", "cd /d");

        public static string CopyCommand => HostPlatform.Pick("cp", "cp", "copy");
    }
}
