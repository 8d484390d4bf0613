using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// DCT, Globals and Copyright keep their state in static fields, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DuplicatePhotoRemover.Tests
{
    static class Folders
    {
        /// <summary>
        /// A new empty folder under the system's temporary folder.
        /// </summary>
        public static string MakeTemp()
        {
            string path = Path.Combine(Path.GetTempPath(), "dpr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [DllImport("libc")]
        private static extern int chmod(string path, int mode);

        /// <summary>
        /// A new folder that nobody but a user with the right to read every folder may list.
        /// </summary>
        public static void MakeUnreadable(string path)
        {
            Directory.CreateDirectory(path);
            chmod(path, 0);
        }

        public static void WriteBytes(string path, int count)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[count]);
        }
    }
}
