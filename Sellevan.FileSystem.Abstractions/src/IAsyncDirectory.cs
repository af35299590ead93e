/*
 * Declares the directory operations of an asynchronous file system. Existence checks, creation and
 * deletion return tasks, while the file and subdirectory listings return plain string sequences
 * that still take a cancellation token. Each instance exposes the IAsyncFileSystem it belongs to,
 * which in turn exposes it through its Directory property.
 */
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Abstractions
{
    public interface IAsyncDirectory
    {
        IAsyncFileSystem FileSystem { get; }

        Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
        Task<IAsyncDirectoryInfo> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
        IEnumerable<string> GetFiles(string path, CancellationToken cancellationToken = default(CancellationToken));
        IEnumerable<string> GetFiles(string path, string pattern, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// The SearchOption chooses between searching only the given directory and searching all of
        /// its subdirectories as well.
        /// </summary>
        IEnumerable<string> GetFiles(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default(CancellationToken));
        IEnumerable<string> GetDirectories(string path, CancellationToken cancellationToken = default(CancellationToken));
        IEnumerable<string> GetDirectories(string path, string pattern, CancellationToken cancellationToken = default(CancellationToken));
        IEnumerable<string> GetDirectories(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// The recursive flag decides whether the directory's contents are deleted along with it.
        /// </summary>
        Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default(CancellationToken));
    }
}
