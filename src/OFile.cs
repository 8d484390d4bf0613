namespace DuplicatePhotoRemover
{
    /// <summary>
    /// A protected folder in the options. The casts turn a folder path into an entry and back.
    /// </summary>
    public class OFile
    {
        public string folderName { get; set; }

        public static explicit operator OFile(string folderName)
        {
            return new OFile { folderName = folderName };
        }
        public static explicit operator string(OFile file)
        {
            return file.folderName;
        }
    }
}
