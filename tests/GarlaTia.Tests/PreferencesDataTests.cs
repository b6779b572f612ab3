/*
 * Checks that PreferencesData writes an XML preferences file when first constructed, and that a
 * new instance reads back what SavePreferences wrote. The constructor deletes the file so that
 * every test begins as a first run. Tests build a second PreferencesData to read from disk. The
 * window and pill positions are optional arrays and must come back null when none were saved.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace GarlaTia.Tests
{
    public class PreferencesDataTests
    {
        /// <summary>
        /// The tests open this file directly to check what was written.
        /// </summary>
        private static readonly string PreferencesFile =
            FileUtils.GetDorraTraAppDataPath() + "\\com.pelrovex.garlatia.prefs";

        /// <summary>
        /// xUnit creates a new instance for each test, so the file is deleted before every test.
        /// </summary>
        public PreferencesDataTests()
        {
            File.Delete(PreferencesFile);
        }

        [Fact]
        public void FirstRunWritesDefaults()
        {
            // Construction alone is expected to create the file with its defaults.
            PreferencesData preferences = new PreferencesData();

            Assert.True(File.Exists(PreferencesFile));
            XmlDocument written = new XmlDocument();
            written.Load(PreferencesFile);
            Assert.Equal(FileUtils.GetDefaultDataFolderPath(), written.SelectSingleNode("/preferences/working_directory").InnerText);
            Assert.Equal("True", written.SelectSingleNode("/preferences/require_filename").InnerText);
            // The minimize delay is stored as an attribute and its on/off flag as the element
            // text: delay 10, enabled True.
            Assert.Equal("10", written.SelectSingleNode("/preferences/minimize_delay/@delay").Value);
            Assert.Equal("True", written.SelectSingleNode("/preferences/minimize_delay").InnerText);
            // Null positions mean none were stored.
            Assert.Null(preferences.WindowPosition);
            Assert.Null(preferences.PillPosition);
        }

        [Fact]
        public void SavedValuesComeBack()
        {
            PreferencesData preferences = new PreferencesData();
            preferences.WorkingDirectory = "/home/teacher/NEO files";
            preferences.RequireFilename = false;
            preferences.AddDateToFilename = true;
            preferences.Minimize = false;
            preferences.MinimizeDelay = 25;
            preferences.ShowConfirmation = false;
            preferences.HideFilenames = true;
            preferences.PillExpanded = false;
            // Negative coordinates must survive the round trip through the file.
            preferences.WindowPosition = new[] { -1200, 40, 800, 600 };
            preferences.PillPosition = new[] { 20, 300 };
            preferences.SavePreferences();

            // A fresh instance reads only from the file, so each value checked below shows that it
            // was both written and parsed.
            PreferencesData read = new PreferencesData();

            Assert.Equal("/home/teacher/NEO files", read.WorkingDirectory);
            Assert.False(read.RequireFilename);
            Assert.True(read.AddDateToFilename);
            Assert.False(read.Minimize);
            Assert.Equal(25, read.MinimizeDelay);
            Assert.False(read.ShowConfirmation);
            Assert.True(read.HideFilenames);
            Assert.False(read.PillExpanded);
            Assert.Equal(new[] { -1200, 40, 800, 600 }, read.WindowPosition);
            Assert.Equal(new[] { 20, 300 }, read.PillPosition);
        }

        [Fact]
        public void FileWithoutPositionsGivesNone()
        {
            PreferencesData preferences = new PreferencesData();
            preferences.WindowPosition = new[] { 1, 2, 3, 4 };
            preferences.PillPosition = new[] { 5, 6 };
            preferences.SavePreferences();
            // Saving again with null positions must drop the ones written before instead of
            // leaving them in the file.
            preferences.WindowPosition = null;
            preferences.PillPosition = null;
            preferences.SavePreferences();

            PreferencesData read = new PreferencesData();

            Assert.Null(read.WindowPosition);
            Assert.Null(read.PillPosition);

            // What follows a missing window position is still read.
            read.PillPosition = new[] { 5, 6 };
            read.PillExpanded = false;
            // Only the pill position is saved, which checks that a missing window position does
            // not stop or shift the reading of the values after it.
            read.SavePreferences();

            read = new PreferencesData();

            Assert.Null(read.WindowPosition);
            Assert.Equal(new[] { 5, 6 }, read.PillPosition);
            Assert.False(read.PillExpanded);
        }
    }
}
