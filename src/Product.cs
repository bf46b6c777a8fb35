namespace DocumentationDownloadTool
{
    /// <summary>
    /// An installed product version and where its documentation lives, locally and on the server
    /// </summary>
    public class Product
    {
        /// <summary>
        /// Version as shown in the list, e.g. "7.10 SP0"; empty while no version is selected
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        public int ProductVersion { get; set; }

        /// <summary>
        /// The product's HELP folder
        /// </summary>
        public string LocalDirectory { get; set; }

        /// <summary>
        /// URL of the version's LANGUAGES.xml
        /// </summary>
        public string LanguageDescriptionFile { get; set; }

        /// <summary>
        /// URL of the version's documentation folder on the server
        /// </summary>
        public string SourceDirectory { get; set; }

        public bool IsEarlyBird { get; set; }
    }
}
