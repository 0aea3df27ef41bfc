namespace FileRouterUploader.Services
{
    /// <summary>
    /// A file to move and where to
    /// </summary>
    public class MoveFileModel
    {
        public string SourceFile { get; set; }
        public string DestFile { get; set; }
    }
}
