/*
 * Creates file system objects over the real System.IO file system; the async one hands a new
 * CreateFileSystem result to SyncToAsyncFileSystemAdapter, so each call builds its own instance.
 */
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Core;

namespace Sellevan.FileSystem.Crestron.Core
{
    public class LocalFileSystemFactory : IFileSystemFactory
    {
        public System.IO.Abstractions.IFileSystem CreateFileSystem()
        {
            return new System.IO.Abstractions.FileSystem();
        }

        public IAsyncFileSystem CreateAsyncFileSystem()
        {
            return new SyncToAsyncFileSystemAdapter(CreateFileSystem());
        }
    }
}
