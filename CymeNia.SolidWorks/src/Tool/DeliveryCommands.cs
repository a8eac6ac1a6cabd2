/*
 * Exports the active assembly's component list to a CSV file, and packages the active saved
 * document with its dependencies into an output folder. For the CSV, CollectBom walks every
 * component, merges instances by file and configuration, and reads custom properties through
 * PropertyValue; BomRow then writes each merged row. For packaging, DependencyPaths and
 * AssociatedDrawings build the required file list, and Snapshot records the folder before the
 * native save runs. CollectOutputs then compares the folder against that snapshot, and
 * MissingByFileName checks coverage. If the native result is incomplete, StageDependencies can
 * copy the files itself and write a manifest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    // Assembly BOM export to CSV, and Pack and Go of an assembly with its dependencies.
    internal static class DeliveryCommands
    {
        /// <summary>
        /// Nothing is written until the active model, the output path, the extension and the
        /// overwrite rule have all been checked. The path comes from output_path, or from
        /// outputPath only when output_path is blank. Environment variables in it are expanded
        /// before it is made absolute, so "%TEMP%\bom.csv" resolves to a full path.
        /// </summary>
        public static object ExportAssemblyBom(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            // Both the interface cast and the reported document type must agree.
            if (!(model is AssemblyDoc assembly) || model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                throw new InvalidOperationException("Assembly BOM CSV requires an active assembly.");
            }
            var outputText = args.String("output_path");
            if (string.IsNullOrWhiteSpace(outputText))
            {
                outputText = args.RequiredString("outputPath");
            }
            var output = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputText));
            // The comparison ignores case, so "BOM.CSV" passes; any other extension is refused
            // before the file is touched.
            if (!string.Equals(Path.GetExtension(output), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Assembly BOM output_path must end in .csv.");
            }
            var overwrite = args.Boolean("overwrite");
            if (File.Exists(output) && !overwrite)
            {
                throw new IOException("BOM CSV exists and overwrite=false: " + output);
            }
            // The camelCase lookup is passed as the second argument of the snake_case lookup, so
            // the snake_case key takes precedence.
            var includeExcluded = args.Boolean("include_excluded", args.Boolean("includeExcluded"));
            var rows = CollectBom(assembly, includeExcluded);
            DocumentCommands.EnsureParentDirectory(output);
            // The false argument truncates any existing file. UTF8Encoding(true) writes a byte
            // order mark. The header's column order must match BomRow.ToCsv field for field.
            using (var stream = new StreamWriter(output, false, new UTF8Encoding(true)))
            {
                stream.WriteLine("item,part_number,description,material,quantity,file,configuration,component,excluded_from_bom");
                foreach (var row in rows)
                {
                    stream.WriteLine(row.ToCsv());
                }
            }
            // Because the header line is always written, an assembly with no counted components
            // still yields a nonempty file.
            DocumentCommands.RequireNonEmptyFile(output, "Assembly BOM CSV");
            // totalQuantity adds every row's Quantity, so rows with 4 and 2 instances report 6.
            // sha256 hashes the bytes just written.
            return new
            {
                command = "export-assembly-bom",
                ok = true,
                outputPath = output,
                rows = rows.Select(row => row.ToResult()).ToArray(),
                rowsExported = rows.Count,
                totalQuantity = rows.Sum(row => row.Quantity),
                bytes = new FileInfo(output).Length,
                sha256 = Sha256(output),
                complete = true,
                requiresEngineeringReview = true,
                warnings = new[] { "CSV is a component/property list and must be checked against a native SolidWorks BOM and drawing." },
                document = DocumentCommands.Summary(model),
            };
        }

        /// <summary>
        /// The active document must exist on disk, because its path seeds the dependency list and
        /// the required-file check. The output folder is created before the emptiness test, so a
        /// new folder passes that test.
        /// </summary>
        public static object PackAndGoActive(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var source = model.GetPathName();
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                throw new InvalidOperationException("Pack and Go requires a saved active document.");
            }
            var outputText = args.String("output_dir");
            if (string.IsNullOrWhiteSpace(outputText))
            {
                outputText = args.RequiredString("outputDir");
            }
            var outputDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputText));
            Directory.CreateDirectory(outputDir);
            var overwrite = args.Boolean("overwrite");
            // Only files count, including files in subfolders; empty subfolders do not make the
            // folder nonempty.
            if (Directory.EnumerateFiles(outputDir, "*", SearchOption.AllDirectories).Any() && !overwrite)
            {
                throw new IOException("Pack and Go output directory is nonempty and overwrite=false: " + outputDir);
            }
            // Drawings and toolbox components are passed true as their second argument; simulation
            // results, suppressed files and flattening are not.
            var includeDrawings = args.Boolean("include_drawings", args.Boolean("includeDrawings", true));
            var includeSimulation = args.Boolean("include_simulation_results", args.Boolean("includeSimulationResults"));
            var includeToolbox = args.Boolean("include_toolbox_components", args.Boolean("includeToolboxComponents", true));
            var includeSuppressed = args.Boolean("include_suppressed", args.Boolean("includeSuppressed"));
            var flatten = args.Boolean("flatten");
            var fallback = args.String("fallback_policy", args.String("fallbackPolicy", "stage_dependencies"));
            // The comparison is exact and case-sensitive, so "Blocked" is rejected.
            if (fallback != "stage_dependencies" && fallback != "blocked")
            {
                throw new ArgumentException("fallback_policy must be stage_dependencies or blocked.");
            }
            // Drawings are looked up beside the source and each dependency. The list is then cut
            // to existing files, and duplicates that differ only in case are removed.
            var dependencies = DependencyPaths(model, source);
            if (includeDrawings)
            {
                // ToList is needed because AssociatedDrawings enumerates the same list lazily;
                // adding to a list while it is being enumerated would throw.
                dependencies.AddRange(AssociatedDrawings(source, dependencies).ToList());
            }
            dependencies = dependencies.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Taken before SavePackAndGo, so CollectOutputs can tell files written in this run
            // from files already present.
            var before = Snapshot(outputDir);
            var statusCodes = new List<int>();
            string nativeError = null;
            var saveCount = 0;
            PackAndGo package;
            bool includeSuppressedApplied;
            // Every exception in this block, including the ones thrown on purpose, is caught and
            // kept as nativeError. Control therefore always reaches output collection. A refusal
            // to include suppressed files under the blocked policy surfaces later as the blocked
            // branch's message.
            try
            {
                package = model.Extension.GetPackAndGo() as PackAndGo;
                if (package == null)
                {
                    throw new InvalidOperationException("GetPackAndGo returned null.");
                }
                package.IncludeDrawings = includeDrawings;
                package.IncludeSimulationResults = includeSimulation;
                package.IncludeToolboxComponents = includeToolbox;
                includeSuppressedApplied = ComCompatibility.TrySetProperty(package, "IncludeSuppressed", includeSuppressed);
                if (includeSuppressed && !includeSuppressedApplied && fallback == "blocked")
                {
                    throw new NotSupportedException("This SolidWorks version cannot include suppressed files through Pack and Go.");
                }
                package.FlattenToSingleFolder = flatten;
                // Recorded before the save target is set and reported as documentsReported.
                saveCount = package.GetDocumentNamesCount();
                // Ensures exactly one trailing separator, so "C:\out" and "C:\out\" both become
                // "C:\out\".
                if (!package.SetSaveToName(true, outputDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                {
                    throw new InvalidOperationException("IPackAndGo.SetSaveToName rejected the output directory.");
                }
                // The save result may be a single value or an array; StatusCodes turns either into
                // integers, and only 0 counts as success below.
                statusCodes.AddRange(StatusCodes(model.Extension.SavePackAndGo(package)));
            }
            catch (Exception error)
            {
                nativeError = error.Message;
            }
            var outputs = CollectOutputs(outputDir, before);
            var required = new List<string> { source };
            required.AddRange(dependencies);
            // Coverage is judged by file name alone, so a required file counts as present if a
            // file of that name appears in any subfolder.
            var missing = MissingByFileName(required, outputs);
            // All five conditions must hold. For example, statuses [0, 0] with new files and
            // nothing missing pass, while [0, 1] fails even if every file arrived.
            var nativeComplete = nativeError == null && statusCodes.Count > 0 && statusCodes.All(code => code == 0) && outputs.Count > 0 && missing.Count == 0;
            var usedFallback = false;
            string manifestPath = null;
            string stage;
            string failureCode;
            if (nativeComplete)
            {
                stage = "pass";
                failureCode = null;
            }
            else if (fallback == "stage_dependencies")
            {
                // Staging reuses the pre-run snapshot, so files that native Pack and Go already
                // wrote are reported along with the copies.
                outputs = StageDependencies(source, dependencies, outputDir, flatten, overwrite, before, out manifestPath);
                usedFallback = true;
                missing = MissingByFileName(required, outputs);
                if (outputs.Count == 0 || missing.Count != 0)
                {
                    throw new InvalidOperationException("Pack and Go fallback did not stage all required files.");
                }
                stage = "pilot";
                // The code tells apart a native run that finished without an exception but left
                // files missing from one that threw.
                failureCode = nativeError == null ? "SW_PACK_AND_GO_NATIVE_ENUMERATION_INCOMPLETE" : "SW_PACK_AND_GO_NATIVE_FAILED_STAGED";
            }
            else
            {
                // The message carries the native exception text if there was one, otherwise the
                // list of missing paths.
                throw new InvalidOperationException("Native Pack and Go did not produce a complete package and fallback_policy=blocked. " + (nativeError ?? "Missing: " + string.Join(", ", missing)));
            }
            // stage is "pass" with nextAction "save" for a complete native run, and "pilot" with
            // "review" after staging. fallbackReason carries the manifest path, which is null when
            // no staging took place.
            return new
            {
                command = "pack-and-go",
                ok = true,
                stage,
                nextAction = usedFallback ? "review" : "save",
                failureCode,
                usedFallback,
                complete = true,
                sourcePath = source,
                outputDir,
                method = usedFallback ? "solidworks-native+staged-dependencies" : "solidworks-native",
                nativePackAndGo = nativeComplete ? "pass" : "failed",
                nativeError,
                documentsReported = saveCount,
                statuses = statusCodes,
                outputs = outputs.Select(item => item.ToResult()).ToArray(),
                count = outputs.Count,
                dependencies,
                missingByFileName = missing,
                fallbackPolicy = fallback,
                staged = usedFallback,
                fallbackReason = manifestPath,
                options = new { includeDrawings, includeSimulation, includeToolbox, includeSuppressed, flatten },
                document = DocumentCommands.Summary(model),
            };
        }

        /// <summary>
        /// One merged BOM line per distinct file and configuration; Item is numbered only after
        /// sorting.
        /// </summary>
        private sealed class BomRow
        {
            public int Item;
            public string PartNumber;
            public string Description;
            public string Material;
            public int Quantity;
            public string File;
            public string Configuration;
            public string Component;
            public bool Excluded;

            public string ToCsv()
            {
                // Numbers and the flag are written as they are; only text fields pass through Csv
                // quoting.
                return Item + "," + Csv(PartNumber) + "," + Csv(Description) + "," + Csv(Material) + "," + Quantity + "," + Csv(File) + "," + Csv(Configuration) + "," + Csv(Component) + "," + (Excluded ? "true" : "false");
            }

            public object ToResult()
            {
                return new
                {
                    item = Item,
                    partNumber = PartNumber,
                    description = Description,
                    material = Material,
                    quantity = Quantity,
                    file = File,
                    configuration = Configuration,
                    component = Component,
                    excludedFromBom = Excluded,
                };
            }
        }

        /// <summary>
        /// Rows are keyed by component path plus referenced configuration, ignoring case. Three
        /// instances of bolt.sldprt in "Default" become one row with Quantity 3, while the same
        /// file in two configurations gives two rows. Properties are read only from the first
        /// instance of each key. Rows are sorted by part number, then configuration, and numbered
        /// from 1.
        /// </summary>
        private static List<BomRow> CollectBom(AssemblyDoc assembly, bool includeExcluded)
        {
            // GetComponents(false) returns every level of the tree, not just top-level components.
            // A null result is treated as an empty assembly. Suppressed components are left out.
            var items = (assembly.GetComponents(false) as object[]) ?? new object[0];
            var rows = new Dictionary<string, BomRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var component in items.Select(item => item as Component2).Where(item => item != null))
            {
                var excluded = component.ExcludeFromBOM;
                if ((excluded && !includeExcluded) || component.IsSuppressed())
                {
                    continue;
                }
                var path = component.GetPathName() ?? string.Empty;
                var config = component.ReferencedConfiguration ?? string.Empty;
                var name = component.Name2 ?? Path.GetFileNameWithoutExtension(path) ?? "virtual";
                // A component with an empty path is keyed by its name instead, for example
                // "Bracket-1|Default" versus "C:\p\bolt.sldprt|Default".
                var key = (path.Length == 0 ? name : path) + "|" + config;
                if (rows.TryGetValue(key, out var row))
                {
                    row.Quantity += 1;
                    continue;
                }
                // A null model is passed on; PropertyValue then returns empty strings for that
                // row.
                var model = component.GetModelDoc2() as ModelDoc2;
                row = new BomRow
                {
                    PartNumber = PropertyValue(model, config, "PartNumber", "Part Number", "零件代号", "零件号"),
                    Description = PropertyValue(model, config, "Description", "描述"),
                    Material = PropertyValue(model, config, "Material", "材料"),
                    Quantity = 1,
                    File = path,
                    Configuration = config,
                    Component = name,
                    Excluded = excluded,
                };
                if (string.IsNullOrWhiteSpace(row.PartNumber))
                {
                    // A missing part number falls back to the file stem, so C:\p\bolt.sldprt
                    // becomes "bolt".
                    row.PartNumber = path.Length == 0 ? name : Path.GetFileNameWithoutExtension(path);
                }
                rows.Add(key, row);
            }
            var ordered = rows.Values.OrderBy(row => row.PartNumber).ThenBy(row => row.Configuration).ToList();
            for (var index = 0; index < ordered.Count; index++)
            {
                ordered[index].Item = index + 1;
            }
            return ordered;
        }

        /// <summary>
        /// The configuration-specific properties are searched first, then the document-level set
        /// under the empty name. Distinct ensures the document level is searched only once when the
        /// configuration name is already empty. Within each set the aliases are tried in order. The
        /// resolved value is preferred, and the raw text is returned when the resolved value is
        /// blank.
        /// </summary>
        private static string PropertyValue(ModelDoc2 model, string configuration, params string[] names)
        {
            if (model == null)
            {
                return string.Empty;
            }
            foreach (var configurationName in new[] { configuration, string.Empty }.Distinct())
            {
                var manager = model.Extension.get_CustomPropertyManager(configurationName);
                if (manager == null)
                {
                    continue;
                }
                foreach (var name in names)
                {
                    var status = manager.Get5(name, false, out var value, out var resolved, out var wasResolved);
                    // Any status other than not-present ends the search. A property that exists
                    // but is blank therefore stops later aliases and the document level from being
                    // consulted.
                    if (status != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                    {
                        return string.IsNullOrWhiteSpace(resolved) ? value : resolved;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The dependency array is flat, with each entry taking two slots, and the loop reads only
        /// the odd indexes. For [n0, p0, n1, p1] it reads p0 and p1. Entries that resolve to the
        /// source itself are dropped, and every kept path is made absolute.
        /// </summary>
        private static List<string> DependencyPaths(ModelDoc2 model, string source)
        {
            var dependencies = (model.GetDependencies2(false, true, false) as object[]) ?? new object[0];
            var paths = new List<string>();
            for (var index = 1; index < dependencies.Length; index += 2)
            {
                var value = Convert.ToString(dependencies[index]);
                if (!string.IsNullOrWhiteSpace(value) && !string.Equals(Path.GetFullPath(value), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(Path.GetFullPath(value));
                }
            }
            return paths;
        }

        /// <summary>
        /// A drawing is matched only in the same folder and only by the same stem, so
        /// C:\p\bracket.sldprt pairs with C:\p\bracket.slddrw. Files other than parts and
        /// assemblies are skipped. Results are yielded lazily.
        /// </summary>
        private static IEnumerable<string> AssociatedDrawings(string source, IEnumerable<string> dependencies)
        {
            foreach (var dependency in new[] { source }.Concat(dependencies))
            {
                var extension = Path.GetExtension(dependency);
                if (!string.Equals(extension, ".sldprt", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".sldasm", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var directory = Path.GetDirectoryName(dependency);
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    continue;
                }
                var stem = Path.GetFileNameWithoutExtension(dependency);
                foreach (var drawing in Directory.GetFiles(directory, stem + ".slddrw"))
                {
                    yield return Path.GetFullPath(drawing);
                }
            }
        }

        /// <summary>
        /// Each file's place in the package follows one rule. With flatten, only the file name is
        /// kept. A file under the source's folder keeps its relative path. Anything else goes to
        /// external\&lt;12 hex&gt;\name, for example D:\lib\nut.sldprt when the source sits in
        /// C:\proj. After copying, a JSON manifest without a byte order mark lists each copy's size
        /// and hash. The snapshot is reused, so the manifest itself appears among the returned
        /// outputs.
        /// </summary>
        private static List<OutputEvidence> StageDependencies(string source, IList<string> dependencies, string outputDir, bool flatten, bool overwrite, IDictionary<string, Signature> before, out string manifestPath)
        {
            var required = new[] { source }.Concat(dependencies).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var copied = new List<string>();
            var sourceDir = Path.GetDirectoryName(source);
            foreach (var file in required)
            {
                string relative;
                if (flatten)
                {
                    relative = Path.GetFileName(file);
                }
                else if (IsUnder(file, sourceDir))
                {
                    relative = MakeRelative(sourceDir, file);
                }
                else
                {
                    relative = Path.Combine("external", ShortPathHash(file), Path.GetFileName(file));
                }
                var target = Path.GetFullPath(Path.Combine(outputDir, relative));
                // Each target must lie under the output root plus a separator; a relative path
                // that climbs out with ".." is refused.
                if (!target.StartsWith(Path.GetFullPath(outputDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Pack and Go fallback path escaped output_dir.");
                }
                // With flatten, a\part.sldprt and b\part.sldprt map to the same target, and this
                // check throws.
                if (!targetNames.Add(target))
                {
                    throw new InvalidOperationException("Pack and Go fallback filename collision: " + target);
                }
                DocumentCommands.EnsureParentDirectory(target);
                // A target that native Pack and Go wrote in this run is replaced. When overwrite is
                // false, a target that was there before the run makes File.Copy throw, which
                // aborts the staging.
                File.Copy(file, target, overwrite || !before.ContainsKey(target));
                copied.Add(target);
            }
            manifestPath = Path.Combine(outputDir, "pack-and-go-staged-manifest.json");
            var manifest = new
            {
                schema = "tellezo-solidworks-pack-and-go-staged/v1",
                source,
                nativeComplete = false,
                stagedBySolidWorksAutomation = true,
                files = copied.Select(path => new { path, bytes = new FileInfo(path).Length, sha256 = Sha256(path) }).ToArray(),
            };
            File.WriteAllText(manifestPath, new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
            return CollectOutputs(outputDir, before);
        }

        /// <summary>
        /// Maps each absolute path, ignoring case, to its size and UTC write time at this moment.
        /// </summary>
        private static Dictionary<string, Signature> Snapshot(string directory)
        {
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetFullPath(path))
                .ToDictionary(path => path, Signature.Read, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file counts as output when it was absent from the snapshot, or when its size or write
        /// time changed. Unchanged older files are left out. Each output is hashed and the list is
        /// sorted by path.
        /// </summary>
        private static List<OutputEvidence> CollectOutputs(string directory, IDictionary<string, Signature> before)
        {
            var outputs = new List<OutputEvidence>();
            foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                var full = Path.GetFullPath(path);
                before.TryGetValue(full, out var old);
                var current = Signature.Read(full);
                if (old == null || !current.Equals(old))
                {
                    outputs.Add(new OutputEvidence(full, current.Length, Sha256(full)));
                }
            }
            return outputs.OrderBy(item => item.Path).ToList();
        }

        /// <summary>
        /// Required paths that no longer exist are ignored. The remaining ones are reported when no
        /// output has the same file name, compared without case.
        /// </summary>
        private static List<string> MissingByFileName(IEnumerable<string> required, IEnumerable<OutputEvidence> outputs)
        {
            var names = new HashSet<string>(outputs.Select(item => Path.GetFileName(item.Path)), StringComparer.OrdinalIgnoreCase);
            return required.Where(File.Exists).Where(path => !names.Contains(Path.GetFileName(path))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A null result yields nothing, an array yields each converted element, and any other
        /// value yields one code. The sequence is lazy and is read when AddRange consumes it.
        /// </summary>
        private static IEnumerable<int> StatusCodes(object value)
        {
            if (value == null)
            {
                yield break;
            }
            if (value is Array array)
            {
                foreach (var item in array)
                {
                    yield return Convert.ToInt32(item);
                }
                yield break;
            }
            yield return Convert.ToInt32(value);
        }

        private static bool IsUnder(string path, string directory)
        {
            // The trailing separator stops C:\proj2\a.sldprt from counting as under C:\proj.
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string MakeRelative(string root, string path)
        {
            // The root needs a trailing separator, or MakeRelativeUri would treat its last folder
            // as a file and drop it from the base.
            var uri = new Uri(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var relative = uri.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString();
            // Unescaping undoes URI encoding such as %20. For root C:\proj, C:\proj\sub
            // dir\a.sldprt becomes "sub dir\a.sldprt".
            return Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Hashes the lowercased absolute path and keeps the first 12 uppercase hex characters,
        /// which is 6 bytes. Paths differing only in case therefore share one folder name.
        /// </summary>
        private static string ShortPathHash(string path)
        {
            using (var hash = SHA256.Create())
            {
                var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
                return BitConverter.ToString(bytes).Replace("-", string.Empty).Substring(0, 12);
            }
        }

        /// <summary>
        /// Streams the file and returns 64 lowercase hex characters.
        /// </summary>
        private static string Sha256(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Text is quoted only when it contains a comma, quote, CR or LF, and inner quotes are
        /// doubled, so a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            var text = value ?? string.Empty;
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Change detection uses size and UTC write time, not content. A file rewritten with the
        /// same size and timestamp counts as unchanged.
        /// </summary>
        private sealed class Signature
        {
            private Signature(long length, DateTime writeTime)
            {
                Length = length;
                WriteTime = writeTime;
            }

            public long Length { get; private set; }
            public DateTime WriteTime { get; private set; }

            public static Signature Read(string path)
            {
                var info = new FileInfo(path);
                return new Signature(info.Length, info.LastWriteTimeUtc);
            }

            public override bool Equals(object value)
            {
                var other = value as Signature;
                return other != null && Length == other.Length && WriteTime == other.WriteTime;
            }

            public override int GetHashCode()
            {
                return Length.GetHashCode() ^ WriteTime.GetHashCode();
            }
        }

        /// <summary>
        /// Records one output file's absolute path, size and content hash for the command result.
        /// </summary>
        private sealed class OutputEvidence
        {
            public OutputEvidence(string path, long bytes, string sha256)
            {
                Path = path;
                Bytes = bytes;
                Hash = sha256;
            }

            public string Path { get; private set; }
            public long Bytes { get; private set; }
            public string Hash { get; private set; }

            public object ToResult()
            {
                return new { path = Path, bytes = Bytes, sha256 = Hash, complete = true };
            }
        }
    }
}
