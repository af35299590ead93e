/*
 * Describes a directory only by its full path name.
 */
namespace Sellevan.FileSystem.Abstractions
{
    public interface IAsyncDirectoryInfo
    {
        string FullName { get; }
    }
}
