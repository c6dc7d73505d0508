using System;
using System.IO;
using System.Reflection;

namespace ESPU
{
    /// <summary>
    /// Loads a dependency that the loader can't bind from the program folder, so a library
    /// shipped in another version than the one referenced still loads.
    /// </summary>
    public static class Resolver
    {
        public static void RegisterDependencyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromProgramFolder;
        }

        private static Assembly ResolveFromProgramFolder(object sender, ResolveEventArgs args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
