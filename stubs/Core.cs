// Stand-in for the CAD application (SolidWorks) and its interop assembly
// SolidWorks.Interop.sldworks: the application object, documents, the feature tree and the
// selection, as a plain in-process model. It is not the application; it lets the project's code
// run where the application and its COM server cannot (see README, "The CAD stand-in").
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks { void ExitApp(); }

    public partial class SldWorks : ISldWorks
    {
        internal readonly List<ModelDoc2> Documents = new List<ModelDoc2>();
        internal ModelDoc2 Active;
        private readonly Dictionary<int, int> integers = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> toggles = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> counters = new Dictionary<int, int>();

        /// <summary>Folder of the stand-in assembly, where its document templates ship (its original place, when a test runner copies it).</summary>
        internal static string Home { get { return Path.GetDirectoryName(new Uri(typeof(SldWorks).Assembly.CodeBase).LocalPath); } }

        public bool Visible { get; set; }
        public object ActiveDoc { get { return Active; } }
        /// <summary>
        /// A fixed string here, not the revision number of an installed SolidWorks.
        /// </summary>
        public string RevisionNumber() { return "stand-in 1.0"; }
        /// <summary>The stand-in runs inside the caller's process.</summary>
        public int GetProcessID() { return Process.GetCurrentProcess().Id; }
        public string GetExecutablePath() { return Home; }
        /// <summary>
        /// Only forgets the open documents and the active one; no process ends, unlike SolidWorks,
        /// which shuts down.
        /// </summary>
        public void ExitApp() { Documents.Clear(); Active = null; }

        public string GetUserPreferenceStringValue(int preference)
        {
            // Only the three template preferences have a value here; any other string preference
            // gives an empty string rather than the application's setting.
            string name = preference == 8 ? "Part.prtdot" : preference == 9 ? "Assembly.asmdot" : preference == 10 ? "Drawing.drwdot" : null;
            return name == null ? string.Empty : Path.Combine(Home, "templates", name);
        }
        public string GetDocumentTemplate(int mode, string templateName, int paperSize, double width, double height)
        {
            return GetUserPreferenceStringValue(7 + mode);
        }
        /// <summary>
        /// A preference never set reads as 0 here, and a toggle never set as false, not as the
        /// application's defaults.
        /// </summary>
        public int GetUserPreferenceIntegerValue(int preference) { int value; return integers.TryGetValue(preference, out value) ? value : 0; }
        public bool SetUserPreferenceIntegerValue(int preference, int value) { integers[preference] = value; return true; }
        public bool GetUserPreferenceToggle(int preference) { bool value; return toggles.TryGetValue(preference, out value) && value; }
        public void SetUserPreferenceToggle(int preference, bool value) { toggles[preference] = value; }

        public object NewDocument(string templateName, int paperSize, double width, double height)
        {
            if (!File.Exists(templateName)) return null;
            var record = Record.Read(templateName);
            var document = ModelDoc2.Create(this, Record.Int(record, "type"));
            int count;
            counters.TryGetValue(document.Type, out count);
            counters[document.Type] = ++count;
            document.Title = (document.Type == 1 ? "Part" : document.Type == 2 ? "Assem" : "Draw") + count;
            document.Load(record);
            return Show(document);
        }
        public ModelDoc2 INewDocument2(string templateName, int paperSize, double width, double height) { return (ModelDoc2)NewDocument(templateName, paperSize, width, height); }

        /// <summary>
        /// The configuration and options are ignored, and the document's kind comes from its saved
        /// record rather than from the type argument, whereas SolidWorks opens the file as the
        /// given type and configuration.
        /// </summary>
        public ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            var open = IGetOpenDocumentByName2(fileName);
            if (open != null) return Show(open);
            var document = Load(fileName, ref errors);
            return document == null ? null : Show(document);
        }

        /// <summary>Reads a saved record into a new document that is not yet shown; null and an error code when it cannot.</summary>
        internal ModelDoc2 Load(string fileName, ref int errors)
        {
            if (!File.Exists(fileName)) { errors = 2; return null; }
            IDictionary<string, object> record;
            try { record = Record.Read(fileName); }
            catch (Exception) { errors = 1; return null; }
            var document = ModelDoc2.Create(this, Record.Int(record, "type"));
            document.PathName = Path.GetFullPath(fileName);
            document.Title = Path.GetFileName(fileName);
            document.Load(record);
            return document;
        }

        internal ModelDoc2 Show(ModelDoc2 document)
        {
            if (!Documents.Contains(document)) Documents.Add(document);
            Active = document;
            return document;
        }

        public void CloseDoc(string name)
        {
            var document = Documents.FirstOrDefault(item => string.Equals(item.Title, name, StringComparison.OrdinalIgnoreCase));
            if (document == null) return;
            Documents.Remove(document);
            if (Active == document) Active = Documents.LastOrDefault();
        }

        public ModelDoc2 IActivateDoc3(string name, bool useUserPreferences, ref int errors)
        {
            var document = Documents.FirstOrDefault(item => string.Equals(item.Title, name, StringComparison.OrdinalIgnoreCase));
            if (document == null) { errors = 1; return null; }
            return Show(document);
        }

        public object GetDocuments() { return Documents.Cast<object>().ToArray(); }

        /// <summary>Finds an open document by its full path or by its title.</summary>
        public ModelDoc2 IGetOpenDocumentByName2(string name)
        {
            return Documents.FirstOrDefault(item => string.Equals(item.Title, name, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(item.PathName) && Path.IsPathRooted(name) && string.Equals(item.PathName, Path.GetFullPath(name), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>An open document. Parts, assemblies and drawings derive from it, so a cast tells the kinds apart.</summary>
    public partial class ModelDoc2
    {
        internal readonly SldWorks App;
        internal readonly int Type;
        internal string Title;
        internal string PathName = string.Empty;
        internal readonly List<Feature> Features = new List<Feature>();
        internal readonly List<KeyValuePair<object, int>> Selection = new List<KeyValuePair<object, int>>();
        internal int ViewOrientation = 7;
        private readonly Dictionary<int, int> integers = new Dictionary<int, int>();

        internal ModelDoc2(SldWorks app, int type)
        {
            App = app;
            Type = type;
            SketchManager = new SketchManager(this);
            FeatureManager = new FeatureManager(this);
            Extension = new ModelDocExtension(this);
            SelectionManager = new SelectionMgr(this);
        }

        internal static ModelDoc2 Create(SldWorks app, int type)
        {
            if (type == 2) return new AssemblyDoc(app);
            if (type == 3) return new DrawingDoc(app);
            return new PartDoc(app);
        }

        public SketchManager SketchManager { get; private set; }
        public FeatureManager FeatureManager { get; private set; }
        public ModelDocExtension Extension { get; private set; }
        public object SelectionManager { get; private set; }
        public double[] MaterialPropertyValues { get; set; }

        public string GetTitle() { return Title; }
        public string GetPathName() { return PathName; }
        public new int GetType() { return Type; }
        /// <summary>
        /// Both rebuilds only report success; no feature is recomputed, unlike SolidWorks.
        /// </summary>
        public bool ForceRebuild3(bool topOnly) { return true; }
        public bool EditRebuild3() { return true; }
        /// <summary>
        /// Redraw and zoom have empty bodies here; there is no view to update.
        /// </summary>
        public void GraphicsRedraw2() { }
        public void ViewZoomtofit2() { }
        /// <summary>
        /// Only the id is kept and the name is ignored, so a custom named view cannot be shown;
        /// SolidWorks also accepts a view by name.
        /// </summary>
        public void ShowNamedView2(string name, int id) { ViewOrientation = id; }
        public void SetUserPreferenceIntegerValue(int preference, int value) { integers[preference] = value; }
        internal int IntegerPreference(int preference, int unset = 0) { int value; return integers.TryGetValue(preference, out value) ? value : unset; }

        public object FirstFeature() { return IFirstFeature(); }
        public Feature IFirstFeature() { return Features.FirstOrDefault(); }

        internal Feature AddFeature(string name, string typeName, object specific)
        {
            var feature = new Feature(this, name, typeName, specific);
            Features.Add(feature);
            return feature;
        }

        /// <summary>A default feature name: the prefix and the next free number.</summary>
        internal string NextName(string prefix)
        {
            var names = new HashSet<string>(AllFeatures().Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
            int number = 1;
            while (names.Contains(prefix + number)) number++;
            return prefix + number;
        }

        internal IEnumerable<Feature> AllFeatures()
        {
            return Features.SelectMany(item => new[] { item }.Concat(item.Children));
        }

        public void ClearSelection2(bool all) { Selection.Clear(); }

        internal bool Select(object item, bool append, int mark)
        {
            if (!append) Selection.Clear();
            Selection.RemoveAll(entry => ReferenceEquals(entry.Key, item));
            Selection.Add(new KeyValuePair<object, int>(item, mark));
            return true;
        }

        internal IEnumerable<T> Selected<T>(int mark = -1) where T : class
        {
            return Selection.Where(entry => mark < 0 || entry.Value == mark).Select(entry => entry.Key as T).Where(item => item != null);
        }

        /// <summary>Hides the selected reference features.</summary>
        public void BlankRefGeom() { foreach (var feature in Selected<Feature>()) feature.Hidden = true; }

        public bool Save3(int options, ref int errors, ref int warnings)
        {
            if (string.IsNullOrEmpty(PathName)) { errors = 1; return false; }
            Record.Write(PathName, Save());
            return true;
        }

        internal void SaveAs(string fileName)
        {
            PathName = Path.GetFullPath(fileName);
            Title = Path.GetFileName(fileName);
            Record.Write(PathName, Save());
        }

        public bool SaveBMP(string fileName, int width, int height) { Preview.Write(this, fileName, width, height); return true; }

        /// <summary>
        /// A fixed list of the standard views for every document; SolidWorks also lists the
        /// document's own named views.
        /// </summary>
        public object GetModelViewNames() { return new[] { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom", "*Isometric" }; }

        /// <summary>The document as its plain record; each kind adds its own parts.</summary>
        internal virtual IDictionary<string, object> Save()
        {
            var record = new Dictionary<string, object>();
            record["type"] = Type;
            record["features"] = Features.Select(item => item.Save()).ToList();
            if (MaterialPropertyValues != null) record["material"] = MaterialPropertyValues;
            SaveData(record);
            return record;
        }

        internal virtual void Load(IDictionary<string, object> record)
        {
            foreach (var item in Record.List(record, "features")) Features.Add(Feature.Load(this, (IDictionary<string, object>)item));
            var material = Record.Doubles(record, "material");
            if (material != null) MaterialPropertyValues = material;
            LoadData(record);
        }

        partial void SaveData(IDictionary<string, object> record);
        partial void LoadData(IDictionary<string, object> record);
    }

    public partial class PartDoc : ModelDoc2
    {
        internal readonly List<Body2> Bodies = new List<Body2>();

        internal PartDoc(SldWorks app) : base(app, 1) { }

        /// <summary>
        /// Both arguments are ignored and every body comes back, whereas SolidWorks filters by body
        /// type and visibility.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly) { return Bodies.Cast<object>().ToArray(); }

        /// <summary>The box of every body: min xyz then max xyz, in metres.</summary>
        public object GetPartBox(bool exact) { return Geometry.Union(Bodies.Select(body => body.Box)); }

        internal override IDictionary<string, object> Save()
        {
            var record = base.Save();
            record["bodies"] = Bodies.Select(body => body.Save()).ToList();
            return record;
        }

        internal override void Load(IDictionary<string, object> record)
        {
            base.Load(record);
            foreach (var item in Record.List(record, "bodies")) { var body = Body2.Load((IDictionary<string, object>)item); body.Doc = this; Bodies.Add(body); }
        }
    }

    public interface IFeature { string Name { get; set; } }

    /// <summary>One node of the feature tree. A sketch that a feature consumes moves under it as a sub-feature.</summary>
    public partial class Feature : IFeature
    {
        internal readonly ModelDoc2 Doc;
        internal readonly string TypeName;
        internal object Specific;
        internal readonly List<Feature> Children = new List<Feature>();
        internal Feature Parent;
        internal bool Hidden;
        internal double[] Material;
        internal readonly List<DisplayDimension> DisplayDimensions = new List<DisplayDimension>();

        internal Feature(ModelDoc2 doc, string name, string typeName, object specific)
        {
            Doc = doc;
            Name = name;
            TypeName = typeName;
            Specific = specific;
        }

        public string Name { get; set; }
        public string GetTypeName2() { return TypeName; }
        public object GetSpecificFeature2() { return Specific; }
        public bool Select2(bool append, int mark) { return Doc.Select(this, append, mark); }

        private IList<Feature> Siblings { get { return Parent == null ? Doc.Features : Parent.Children; } }
        private Feature Next() { var list = Siblings; int index = list.IndexOf(this); return index >= 0 && index + 1 < list.Count ? list[index + 1] : null; }
        public object GetNextFeature() { return IGetNextFeature(); }
        public Feature IGetNextFeature() { return Parent == null ? Next() : null; }
        public object GetFirstSubFeature() { return IGetFirstSubFeature(); }
        public Feature IGetFirstSubFeature() { return Children.FirstOrDefault(); }
        public object GetNextSubFeature() { return IGetNextSubFeature(); }
        public Feature IGetNextSubFeature() { return Parent == null ? null : Next(); }

        /// <summary>Moves a top-level feature (a consumed sketch) under this one.</summary>
        internal void Absorb(Feature child)
        {
            if (child == null || child.Parent != null) return;
            Doc.Features.Remove(child);
            child.Parent = this;
            Children.Add(child);
        }

        public object GetMaterialPropertyValues() { return Material; }
        /// <summary>
        /// Option and configurations are ignored, so one set of values serves every configuration,
        /// unlike SolidWorks.
        /// </summary>
        public object GetMaterialPropertyValues2(int option, object configurations) { return Material; }
        public void SetMaterialPropertyValues2(double[] values, int option, object configurations) { Material = values; }

        public object GetFirstDisplayDimension() { return DisplayDimensions.FirstOrDefault(); }
        public object GetNextDisplayDimension(object current)
        {
            int index = DisplayDimensions.IndexOf(current as DisplayDimension);
            return index >= 0 && index + 1 < DisplayDimensions.Count ? DisplayDimensions[index + 1] : null;
        }

        internal IDictionary<string, object> Save()
        {
            var record = new Dictionary<string, object> { { "name", Name }, { "type", TypeName } };
            if (Hidden) record["hidden"] = true;
            if (Material != null) record["material"] = Material;
            var sketch = Specific as Sketch;
            if (sketch != null) record["sketch"] = sketch.Save();
            var plane = Specific as RefPlane;
            if (plane != null) record["plane"] = plane.Frame.Save();
            if (Children.Count > 0) record["children"] = Children.Select(child => child.Save()).ToList();
            return record;
        }

        internal static Feature Load(ModelDoc2 doc, IDictionary<string, object> record)
        {
            var feature = new Feature(doc, Record.String(record, "name"), Record.String(record, "type"), null);
            feature.Hidden = record.ContainsKey("hidden");
            feature.Material = Record.Doubles(record, "material");
            if (record.ContainsKey("sketch")) feature.Specific = Sketch.Load(feature, (IDictionary<string, object>)record["sketch"]);
            if (record.ContainsKey("plane")) feature.Specific = new RefPlane(Frame.Load(Record.Doubles(record, "plane")));
            foreach (var item in Record.List(record, "children"))
            {
                var child = Load(doc, (IDictionary<string, object>)item);
                child.Parent = feature;
                feature.Children.Add(child);
            }
            return feature;
        }
    }

    /// <summary>The specific data of a reference plane: its frame in model space.</summary>
    internal sealed class RefPlane
    {
        public RefPlane(Frame frame) { Frame = frame; }
        public Frame Frame { get; private set; }
    }

    public interface IModelDocExtension
    {
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
        CustomPropertyManagerIndexer CustomPropertyManager { get; }
    }

    public partial class ModelDocExtension : IModelDocExtension
    {
        internal readonly ModelDoc2 Doc;
        internal ModelDocExtension(ModelDoc2 doc) { Doc = doc; }

        /// <summary>Selects a feature by name; planes are found by the PLANE type.</summary>
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int options)
        {
            // Matching is by name alone; coordinates, callout and options are ignored, so an empty
            // name selects nothing here, where SolidWorks picks the entity at the given point.
            var feature = Doc.AllFeatures().FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase) &&
                (!string.Equals(type, "PLANE", StringComparison.OrdinalIgnoreCase) || item.Specific is RefPlane));
            return feature != null && Doc.Select(feature, append, mark);
        }

        /// <summary>A native extension writes the document's record and binds it to the file; another one exports a copy.</summary>
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            string extension = Path.GetExtension(name).ToLowerInvariant();
            bool native = Doc.Type == 1 ? extension == ".sldprt" : Doc.Type == 2 ? extension == ".sldasm" : extension == ".slddrw";
            try
            {
                if (native) { Doc.SaveAs(name); return true; }
                bool exported = false;
                Export(Path.GetFullPath(name), extension, exportData, ref exported);
                if (!exported) errors = 256;
                return exported;
            }
            catch (IOException) { errors = 1; return false; }
        }

        partial void Export(string fileName, string extension, object exportData, ref bool exported);
    }

    public partial class SelectionMgr
    {
        private readonly ModelDoc2 doc;
        internal SelectionMgr(ModelDoc2 doc) { this.doc = doc; }
        public int GetSelectedObjectCount2(int mark) { return doc.Selected<object>(mark).Count(); }
        public object CreateSelectData() { return new SelectData(); }
    }

    public class SelectData { public int Mark { get; set; } }

    /// <summary>Something a document can select with a mark: faces, edges, planes seen from an assembly.</summary>
    public interface IEntity { bool Select4(bool append, SelectData data); }
}
