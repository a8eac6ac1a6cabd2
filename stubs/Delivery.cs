// Stand-in for the CAD application's delivery of assemblies (SolidWorks.Interop.sldworks):
// referenced documents and pack-and-go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelDoc2
    {
        /// <summary>Full paths of the files this document references (with theirs when traversing).</summary>
        internal virtual IEnumerable<string> References(bool traverse) { yield break; }

        /// <summary>The referenced files as name and full path pairs, one after the other.</summary>
        public object GetDependencies2(bool traverseFlag, bool searchFlag, bool addReadOnlyInfo)
        {
            return References(traverseFlag).Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(path => new object[] { Path.GetFileName(path), path }).ToArray();
        }
    }

    public partial class AssemblyDoc
    {
        /// <summary>Every component's file, suppressed ones included.</summary>
        internal override IEnumerable<string> References(bool traverse)
        {
            return Components.SelectMany(item => new[] { item.Path }.Concat(traverse && item.Doc != null ? item.Doc.References(true) : new string[0]));
        }
    }

    public partial class ModelDocExtension
    {
        public PackAndGo GetPackAndGo() { return new PackAndGo(Doc); }

        /// <summary>
        /// Writes the package's documents into its folder, an assembly's component paths pointing
        /// at the copies; one status each, 0 when written.
        /// </summary>
        public object SavePackAndGo(PackAndGo packAndGo)
        {
            if (packAndGo == null || packAndGo.Folder == null || string.IsNullOrEmpty(Doc.PathName)) return null;
            var documents = packAndGo.Documents();
            string root = Path.GetDirectoryName(documents[0]);
            var targets = documents.ToDictionary(path => path, path => Path.Combine(packAndGo.Folder,
                packAndGo.FlattenToSingleFolder || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(path) : path.Substring(root.Length + 1)),
                StringComparer.OrdinalIgnoreCase);
            return documents.Select(path =>
            {
                try
                {
                    var record = path == documents[0] ? Doc.Save() : path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? Record.Read(path) : null;
                    if (record == null) { Directory.CreateDirectory(Path.GetDirectoryName(targets[path])); File.Copy(path, targets[path], true); return 0; }
                    foreach (IDictionary<string, object> component in Record.List(record, "components"))
                    {
                        string target;
                        if (targets.TryGetValue(Convert.ToString(component["path"]), out target)) component["path"] = target;
                    }
                    Record.Write(targets[path], record);
                    return 0;
                }
                catch (Exception) { return 1; }
            }).ToArray();
        }
    }

    /// <summary>
    /// A package of a saved document and the files it needs: the files of its unsuppressed
    /// components at every level and, with drawings, each document's drawing (the .SLDDRW of its
    /// name beside it). It has no option to add suppressed components' files.
    /// </summary>
    public partial class PackAndGo
    {
        private readonly ModelDoc2 doc;
        internal string Folder;

        internal PackAndGo(ModelDoc2 doc) { this.doc = doc; }

        public bool FlattenToSingleFolder { get; set; }
        public bool IncludeDrawings { get; set; }
        public bool IncludeSimulationResults { get; set; }
        public bool IncludeToolboxComponents { get; set; }

        public int GetDocumentNamesCount() { return Documents().Count; }

        /// <summary>Sends every document into the folder; false for no folder.</summary>
        public bool SetSaveToName(bool allToFolder, string folder)
        {
            if (!allToFolder || string.IsNullOrWhiteSpace(folder)) return false;
            Folder = Path.GetFullPath(folder);
            return true;
        }

        /// <summary>The package's files, the document's own first.</summary>
        internal List<string> Documents()
        {
            var files = new[] { doc.PathName }.Concat(Needed(doc)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (IncludeDrawings)
                files.AddRange(files.SelectMany(path => Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".*")
                    .Where(file => string.Equals(Path.GetExtension(file), ".slddrw", StringComparison.OrdinalIgnoreCase))).ToList());
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<string> Needed(ModelDoc2 document)
        {
            var assembly = document as AssemblyDoc;
            if (assembly == null) return new string[0];
            return assembly.Components.Where(item => !item.IsSuppressed() && item.Doc != null).SelectMany(item => new[] { item.Path }.Concat(Needed(item.Doc)));
        }
    }
}
