namespace Renmera.Common
{
    /// <summary>
    /// A file's name and its content.
    /// </summary>
    public class CompressionFileDetail
    {
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
    }
}
