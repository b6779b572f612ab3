/*
 * Checks how NEOFileList pages and looks up a list of generated file descriptions.
 * GetNEOFileList(start, count, true) is expected to return up to count files, followed by
 * navigation entries whose Id is "~~~" plus the start index of the page they lead to. The "next"
 * entry comes first and the "previous" entry second. Lookups by position count from one, lookups
 * by index count from zero, and a lookup by an unknown id gives an empty name.
 */
using System;
using System.Linq;
using Xunit;

namespace GarlaTia.Tests
{
    public class NEOFileListTests
    {
        /// <summary>
        /// Builds descriptions numbered from 1 (id1, file1.txt, key "1"). Assigning through
        /// descs[i] works only because FileDescription is a value type; with a class, the array
        /// elements would be null.
        /// </summary>
        private static NEOFileList ListOf(int count)
        {
            FileDescription[] descs = new FileDescription[count];
            for (int i = 0; i < count; i++)
            {
                descs[i].Id = "id" + (i + 1);
                descs[i].Name = "file" + (i + 1) + ".txt";
                descs[i].Date = "2024-01-01 10:00";
                descs[i].Key = (i + 1).ToString();
            }
            return new NEOFileList(descs);
        }

        private static string[] Ids(FileDescription[] page)
        {
            return page.Select(d => d.Id).ToArray();
        }

        [Fact]
        public void PagesCarryNextAndPreviousEntries()
        {
            NEOFileList list = ListOf(12);

            FileDescription[] first = list.GetNEOFileList(0, 5, true);
            // With 12 files, the first page holds indexes 0 to 4, and its next entry points to
            // index 5 with an empty Key.
            Assert.Equal(new[] { "id1", "id2", "id3", "id4", "id5", "~~~5" }, Ids(first));
            Assert.Equal("next >>>", first[5].Name);
            Assert.Equal("", first[5].Key);

            FileDescription[] middle = list.GetNEOFileList(5, 5, true);
            // The next entry points to 5+5=10 and the previous entry to 5-5=0.
            Assert.Equal(new[] { "id6", "id7", "id8", "id9", "id10", "~~~10", "~~~0" }, Ids(middle));
            Assert.Equal("previous <<<", middle[6].Name);

            FileDescription[] last = list.GetNEOFileList(10, 5, true);
            // Only two files remain from index 10, so no next entry appears; previous points to
            // 10-5=5. In the same way, a page starting at 7 points back to 7-5=2.
            Assert.Equal(new[] { "id11", "id12", "~~~5" }, Ids(last));
            Assert.Equal("previous <<<", last[2].Name);

            // A page that ends exactly at the last file has no next entry.
            Assert.Equal(new[] { "id8", "id9", "id10", "id11", "id12", "~~~2" }, Ids(list.GetNEOFileList(7, 5, true)));
        }

        [Fact]
        public void PositionsCountFromOne()
        {
            NEOFileList list = ListOf(3);

            // GetFilenameByFilePosition takes a one-based position as a string, while
            // GetNEOFileDesc takes a zero-based int.
            Assert.Equal("file1.txt", list.GetFilenameByFilePosition("1"));
            Assert.Equal("file3.txt", list.GetFilenameByFilePosition("3"));
            Assert.Equal("id3", list.GetNEOFileDesc(2).Id);
            Assert.Equal("file2.txt", list.GetFilenameByFileId("id2"));
            // An unknown id gives an empty string instead of throwing.
            Assert.Equal("", list.GetFilenameByFileId("id9"));

            // With three files, positions 0 and 4 and indexes -1 and 3 are all out of range.
            Assert.Throws<ArgumentException>(() => list.GetFilenameByFilePosition("0"));
            Assert.Throws<ArgumentException>(() => list.GetFilenameByFilePosition("4"));
            Assert.Throws<ArgumentException>(() => list.GetNEOFileDesc(-1));
            Assert.Throws<ArgumentException>(() => list.GetNEOFileDesc(3));
        }
    }
}
