using System;
using System.IO;
using System.Reflection;

namespace RevitAssemblyResolver
{
    /// <summary>
    /// While alive, resolves the assemblies that the program cannot find from the Revit Core Engine folder.
    /// </summary>
    public sealed class Resolver : IDisposable
    {
        private readonly string m_folder;

        public Resolver(string revitCorePath)
        {
            // Resolved once here, so a later change of the working directory does not move the
            // folder that lookups use.
            m_folder = Path.GetFullPath(revitCorePath);
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var path = Path.Combine(m_folder, new AssemblyName(args.Name).Name + ".dll");
            // Only the simple name is used, so version and culture are ignored. Null lets other
            // handlers run or the load fail as usual.
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        public void Dispose()
        {
            // Without this call the handler stays attached for the rest of the process.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }
    }
}
