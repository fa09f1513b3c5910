namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Enumerates the file-ingestion storage backends.
    /// </summary>
    public enum FileIngestionStorageType
    {
        /// <summary>
        /// None is 0, so a field that has not been assigned means no storage backend is configured.
        /// </summary>
        None = 0,
        FileSystem,
        AmazonS3
    }
}
