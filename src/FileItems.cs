/*
 * Holds the chosen files and folders as an observable collection for display. AddItems merges the
 * current names with new ones through Utils.MergePaths, rebuilds the collection from the first
 * merged list and returns the second. AddItem keeps every folder but only files whose lowercase
 * extension is in DCT.extensions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DuplicatePhotoRemover
{
    public class FileItem
    {
        public enum FileType { 
            File,
            Folder
        };
        public FileType ftype;
        public string filename { get; set; }
        /// <summary>
        /// Relative image path, picked by item type, for display.
        /// </summary>
        public string icon
        {
            get
            {
                if (this.ftype == FileType.File)
                {
                    return "img/photo.ico";
                }
                return "img/folder.png";
            }
        }
        public FileItem()
        { 
        }
        public FileItem(string fname, FileType ftype)
        {
            this.filename = fname;
            this.ftype = ftype;
        }
    }

    public class FileItems : System.Collections.ObjectModel.ObservableCollection<FileItem>
    {
        /// <summary>
        /// Case-sensitive set of dotted extensions, which is why AddItem lowercases the extension
        /// before the lookup.
        /// </summary>
        HashSet<string> exts = new HashSet<string>();
        public FileItems()
        {
            foreach (string it in DCT.extensions)
            {
                exts.Add("." + it);
            }
        }
        public void AddFile(string fname)
        {
            this.Add(new FileItem(fname, FileItem.FileType.File));
        }
        public void AddFolder(string fname)
        {
            this.Add(new FileItem(fname, FileItem.FileType.Folder));
        }
        public void AddItem(string fname)
        {
            FileInfo di = new FileInfo(fname);
            bool IsDir = di.Attributes.HasFlag(FileAttributes.Directory);
            if (IsDir) { AddFolder(fname); return; }
            var ext = di.Extension.ToLowerInvariant();
            if (exts.Contains(ext)) { 
                AddFile(fname);
            }

        }
        public List<string> AddItems(IEnumerable<string> fnames)
        {
            var merged = Utils.MergePaths(this.Items.Select(it => it.filename), fnames);
            // Clearing before re-adding replaces the whole collection, so the merged list sets the
            // final order.
            this.Clear();
            foreach (string it in merged.Item1)
            {
                this.AddItem(it);
            }
            
            return merged.Item2;
        }

    }
}
