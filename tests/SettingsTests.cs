/*
 * Tests the settings-side types: the file list that accepts folders and pictures, saving and
 * loading `Options`, checking and storing the register code, and `Logger` writing lines. Each test
 * builds its own temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DuplicatePhotoRemover.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FileItemsAddItemsKeepsFoldersAndPicturesAndGivesBackWhatWasListedAlready()
        {
            string folder = Folders.MakeTemp();
            string sub = Path.Combine(folder, "sub");
            string picture = Path.Combine(folder, "a.JPG");
            string text = Path.Combine(folder, "notes.txt");
            Directory.CreateDirectory(sub);
            Folders.WriteBytes(picture, 1);
            Folders.WriteBytes(text, 1);
            var items = new FileItems();

            // The text file is dropped. Nothing is returned because none of the paths was listed
            // before.
            Assert.Empty(items.AddItems(new[] { sub, picture, text }));
            // Adding `a.JPG` a second time returns it as already listed and does not add it again.
            Assert.Equal(new[] { picture }, items.AddItems(new[] { picture }));

            Assert.Equal(new[] { sub, picture }, items.Select(it => it.filename));
            Assert.Equal(FileItem.FileType.Folder, items[0].ftype);
        }

        [Fact]
        public void OptionsSaveAndLoadProtectedFoldersRulesAndExtensionsAndAMissingFileGivesNull()
        {
            string folder = Folders.MakeTemp();
            var options = new Options(Path.Combine(folder, "options.xml"));
            options.FillRules();
            options.protecteFolders.Add((OFile)@"C:\Photos\Keep");
            // Moving the item at index 0 to index 4 turns ids 0,1,2,3,4 into 1,2,3,4,0. The next
            // line then turns off the rule with id 1, which is now first.
            options.ruleMarks.Move(0, 4);
            options.ruleMarks[0].isUsed = false;
            options.extensions[1].isUsed = false;
            options.minFileSize = 1234;

            Assert.True(options.Save());
            var loaded = Options.Load(Path.Combine(folder, "options.xml"));

            Assert.Equal(new[] { @"C:\Photos\Keep" }, loaded.protecteFolders.Select(f => (string)f));
            Assert.Equal(new[] { 1, 2, 3, 4, 0 }, loaded.ruleMarks.Select(r => r.id));
            Assert.Equal(new[] { false, true, true, true, true }, loaded.ruleMarks.Select(r => r.isUsed));
            Assert.Equal(new[] { true, false, true, true }, loaded.extensions.Select(e => e.isUsed));
            Assert.Equal(1234, loaded.minFileSize);
            // A missing options file gives null rather than an exception.
            Assert.Null(Options.Load(Path.Combine(folder, "missing.xml")));
        }

        [Fact]
        public void CopyrightRefusesEmptyAndWrongCodes()
        {
            Assert.False(Copyright.CheckRegisterCode(""));
            Assert.False(Copyright.CheckRegisterCode("NOT-A-CODE"));
            // Of the length of a real code, so the signature itself is checked.
            Assert.False(Copyright.CheckRegisterCode(new string('A', 256)));
        }

        [Fact]
        public void CopyrightKeepsTheDeleteCountAndCodeAcrossAReload()
        {
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Folders.MakeTemp();
            try
            {
                Copyright.Load();
                Copyright.Save("TYPED");
                Copyright.val = 7;
                Copyright.SaveVal();
                // `val` is zeroed so the next assertion can only pass if `Load` reads the saved
                // count back.
                Copyright.val = 0;

                Assert.Equal("TYPED", Copyright.Load());
                Assert.Equal(7u, Copyright.val);
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }

        [Fact]
        public void LoggerLinesAreInTheFileAfterDispose()
        {
            string path = Path.Combine(Folders.MakeTemp(), "log.txt");
            var logger = new Logger(path);
            logger.Append("first");
            logger.Append("second");
            // The file is read only after `Dispose`, so the test requires both lines to be written
            // by then, one line per `Append` and in call order.
            logger.Dispose();

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(path));
        }
    }
}
