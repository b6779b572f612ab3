/*
 * Checks that Favorites writes its locations to the user's data folder and reads them back,
 * grouped by kind, filtered and sorted. Each test points XDG_CONFIG_HOME at a new empty folder,
 * which Mono uses as the application data folder, so every test starts with no saved favorites.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GarlaTia.Tests
{
    public class FavoritesTests
    {
        /// <summary>
        /// Each test starts as a first run: a new user folder, without the program's own folder.
        /// </summary>
        public FavoritesTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestFolders.NewFolder());
        }

        private static Location NewLocation(LocationKind kind, string name, string path)
        {
            return new Location { Kind = kind, Name = name, Path = path };
        }

        [Fact]
        public void SavedFavoritesAreReadBack()
        {
            Favorites favorites = new Favorites();
            favorites.Add(NewLocation(LocationKind.web, "Dictionary", "https://example.org/words?q=1"));
            favorites.Add(NewLocation(LocationKind.folder, "Class work", "/home/teacher/Class work"));
            favorites.Save();

            // A new Favorites reads the saved file, so this checks the round trip: the folder
            // entry, added second, comes back first, and paths with spaces or a query string
            // survive intact.
            Location[] read = new Favorites().GetLocations().ToArray();

            Assert.Equal(2, read.Length);
            Assert.Equal(LocationKind.folder, read[0].Kind);
            Assert.Equal("Class work", read[0].Name);
            Assert.Equal("/home/teacher/Class work", read[0].Path);
            Assert.Equal(LocationKind.web, read[1].Kind);
            Assert.Equal("Dictionary", read[1].Name);
            Assert.Equal("https://example.org/words?q=1", read[1].Path);
        }

        [Fact]
        public void ReadingSkipsBadLinesAndFiltersAndSortsByKind()
        {
            // The fresh config folder lacks the program's own folder, so it is created before the
            // file is written.
            Directory.CreateDirectory(FileUtils.GetGarlaTiaApplicationDataFolder());
            File.WriteAllLines(FileUtils.GetGarlaTiaApplicationDataFolder() + "\\com.pelrovex.garlatia.favorites.prefs", new[]
            {
                "web\tZoo\thttp://zoo",
                "folder\tMaps\t/maps",
                "drive\tBroken\t/broken",
                "Web\tAtlas\thttp://atlas",
            });

            Favorites favorites = new Favorites();

            // Within a kind the names are expected in order, so Atlas comes before Zoo although
            // Zoo was written first.
            Assert.Equal(new[] { "Atlas", "Zoo" }, favorites.GetLocations(LocationKind.web).Select(l => l.Name));
            Assert.Equal(new[] { "Maps" }, favorites.GetLocations(LocationKind.folder).Select(l => l.Name));
            Assert.Equal(3, favorites.GetLocations().Count);
        }
    }
}
