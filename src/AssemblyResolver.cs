using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Lintel.Plugin
{
    /// <summary>
    /// Resolves dependency DLLs (such as System.Text.Json) from the plugin's own folder
    /// on demand, through the AppDomain.AssemblyResolve event.
    /// </summary>
    internal static class AssemblyResolver
    {
        private static int _registered;

        internal static void Ensure()
        {
            // Exchange makes the handler register once even under concurrent calls. The flag is
            // set before the folder check, so an empty folder is never retried.
            if (Interlocked.Exchange(ref _registered, 1) == 1) return;
            string dir = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            if (string.IsNullOrEmpty(dir)) return;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var name = new AssemblyName(args.Name);
                if (name.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null; // satellite resources are left to the host
                string candidate = Path.Combine(dir, name.Name + ".dll");
                // Returning null leaves the name to other handlers or the runtime's normal
                // failure.
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
        }
    }
}
