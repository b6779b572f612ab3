/*
 * Checks the names SaveReceivedFile gives when a date is added: the date goes between the name and
 * ".txt". Unnamed files are numbered "File N", and only dated names are counted.
 */
using System;
using System.IO;
using Xunit;

namespace GarlaTia.Tests
{
    public class ReceivedFileTests
    {
        [Fact]
        public void TheDateGoesBeforeTheExtensionAndAnonymousNumbersCountWithIt()
        {
            string folder = TestFolders.NewFolder();
            // This is the same format as the dates in the expected file names.
            string date = DateTime.Now.ToString("yyyy-MM-dd");

            FileUtils.SaveReceivedFile(folder, "essay", "a", true, true);
            FileUtils.SaveReceivedFile(folder, "", "b", false, true);
            // An undated "File 2" does not hold up the dated one.
            File.WriteAllText(Path.Combine(folder, "File 2.txt"), "c");
            // "File 1 " plus the date and an undated "File 2.txt" already exist, so the next
            // unnamed file is expected to be "File 2 " plus the date.
            FileUtils.SaveReceivedFile(folder, "", "d", false, true);

            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "essay " + date + ".txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "File 1 " + date + ".txt")));
            Assert.Equal("d", File.ReadAllText(Path.Combine(folder, "File 2 " + date + ".txt")));
        }
    }
}
