/*
 * Tests the FileUtils shortcut helpers: making shortcuts for a set of paths, resolving a shortcut
 * to its target, and deleting a shortcut. Each file is made in its own new folder, so names never
 * collide between calls.
 */
using System.IO;
using Xunit;

namespace GarlaTia.Tests
{
    public class FileUtilsTests
    {
        private static string NewFile(string name)
        {
            string path = Path.Combine(TestFolders.NewFolder(), name);
            File.WriteAllText(path, "text");
            return path;
        }

        [Fact]
        public void ShortcutResolvesToItsTargetAndRepeatsAreSkipped()
        {
            // The pickup folder is not created beforehand; the test expects
            // CreateShortcutsInFolder to write into it anyway.
            string folder = Path.Combine(TestFolders.NewFolder(), "pickup");
            string target = NewFile("story.txt");
            string picture = NewFile("picture.png");

            // The return value lists the paths that got no shortcut: the picture here, and below
            // the text file whose shortcut already exists.
            string[] skipped = FileUtils.CreateShortcutsInFolder(folder, new[] { target, picture });

            Assert.Equal(new[] { picture }, skipped);
            string shortcut = Path.Combine(folder, "story.txt.lnk");
            Assert.Equal(target, FileUtils.ResolveFilePath(shortcut));
            // A plain file resolves to its own path.
            Assert.Equal(target, FileUtils.ResolveFilePath(target));
            Assert.Equal(new[] { target }, FileUtils.CreateShortcutsInFolder(folder, new[] { target }));
        }

        [Fact]
        public void ShortcutToMissingTargetResolvesEmpty()
        {
            string folder = TestFolders.NewFolder();
            string target = NewFile("gone.txt");
            FileUtils.CreateShortcutsInFolder(folder, new[] { target });
            File.Delete(target);

            // A shortcut whose target is gone and a shortcut that does not exist both resolve to
            // an empty string.
            Assert.Equal("", FileUtils.ResolveFilePath(Path.Combine(folder, "gone.txt.lnk")));
            Assert.Equal("", FileUtils.ResolveFilePath(Path.Combine(folder, "never.txt.lnk")));
        }

        [Fact]
        public void DeletingShortcutLeavesTarget()
        {
            string folder = TestFolders.NewFolder();
            string target = NewFile("kept.txt");
            FileUtils.CreateShortcutsInFolder(folder, new[] { target });
            string shortcut = Path.Combine(folder, "kept.txt.lnk");

            FileUtils.DeleteShortcutOrRecycleFile(shortcut);

            Assert.False(File.Exists(shortcut));
            Assert.True(File.Exists(target));
        }
    }
}
