using Sellevan.FileSystem.Abstractions;

namespace Sellevan.FileSystem.Crestron.Core
{
    /// <summary>
    /// Lets code obtain blocking or asynchronous file access without binding to the physical disk;
    /// implementations decide which storage the returned instances reach.
    /// </summary>
    public interface IFileSystemFactory
    {
        /// <summary>
        /// Creates a file system abstraction instance.
        /// </summary>
        /// <returns>The file system instance that was created.</returns>
        System.IO.Abstractions.IFileSystem CreateFileSystem();

        /// <summary>
        /// Creates an async file system abstraction instance.
        /// </summary>
        /// <returns>The async file system instance that was created.</returns>
        IAsyncFileSystem CreateAsyncFileSystem();
    }
}
