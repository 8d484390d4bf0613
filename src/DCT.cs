/*
 * Finds photo files and fills 64-bit hash values plus latitude, longitude, altitude and date data
 * through a native library, keeping everything in static state. GetAllFilesInFolders fills the
 * shared files list. CreateHashes then fills parallel arrays whose slot i describes files[i], and
 * it reorders files when the cache is used so that the two stay aligned. Distance, HammingDistance
 * and Distance2Points compare entries by value or by index. LoadFromFile is another way to fill
 * files and hashes, and Clear resets the list and drops the arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.IO;
using System.Collections;

namespace DuplicatePhotoRemover
{
    public static class DCT
    {
        #region dll import
        [DllImport("DCTdll.dll")]
        static extern void ph_dct_matrix_init();
        [DllImport("DCTdll.dll")]
        static extern void SetCancel();
        [DllImport("DCTdll.dll")]
        static extern UInt64 GetCurrentValue();
        [DllImport("DCTdll.dll")]
        static extern UInt64 ph_hamming_distance(UInt64 left, UInt64 right);
        [DllImport("DCTdll.dll")]
        public static extern bool CreateHashes([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] String[] items, UInt64[] hashes, UInt64 size);
        [DllImport("DCTdll.dll")]
        public static extern bool CreateHashesMeta([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] String[] items, UInt64[] hashes,
            Double[] latitudes, Double[] longitude, Double[] altitude, UInt64[] date, UInt64 size);
        #endregion

        /// <summary>
        /// Listed without the leading dot; both the folder scan and FileItems add the dot before
        /// matching.
        /// </summary>
        public static string[] extensions = new string[] { "jpg", "jpeg", "png", "gif" };
        /// <summary>
        /// Shared list that grows across scans. After CreateHashes, the arrays below are indexed in
        /// the same order as this list.
        /// </summary>
        public static List<string> files = new List<string>();
        public static bool IsUseCache = true;
        public static Cache<Tuple<UInt64, Double, Double, Double, UInt64>> cache = new Cache<Tuple<UInt64, Double, Double, Double, UInt64>>();

        /// <summary>
        /// Parallel arrays with one slot per entry in files, allocated by Init and null before that
        /// or after Clear.
        /// </summary>
        public static UInt64[] hashes = null;
        public static Double[] altitudes = null;
        public static Double[] latitudes = null;
        public static Double[] longitudes = null;
        public static UInt64[] dates = null;

        public static UInt64 Distance(UInt64 left, UInt64 right)
        {
            return ph_hamming_distance(left, right);
        }
        /// <summary>
        /// Counts differing bits without the native library. XOR leaves a 1 at each differing
        /// position, then a SWAR popcount sums the bits in pairs, nibbles and bytes. The multiply
        /// adds all byte counts into the top byte. Example: 0b1011 and 0b0001 XOR to 0b1010, giving
        /// 2.
        /// </summary>
        public static UInt64 HammingDistance(UInt64 left, UInt64 right)
        {
            UInt64 bits = left ^ right;
            bits = bits - ((bits >> 1) & 0x5555555555555555UL);
            const UInt64 pairMask = 0x3333333333333333UL;
            bits = (bits & pairMask) + ((bits >> 2) & pairMask);
            bits = (bits + (bits >> 4)) & 0x0f0f0f0f0f0f0f0f;
            const UInt64 byteOnes = 0x0101010101010101L;
            bits = (bits * byteOnes) >> 56;
            return bits;
        }

        /// <summary>
        /// Walks the folders breadth-first with a queue and appends matches to the shared files
        /// list, so earlier results are kept and duplicates are removed at the start and end. A
        /// file matches when its dotted extension is in the list, ignoring case, and its length is
        /// strictly greater than the minimum size option. Subfolders whose path contains '$' are
        /// not visited. A folder that cannot be read is reported and skipped, but subfolders
        /// enqueued before the failure are still walked.
        /// </summary>
        public static List<string> GetAllFilesInFolders(IEnumerable<string> lFolders, CancellationToken cancellationToken)
        {
            Int32 minFileSize = Globals.options.minFileSize;
            files = files.Distinct().ToList();
            HashSet<string> exts = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (string it in DCT.extensions)
            {
                exts.Add("." + it);
            }
            Queue<string> queue = new Queue<string>(lFolders);
            while (queue.Count > 0)
            {
                var path = queue.Dequeue();
                try
                {
                    foreach (string subDir in Directory.EnumerateDirectories(path))
                    {
                        // Cancellation raises OperationCanceledException, which these handlers do
                        // not catch, so it ends the whole scan.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!subDir.Contains("$"))
                        {
                            queue.Enqueue(subDir);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Globals.Report(String.Format("exception folder: {0}", path));
                }

                try
                {
                    foreach (string file in Directory.EnumerateFiles(path))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        FileInfo fi = new FileInfo(file);
                        if (exts.Contains(fi.Extension) && fi.Length > minFileSize)
                        {
                            files.Add(file);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Globals.Report(String.Format("exception files folder: {0}", path));
                }
            }
            files = files.Distinct().ToList();
            return files;
        }
        public static void Cancel()
        {
            SetCancel();
        }
        public static UInt64 CurrentValue()
        {
            return GetCurrentValue();
        }
        public static void Clear()
        {
            files.Clear();
            hashes = null;
            altitudes = null;
            latitudes = null;
            longitudes = null;
            dates = null;
        }
        /// <summary>
        /// Allocates all five arrays at files.Count. Altitudes and dates start at 0, and latitudes
        /// and longitudes start at 65535, so any slot that no later step fills keeps these values.
        /// </summary>
        private static void Init()
        {
            int size = files.Count;
            hashes = new UInt64[size];
            dates = new UInt64[size];
            latitudes = new Double[size];
            longitudes = new Double[size];
            altitudes = new Double[size];
            for (int i = 0; i < size; i++)
            {
                latitudes[i] = 65535d;
                longitudes[i] = 65535d;
            }
        }
        /// <summary>
        /// Fills the arrays for the paths in files. With the cache on, the cache splits files into
        /// two lists. Item2 paths go to the native call, and Item1 paths are read from the cache
        /// into the slots after them. Example: files A, B, C with B in Item1 leaves A and C in
        /// slots 0 and 1 and B's values in slot 2. Without the cache, files keeps its order and
        /// nothing is stored.
        /// </summary>
        public static void CreateHashes(CancellationToken cancellation)
        {
            Init();
            // Prepares the native library before CreateHashesMeta in either branch.
            ph_dct_matrix_init();
            if (DCT.IsUseCache)
            {
                var divided = cache.DivideKeys(files);
                var newPaths = divided.Item2.ToArray();
                UInt64 newCount = (UInt64)newPaths.Length;
                // The native call fills slots 0 to newCount-1. Cached entries then fill the
                // slots after them.
                CreateHashesMeta(newPaths, hashes, latitudes, longitudes, altitudes, dates, newCount);
                // Cancellation is checked before anything is cached, because the slots that the
                // native call never reached still hold 0. Stopping it early goes through Cancel.
                cancellation.ThrowIfCancellationRequested();
                UInt64 k = newCount;
                foreach (string it in divided.Item1)
                {
                    Tuple<UInt64, Double, Double, Double, UInt64> res;
                    // A miss leaves the slot at its Init values, but k still advances, so later
                    // slots stay aligned with Item1's order.
                    if (cache.TryGet(it, out res))
                    {
                        hashes[k] = res.Item1;
                        latitudes[k] = res.Item2;
                        longitudes[k] = res.Item3;
                        altitudes[k] = res.Item4;
                        dates[k] = res.Item5;
                    }
                    k++;
                }
                for (int i = 0; i < newPaths.Length; i++)
                {
                    var item = Tuple.Create(hashes[i], latitudes[i], longitudes[i], altitudes[i], dates[i]);
                    cache.Set(newPaths[i], item);
                }
                // Rebuilding files as new paths, then cached paths, gives it the same order as the
                // arrays.
                files.Clear();
                foreach (string it in divided.Item2)
                {
                    files.Add(it);
                }
                foreach (string it in divided.Item1)
                {
                    files.Add(it);
                }

                return;
            }
            var allPaths = files.ToArray();
            {
                UInt64 allCount = (UInt64)allPaths.Length;
                CreateHashesMeta(allPaths, hashes, latitudes, longitudes, altitudes, dates, allCount);
                cancellation.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// Planar distance between the coordinates of entries i and j, with latitude and longitude
        /// used as plain axes, divided by a fixed constant. Both indices follow the order
        /// CreateHashes left in files.
        /// </summary>
        public static double Distance2Points(int i, int j)
        {
            var la1 = latitudes[i];
            var la2 = latitudes[j];
            var lo1 = longitudes[i];
            var lo2 = longitudes[j];
            return Math.Sqrt(Math.Pow(la1 - la2, 2) + Math.Pow(lo1 - lo2, 2)) / 0.000008998719243599958;
        }
        /// <summary>
        /// Reads the .dat file next to fname that has the same base name. It skips a 3-byte header,
        /// then reads records of an 8-byte hash, a 4-byte name length and that many UTF-8 name
        /// bytes, using BitConverter in machine byte order. Names are appended to files, and the
        /// hashes are collected in the same order.
        /// </summary>
        public static void LoadFromFile(string fname)
        {
            string sfn = Path.GetFileNameWithoutExtension(fname);
            string folder = Path.GetDirectoryName(fname);
            string smd = Path.Combine(folder, sfn + ".dat");
            // This read is outside the try, so a missing .sdat file throws to the caller, while
            // any error on the .dat file is reported below.
            string sjs = File.ReadAllText(Path.Combine(folder, sfn + ".sdat"));
            try
            {
                using (FileStream fs = new FileStream(smd, FileMode.Open, FileAccess.Read))
                {
                    // One reused buffer serves every field, so a name must fit in 1024 bytes. A
                    // longer one throws, and the inner handler reports it and ends the loop.
                    byte[] bytes = new byte[1024];
                    fs.Read(bytes, 0, 3);
                    List<UInt64> hs = new List<UInt64>();
                    // An error partway through is reported and stops the reading, and the records
                    // read before it are kept.
                    try
                    {
                        while (fs.Position < fs.Length)
                        {
                            fs.Read(bytes, 0, 8);
                            UInt64 hash = BitConverter.ToUInt64(bytes, 0);
                            fs.Read(bytes, 0, 4);
                            int namelen = BitConverter.ToInt32(bytes, 0);
                            fs.Read(bytes, 0, namelen);
                            string name = System.Text.Encoding.UTF8.GetString(bytes, 0, namelen);
                            files.Add(name);
                            hs.Add(hash);
                        }
                    }
                    catch (EndOfStreamException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Globals.Report(ex.ToString());
                    }
                    // Init sizes the arrays to the whole files list, then hashes is replaced by
                    // the hashes read here.
                    Init();
                    hashes = hs.ToArray();
                }
            }
            catch (Exception ex)
            {
                Globals.Report(ex.ToString());
            }
        }
    }
}
