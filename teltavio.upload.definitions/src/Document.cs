namespace teltavio.upload.definitions
{
    /// <summary>
    /// A document is identified by its file; ClientNumber is expected to match the file name
    /// without its extension.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// filename: bestandsnaam inclusief de extensie
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// customernumber: klantnummer(=bestandsnaam zonder extensie)
        /// </summary>
        public string ClientNumber { get; set; }
        /// <summary>
        /// fullpath: volledige bestandsnaam met path
        /// </summary>
        public string FileFullPath { get; set; }
    }
}
