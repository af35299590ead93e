/*
 * Presents a blocking System.IO.Abstractions file system through the async file system interfaces.
 * The constructor builds the directory wrappers once. FileStream and Path pass through unchanged.
 * Each Task-returning call does its work synchronously on the caller's thread and returns a task
 * that has already completed. The cancellation token is checked once before that work. Listing
 * methods fetch their names at call time, then check the token again before each name is
 * enumerated. AsyncDirectoryInfo wraps an IDirectoryInfo and exposes only its full name.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.FileSystem.Abstractions;

namespace Sellevan.FileSystem.Core
{
    /// <summary>
    /// Presents a blocking System.IO.Abstractions file system through the async interfaces; each
    /// call does its work on the wrapped file system.
    /// </summary>
    public class SyncToAsyncFileSystemAdapter : IAsyncFileSystem
    {
        public SyncToAsyncFileSystemAdapter(IFileSystem fileSystem)
        {
            // Passing this lets AsyncDirectory.FileSystem point back to the adapter that owns it.
            Directory = new AsyncDirectory(this, fileSystem.Directory);
            DirectoryInfo = new AsyncDirectoryInfoFactory(fileSystem.DirectoryInfo);
            // The file wrapper has no members, so nothing on the wrapped file system's File is
            // reached through it.
            File = new AsyncFile();
            FileStream = fileSystem.FileStream;
            Path = fileSystem.Path;
        }

        public IAsyncDirectory Directory { get; }
        public IAsyncDirectoryInfoFactory DirectoryInfo { get; }
        public IAsyncFile File { get; }
        public IFileStreamFactory FileStream { get; }
        public IPath Path { get; }

        private sealed class AsyncDirectory : IAsyncDirectory
        {
            private readonly IDirectory _directory;

            public AsyncDirectory(IAsyncFileSystem fileSystem, IDirectory directory)
            {
                FileSystem = fileSystem;
                _directory = directory;
            }

            public IAsyncFileSystem FileSystem { get; }

            /// <summary>
            /// The check runs only before the call; once Exists starts, a cancellation no longer
            /// stops it.
            /// </summary>
            public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(_directory.Exists(path));
            }

            public Task<IAsyncDirectoryInfo> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The directory is created before the task is returned, and the wrapper reads the
                // new directory's info.
                return Task.FromResult<IAsyncDirectoryInfo>(new AsyncDirectoryInfo(_directory.CreateDirectory(path)));
            }

            public IEnumerable<string> GetFiles(string path, CancellationToken cancellationToken = default(CancellationToken))
            {
                // The wrapped GetFiles runs now, because the argument is evaluated before the lazy
                // Observe iterator starts. Only the walk over the returned names can be cancelled.
                return Observe(_directory.GetFiles(path), cancellationToken);
            }

            public IEnumerable<string> GetFiles(string path, string pattern, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Observe(_directory.GetFiles(path, pattern), cancellationToken);
            }

            public IEnumerable<string> GetFiles(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Observe(_directory.GetFiles(path, pattern, searchOption), cancellationToken);
            }

            public IEnumerable<string> GetDirectories(string path, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Observe(_directory.GetDirectories(path), cancellationToken);
            }

            public IEnumerable<string> GetDirectories(string path, string pattern, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Observe(_directory.GetDirectories(path, pattern), cancellationToken);
            }

            public IEnumerable<string> GetDirectories(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Observe(_directory.GetDirectories(path, pattern, searchOption), cancellationToken);
            }

            public Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default(CancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Any failure from Delete is thrown straight from this method, not stored in the
                // returned task.
                _directory.Delete(path, recursive);
                return Task.CompletedTask;
            }

            /// <summary>
            /// This is an iterator, so the token is checked each time the caller asks for the next
            /// name. A cancel partway through throws OperationCanceledException at that point, and
            /// the names already yielded stay with the caller.
            /// </summary>
            private static IEnumerable<string> Observe(IEnumerable<string> names, CancellationToken cancellationToken)
            {
                foreach (var name in names)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return name;
                }
            }
        }

        private sealed class AsyncDirectoryInfoFactory : IAsyncDirectoryInfoFactory
        {
            private readonly IDirectoryInfoFactory _factory;

            public AsyncDirectoryInfoFactory(IDirectoryInfoFactory factory)
            {
                _factory = factory;
            }

            public IAsyncDirectoryInfo FromDirectoryName(string directoryName)
            {
                // Wraps the object that New returns for the given name.
                return new AsyncDirectoryInfo(_factory.New(directoryName));
            }
        }

        private sealed class AsyncDirectoryInfo : IAsyncDirectoryInfo
        {
            private readonly IDirectoryInfo _info;

            public AsyncDirectoryInfo(IDirectoryInfo info)
            {
                _info = info;
            }

            /// <summary>
            /// Read through on every access, so the wrapper holds no copy of the name.
            /// </summary>
            public string FullName => _info.FullName;
        }

        private sealed class AsyncFile : IAsyncFile
        {
        }
    }
}
