/*
 * Checks the file helpers of the player build library against real files: folder copies that keep
 * symbolic links, file name cleaning, text written with a UTF-8 byte order mark, actions that
 * leave existing files alone, and the shortened paths of generated lump files. The tests that
 * build make a Game, whose temporary folder is the current directory, and a fresh Backend. They
 * then declare actions, gather the outputs under an alias and build it, so every relative path
 * resolves inside the game folder.
 */
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class FilesTests
    {
        [Fact]
        public void FolderCopiesKeepTheLayoutAndSymlinkedFolders()
        {
            using var game = new Game();
            Backend.Current = new Backend();
            game.Write("Source/top.txt");
            game.Write("Source/a/b.txt");
            game.Write("Linked/c.txt");
            // The link uses an absolute target, so the copy can be checked to point at the very
            // same folder.
            Directory.CreateSymbolicLink("Source/link", $"{game.Root}/Linked");
            // An empty folder, used below to show that such a folder still yields one output.
            Directory.CreateDirectory("Empty");

            // Only declares the copies and returns their targets; nothing is on disk until the
            // alias below is built.
            var copied = FilesHelper.SetupCopyOfExistingFilesInDirectoryPreserveSymlinks("Out", "Source").ToArray();
            Backend.Current.AddAliasDependency("Copy", copied);
            Backend.Current.Build("Copy");

            // The linked folder counts as one entry, Out/link, and not as Out/link/c.txt, so its
            // contents are not copied file by file.
            Assert.Equal(new NPath[] { "Out/top.txt", "Out/a/b.txt", "Out/link" }, copied);
            // The text "x" is what Game.Write writes when no text is given.
            Assert.Equal("x", File.ReadAllText("Out/a/b.txt"));
            // The copy is a link again, to the same absolute target.
            Assert.Equal($"{game.Root}/Linked", new DirectoryInfo("Out/link").LinkTarget);
            // An empty folder gives one placeholder file, so the caller still has an output to
            // depend on.
            Assert.Equal(new NPath[] { "Out2/dummy.file" }, FilesHelper.SetupCopyOfGeneratedFilesInDirectory("Out2", "Empty"));
            // A folder that does not exist gives no outputs and no error.
            Assert.Empty(FilesHelper.SetupCopyOfGeneratedFilesInDirectory("Out3", "Missing"));
        }

        [Fact]
        public void MakeValidFileNameDropsInvalidCharactersAndAccents()
        {
            // The surrounding spaces are trimmed, the slash is dropped and é becomes e: "
            // Ré/sumé.txt " gives "Resume.txt".
            Assert.Equal("Resume.txt", FilesHelper.MakeValidFileName("  Ré/sumé.txt "));
        }

        [Fact]
        public void TextWithBomAndNoOverwrite()
        {
            using var game = new Game();
            Backend.Current = new Backend();
            var bom = FilesHelper.SetupWriteTextWithUTF8Bom("bom.txt", "text");
            var fresh = FilesHelper.SetupWriteTextWithUTF8BomNoOverwrite("fresh.txt", "text");
            // Data/level0 and Data/boot.config exist already: they are claimed, not written.
            var existing = NoOverwriteAction.SetupWriteText("Data/level0", "text");
            var existingCopy = NoOverwriteAction.SetupCopy("Data/boot.config", "bom.txt");
            Backend.Current.AddAliasDependency("Text", new[] { bom, fresh, existing, existingCopy });
            Backend.Current.Build("Text");

            // The three bytes EF BB BF come first, followed by the text itself, starting with 't'.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'t' }, File.ReadAllBytes("bom.txt").Take(4));
            // When the target does not exist yet, the no-overwrite variant writes exactly the same
            // bytes.
            Assert.Equal(File.ReadAllBytes("bom.txt"), File.ReadAllBytes("fresh.txt"));
            // The file keeps the "x" that the Game constructor wrote.
            Assert.Equal("x", File.ReadAllText("Data/level0"));
            // The copy is not done, so the boot config keeps the text the Game constructor gave
            // it.
            Assert.Equal("gfx-jobs=1\n", File.ReadAllText("Data/boot.config"));
            // A path already claimed by a no-overwrite action cannot get a second copy action.
            Assert.Throws<InvalidOperationException>(() => FilesHelper.SetupCopyFile("Data/level0", "bom.txt"));
        }

        [Fact]
        public void LocationPoliciesShortenArtifactPaths()
        {
            var shortPath = new ShortPathArtifactLocationPolicy("artifacts").ForGeneratedLumpCppFilePath("src/VeryLongSourceFileName", "cpp", 3);
            var playerPath = new PlayerBuildArtifactLocationPolicy("artifacts").ForGeneratedLumpCppFilePath("src/VeryLongSourceFileName", "cpp", 3);

            // Four hex digits, then the last ten characters of the name ("VeryLongSourceFileName"
            // gives "ceFileName"), then the index 3 and ".lump.cpp".
            Assert.Matches("^artifacts/[0-9a-f]{4}_ceFileName3\\.lump\\.cpp$", shortPath.ToString());
            // This policy drops the name altogether and keeps twelve hex digits and the index.
            Assert.Matches("^artifacts/[0-9a-f]{12}_3\\.lump\\.cpp$", playerPath.ToString());
            // The extension argument is used as given, so "c" ends the path in ".lump.c".
            Assert.EndsWith(".lump.c", new ShortPathArtifactLocationPolicy("artifacts").ForGeneratedLumpCppFilePath("src/Sources", "c", 0).ToString());
        }
    }
}
