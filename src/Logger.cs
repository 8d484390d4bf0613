/*
 * Writes text lines to one file, which is opened on first use. A lock keeps lines from callers on
 * several threads from interleaving.
 */
using System;
using System.IO;

namespace DuplicatePhotoRemover
{
    public class Logger: IDisposable
    {
        private object sync = new object();
        private string fileName;
        private StreamWriter stream;
        public Logger() : this("log.txt")
        {

        }
        public Logger(string fname)
        {
            this.fileName = fname;
        }
        /// <summary>
        /// FileMode.Create empties an existing file, so each Logger starts a fresh log.
        /// FileShare.ReadWrite lets other programs read the file while it is open.
        /// </summary>
        private void CreateStream()
        {
            if (stream == null)
            {
                stream = new StreamWriter(File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
            }
        }
        public void Append(string txt)
        {
            lock (sync)
            {
                this.CreateStream();
                stream.WriteLine(txt);
            }
        }

        /// <summary>
        /// Errors on closing are swallowed, including the one when no Append ever created the
        /// stream.
        /// </summary>
        public void Dispose()
        {
            try
            {
                stream.Close();
                stream.Dispose();
            }
            catch { 
            
            }
        }
    }
}
