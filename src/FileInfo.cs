namespace DocumentationDownloadTool
{
    /// <summary>
    /// A documentation file that is listed on the server and missing locally
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// The file's full URL
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Size in bytes as listed in LANGUAGES.xml
        /// </summary>
        public int FileSize { get; set; }

        public string FileName { get; set; }
    }
}
