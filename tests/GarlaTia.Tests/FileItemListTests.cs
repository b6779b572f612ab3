/*
 * Tests FileItemList against real folders: which files its first scan keeps, the anonymous numbers
 * it hands out, and how its folder watcher reports created and deleted files while switched on.
 * The watcher tests write files and then poll with TestFolders.WaitFor, because the callbacks fill
 * concurrent queues from another thread. The last test reads the list over and over while the
 * watcher adds 300 files, so any exception from a read during an add fails it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GarlaTia.Tests
{
    public class FileItemListTests
    {
        [Fact]
        public void FirstScanKeepsTextFilesAndShortcutsOnly()
        {
            string folder = TestFolders.NewFolder();
            string target = Path.Combine(TestFolders.NewFolder(), "linked.txt");
            File.WriteAllText(target, "linked");
            // The shortcut is named after its target plus .lnk, here linked.txt.lnk, and is kept;
            // c.doc and d.txt.bak are expected to be dropped.
            FileUtils.CreateShortcutsInFolder(folder, new[] { target });
            foreach (string name in new[] { "a.txt", "b.txt", "c.doc", "d.txt.bak" })
            {
                File.WriteAllText(Path.Combine(folder, name), "x");
            }

            FileItemList list = new FileItemList(folder);

            // Sorting ordinally makes the expected names independent of scan order.
            List<FileItem> items = list.GetFileItemListClone().OrderBy(i => i.Filename, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "a.txt", "b.txt", "linked.txt.lnk" }, items.Select(i => i.Filename));
            Assert.All(items, i => Assert.True(i.Exists));
            // Only kept files use up a number.
            Assert.Equal(new[] { "File 1", "File 2", "File 3" }, items.Select(i => i.AnonymousName).OrderBy(n => n));

            // A lookup by the target's name finds the shortcut's entry.
            FileItem shortcut = list.GetFileItemByName("linked.txt", false);
            Assert.Equal("linked.txt.lnk", shortcut.Filename);

            list.RemoveAndNotify(shortcut);
            Assert.Equal(2, list.GetLength());
            // After the removal the next item gets File 4, so numbers are not reused even though
            // only two items remain.
            Assert.Equal("File 4", list.CreateFileItem("linked.txt.lnk").AnonymousName);
        }

        [Fact]
        public void WatcherReportsCreateAndDeleteOnlyWhileEnabled()
        {
            string folder = TestFolders.NewFolder();
            FileItemList list = new FileItemList(folder);
            ConcurrentQueue<string> created = new ConcurrentQueue<string>();
            ConcurrentQueue<string> removed = new ConcurrentQueue<string>();
            list.FileItemCallbackCreated = item => created.Enqueue(item.Filename);
            list.FileItemCallbackRemoved = item => removed.Enqueue(item.Filename);

            // Written after the constructor's scan but before the watcher is on, so it should be
            // neither reported nor numbered.
            File.WriteAllText(Path.Combine(folder, "before.txt"), "x");
            list.EnableRaisingEvents(true);
            File.WriteAllText(Path.Combine(folder, "other.doc"), "x");
            File.WriteAllText(Path.Combine(folder, "new.txt"), "x");

            // Events arrive in order, so anything reported for the earlier files comes first.
            Assert.True(TestFolders.WaitFor(() => created.Contains("new.txt")));
            Assert.Equal(new[] { "new.txt" }, created);
            // before.txt took no number, so new.txt gets the first one.
            Assert.Equal("File 1", list.GetFileItemByName("new.txt", false).AnonymousName);

            File.Delete(Path.Combine(folder, "new.txt"));

            Assert.True(TestFolders.WaitFor(() => removed.Contains("new.txt")));
            Assert.Null(list.GetFileItemByName("new.txt", false));

            list.EnableRaisingEvents(false);
            // Written while the watcher is off, so it should stay unreported even after the
            // watcher is switched back on.
            File.WriteAllText(Path.Combine(folder, "while-off.txt"), "x");
            list.EnableRaisingEvents(true);
            File.WriteAllText(Path.Combine(folder, "last.txt"), "x");

            Assert.True(TestFolders.WaitFor(() => created.Contains("last.txt")));
            Assert.Equal(new[] { "new.txt", "last.txt" }, created);
            Assert.Equal(new[] { "new.txt" }, removed);
        }

        [Fact]
        public void ListCanBeReadWhileTheWatcherAdds()
        {
            string folder = TestFolders.NewFolder();
            FileItemList list = new FileItemList(folder);
            list.EnableRaisingEvents(true);

            System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 300; i++)
                    File.WriteAllText(Path.Combine(folder, i + ".txt"), "x");
            });

            // Reads as the program's window and devices do, on other threads than the watcher's.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            // Stops when all 300 files are listed or after ten seconds, whichever comes first;
            // each pass also does a lookup, adding a second kind of read while the watcher adds.
            while (list.GetFileItemListClone().Count < 300 && DateTime.Now < deadline)
                list.GetFileItemByName("none.txt", false);
            Assert.Equal(300, list.GetLength());
        }
    }
}
