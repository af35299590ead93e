// Stand-in for the Crestron processor's file helpers (Crestron.SimplSharp.CrestronIO): the
// members the parts call, over the real disk. The application root is CRESTRON_ROOT, or the
// current directory.
using System;
using System.IO;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class Directory
    {
        public static string GetApplicationRootDirectory()
        {
            return Environment.GetEnvironmentVariable("CRESTRON_ROOT") ?? System.IO.Directory.GetCurrentDirectory();
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        public static string[] GetFiles(string path, string pattern)
        {
            return System.IO.Directory.GetFiles(path, pattern);
        }
    }

    public static class Path
    {
        public static string Combine(string first, string second)
        {
            return System.IO.Path.Combine(first, second);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }
    }
}
