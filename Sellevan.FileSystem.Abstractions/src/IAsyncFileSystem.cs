/*
 * Bundles directory, file and directory-info services with System.IO.Abstractions stream and path
 * helpers as one file system root.
 */
using System.IO.Abstractions;

namespace Sellevan.FileSystem.Abstractions
{
    public interface IAsyncFileSystem
    {
        IAsyncDirectory Directory { get; }
        IAsyncDirectoryInfoFactory DirectoryInfo { get; }
        IAsyncFile File { get; }
        IFileStreamFactory FileStream { get; }
        IPath Path { get; }
    }
}
