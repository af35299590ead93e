/*
 * Turns a directory name into a directory description without awaiting anything.
 */
namespace Sellevan.FileSystem.Abstractions
{
    public interface IAsyncDirectoryInfoFactory
    {
        IAsyncDirectoryInfo FromDirectoryName(string directoryName);
    }
}
