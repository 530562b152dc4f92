/*
 * Holds one listed entry's name, full paths and flags for whether it is a file, excluded, selected
 * or converted.
 */
namespace TextTranscoder.Helper
{
    class FileInfoHelper
    {
        public bool IsConverted { get; set; }
        /// <summary>
        /// A new entry counts as a selected file until these flags are set otherwise.
        /// </summary>
        public bool IsFile { get; set; } = true;
        public bool IsExcluded { get; set; }
        public bool IsSelectedForConversion { get; set; } = true;
        public string FileName { get; set; }
        public string FileFullName { get; set; }
        public string DirectoryFullName { get; set; }
    }
}
