/*
 * Tests the duplicate-photo scan end to end: listing files under folders, reading saved records,
 * hashing pictures, reading EXIF place and date, reusing cached results and cancelling. Each test
 * starts from static `DCT` state reset in the constructor. `Search` repeats the program's
 * sequence: clear the list, set extensions, scan folders, then hash. `Index` and `Row` read the
 * parallel `DCT` arrays, which must stay aligned with `DCT.files`.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DuplicatePhotoRemover.Tests
{
    public class DctTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string folder = Folders.MakeTemp();

        public DctTests()
        {
            Globals.options = new Options(Path.Combine(folder, "options.xml"));
            // `DCT` keeps its cache and arrays in static fields, so both are replaced here to keep
            // results from one test out of the next.
            DCT.cache = new Cache<Tuple<UInt64, Double, Double, Double, UInt64>>();
            DCT.Clear();
        }

        private string CopyPictures()
        {
            string pictures = Path.Combine(folder, "pictures");
            Directory.CreateDirectory(pictures);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(pictures, Path.GetFileName(file)));
            }
            return pictures;
        }

        /// <summary>
        /// Searches the folder as pageMain.Search does. With stop, the search is stopped as
        /// ButtonStop_Click does once the folder has been scanned.
        /// </summary>
        private static void Search(string pictures, CancellationTokenSource stop = null)
        {
            // With no `stop`, the token comes from a source that is never cancelled.
            var token = (stop ?? new CancellationTokenSource()).Token;
            DCT.files.Clear();
            // Only extensions marked as used reach the scan, so changing `options.extensions`
            // changes which files are found.
            DCT.extensions = Globals.options.extensions.Where(ext => ext.isUsed).Select(ext => ext.extension).ToArray();
            DCT.GetAllFilesInFolders(new[] { pictures }, token);
            // The token is cancelled after the folder has been listed but before hashing, so
            // `CreateHashes` gets an already-cancelled token.
            if (stop != null)
            {
                stop.Cancel();
                DCT.Cancel();
            }
            DCT.CreateHashes(token);
        }

        private static int Index(string name)
        {
            return DCT.files.FindIndex(f => Path.GetFileName(f) == name);
        }

        private static Tuple<string, UInt64, Double, Double, Double, UInt64> Row(int i)
        {
            return Tuple.Create(DCT.files[i], DCT.hashes[i], DCT.latitudes[i], DCT.longitudes[i], DCT.altitudes[i], DCT.dates[i]);
        }

        [Fact]
        public void GetAllFilesInFoldersTakesKnownExtensionsOfAnyCaseAboveTheMinimumSizeOutsideDollarAndUnreadableFolders()
        {
            // With a limit of 10, the 10-byte `at-limit.jpg` must be left out, so only files
            // larger than the limit are taken.
            Globals.options.minFileSize = 10;
            Folders.WriteBytes(Path.Combine(folder, "upper.JPG"), 11);
            Folders.WriteBytes(Path.Combine(folder, "at-limit.jpg"), 10);
            Folders.WriteBytes(Path.Combine(folder, "notes.txt"), 11);
            Folders.WriteBytes(Path.Combine(folder, "sub", "deep.png"), 11);
            Folders.WriteBytes(Path.Combine(folder, "$Recycle", "hidden.jpg"), 11);
            Folders.MakeUnreadable(Path.Combine(folder, "locked"));

            var found = DCT.GetAllFilesInFolders(new[] { folder }, CancellationToken.None);

            // Ordinal sorting puts `deep.png` before `upper.JPG`, because 'd' sorts before 'u'.
            // The expected list shows that the scan reaches subfolders, ignores letter case in
            // extensions, skips `.txt`, skips the `$`-prefixed folder and goes past the unreadable
            // one.
            Assert.Equal(new[] { "deep.png", "upper.JPG" }, found.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void LoadFromFileReadsTheHashAndNameOfEveryRecord()
        {
            string dat = Path.Combine(folder, "saved.dat");
            // A companion file holding an empty object is placed beside the `.dat`.
            File.WriteAllText(Path.Combine(folder, "saved.sdat"), "{}");
            using (var writer = new BinaryWriter(File.Create(dat)))
            {
                // The records come after three leading bytes, which `LoadFromFile` must skip. Each
                // record is a little-endian UInt64 hash, an Int32 byte count, and that many UTF-8
                // bytes of name.
                writer.Write(new byte[3]);
                // The Cyrillic name needs more bytes than characters, so the name is read by its
                // byte length.
                foreach (var record in new[] { Tuple.Create(0x0123456789ABCDEFUL, "a.jpg"), Tuple.Create(42UL, "фото.png") })
                {
                    byte[] name = Encoding.UTF8.GetBytes(record.Item2);
                    writer.Write(record.Item1);
                    writer.Write(name.Length);
                    writer.Write(name);
                }
            }

            DCT.LoadFromFile(dat);

            Assert.Equal(new[] { "a.jpg", "фото.png" }, DCT.files);
            Assert.Equal(new[] { 0x0123456789ABCDEFUL, 42UL }, DCT.hashes);
        }

        [Fact]
        public void OnePictureAtTwoSizesMatchesAndAnotherPictureDoesNot()
        {
            Search(CopyPictures());

            UInt64 photo = DCT.hashes[Index("photo.jpg")];
            // Out of 64 bits, the same picture at two sizes may differ by at most 5, while a
            // different picture must differ by at least 16.
            Assert.InRange(DCT.HammingDistance(photo, DCT.hashes[Index("photo_small.jpg")]), 0UL, 5UL);
            UInt64 other = DCT.hashes[Index("other.png")];
            Assert.InRange(DCT.HammingDistance(photo, other), 16UL, 64UL);
            Assert.Equal(DCT.HammingDistance(photo, other), DCT.Distance(photo, other));
        }

        [Fact]
        public void ExifGivesASignedPlaceAndAShotDateWhileAPictureWithoutKeepsTheDefaults()
        {
            Search(CopyPictures());

            int gps = Index("gps.jpg");
            Assert.Equal(-22.9068, DCT.latitudes[gps], 4);
            Assert.Equal(-43.1729, DCT.longitudes[gps], 4);
            Assert.Equal(12, DCT.altitudes[gps], 4);
            var shot = new DateTime(2021, 6, 15, 14, 30, 0, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal((UInt64)shot.TotalSeconds, DCT.dates[gps]);
            int plain = Index("photo.jpg");
            // When a picture has no EXIF data, latitude and longitude keep 65535 and the date
            // stays 0.
            Assert.Equal(65535d, DCT.latitudes[plain]);
            Assert.Equal(65535d, DCT.longitudes[plain]);
            Assert.Equal(0UL, DCT.dates[plain]);
        }

        [Fact]
        public void ASecondSearchTakesCachedFilesAndKeepsEveryArrayInLineWithFiles()
        {
            string pictures = CopyPictures();
            Search(pictures);
            // Rows are copied before the second search, because that search reorders every array.
            var first = Enumerable.Range(0, DCT.files.Count).Select(Row).ToList();
            // The copy has the same pixels and EXIF as `gps.jpg`, so its hash and date must match
            // that file's.
            File.Copy(Path.Combine(pictures, "gps.jpg"), Path.Combine(pictures, "new.jpg"));

            Search(pictures);

            // The new file is hashed and comes first, the cached ones follow.
            Assert.Equal(first.Count + 1, DCT.files.Count);
            Assert.Equal(Row(Index("gps.jpg")).Item2, Row(0).Item2);
            Assert.Equal(Row(Index("gps.jpg")).Item6, Row(0).Item6);
            Assert.Equal("new.jpg", Path.GetFileName(DCT.files[0]));
            // After the reorder, each earlier file must still have the same hash, place and date,
            // which proves that all arrays moved together.
            foreach (var row in first)
            {
                Assert.Equal(row, Row(DCT.files.IndexOf(row.Item1)));
            }
        }

        [Fact]
        public void ASearchCancelledThroughTheTokenCachesNothing()
        {
            Assert.Throws<OperationCanceledException>(() => Search(CopyPictures(), new CancellationTokenSource()));

            // All four pictures in `data` were listed before the token was cancelled.
            Assert.Equal(4, DCT.files.Count);
            // No key of the listed files is found in the cache, because the cancelled hashing
            // stored nothing.
            Assert.Empty(DCT.cache.DivideKeys(DCT.files).Item1);
        }
    }
}
