namespace Sellevan.FileSystem.Abstractions
{
    /// <summary>
    /// File operations of the async file system; no member is called yet.
    /// </summary>
    public interface IAsyncFile
    {
    }
}
