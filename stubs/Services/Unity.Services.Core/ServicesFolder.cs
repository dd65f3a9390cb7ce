// Stands in for Unity Gaming Services: the folder on this machine where the service stand-ins keep their state.
using System;
using System.IO;
using System.Threading;

namespace Unity.Services.Core
{
    /// <summary>
    /// Shared by every game process and the run service on this machine: the folder the
    /// CONFLUX_SERVICES environment variable names, else conflux-services under the temp folder.
    /// </summary>
    internal static class ServicesFolder
    {
        internal static string Root
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("CONFLUX_SERVICES");
                return string.IsNullOrWhiteSpace(named) ? Path.Combine(Path.GetTempPath(), "conflux-services") : named;
            }
        }

        /// <summary>A subfolder of the root, created when missing.</summary>
        internal static string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Run <paramref name="work"/> while holding the folder's lock file, so a read and the write
        /// after it are not interleaved with another process's.
        /// </summary>
        internal static T Locked<T>(string folder, Func<T> work)
        {
            string path = Path.Combine(folder, ".lock");
            for (int attempt = 0; ; attempt++)
            {
                FileStream hold;
                try
                {
                    hold = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 500)
                {
                    Thread.Sleep(10);
                    continue;
                }
                using (hold) return work();
            }
        }
    }
}
