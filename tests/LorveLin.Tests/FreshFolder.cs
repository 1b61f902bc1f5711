using System;
using System.IO;
using LorveLin.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorveLin.Tests
{
    /// <summary>
    /// Runs each test in a new empty current folder: the program puts its data base
    /// and Images folder beside the current folder when the registry has no settings.
    /// </summary>
    public abstract class FreshFolder : IDisposable
    {
        private readonly string previous = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new Guid per test keeps runs from sharing files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lorvelin-" + Guid.NewGuid().ToString("N"));

        protected FreshFolder()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        /// <summary>
        /// Mono's ReadXml takes the data base path as a URI and reads "folder/AlveBexDB.xml",
        /// where WriteXml wrote "folder\AlveBexDB.xml": copy the written file there.
        /// </summary>
        protected AlvebexModel Reopen(AlvebexModel saved)
        {
            string read = Path.Combine(folder, "AlveBexDB.xml");
            if (saved.dbPath != read)
                File.Copy(saved.dbPath, read, true);
            return new AlvebexModel(true);
        }

        public void Dispose()
        {
            // The folder cannot be deleted on Windows while it is the current folder, so the
            // previous current folder is restored first.
            Directory.SetCurrentDirectory(previous);
            // A path written with a backslash where that is not a separator makes a file beside
            // the folder, named with the folder's name as prefix. This removes that file.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(folder), Path.GetFileName(folder) + "*"))
                File.Delete(file);
            Directory.Delete(folder, true);
        }
    }
}
