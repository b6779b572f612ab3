using System;
using System.IO;
using System.Threading;
using Xunit;

// ServerConnection's wait handles are static and the stand-in server's port is fixed.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 lacks this attribute; the compiler only looks for it by name.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace GarlaTia.Tests
{
    internal static class TestFolders
    {
        /// <summary>
        /// Runs before any test: under Mono the user's application data folder follows
        /// XDG_CONFIG_HOME, so preferences, favorites and the log go to a temporary folder.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RedirectUserFolders()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        }

        /// <summary>
        /// A new empty folder under the system's temporary folder.
        /// </summary>
        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "GarlaTia.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Polls for what another thread (a socket or a folder watcher) brings about; false when
        /// it has not come within five seconds.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
