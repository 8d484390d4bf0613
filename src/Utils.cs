using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicatePhotoRemover
{
    public static class Utils
    {
        /// <summary>
        /// Item1 is the listed paths followed by each added path not listed yet. Item2 is the added
        /// paths that were listed already.
        /// </summary>
        public static Tuple<List<string>, List<string>> MergePaths(IEnumerable<string> listed, IEnumerable<string> added)
        {
            var all = listed.ToList();
            var known = new HashSet<string>(all);
            var existing = new List<string>();
            foreach (string path in added)
            {
                if (known.Add(path))
                {
                    all.Add(path);
                }
                else
                {
                    existing.Add(path);
                }
            }
            return Tuple.Create(all, existing);
        }
    }
}
