// Stand-in for the CAD application's assemblies (SolidWorks.Interop.sldworks): components,
// their transforms and states, mates and interference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// An assembly: components inserted from saved part or assembly files, each keeping that
    /// file's document, and mates as features under the "Mates" group. Mates are recorded, not
    /// solved: components move only by their transforms.
    /// </summary>
    public partial class AssemblyDoc : ModelDoc2
    {
        /// <summary>The top-level components in insertion order (drawings read them for BOM tables).</summary>
        internal readonly List<Component2> Components = new List<Component2>();

        internal AssemblyDoc(SldWorks app) : base(app, 2) { }

        public Component2 AddComponent4(string compName, string configName, double x, double y, double z) { return Insert(compName, configName, x, y, z); }
        public Component2 AddComponent5(string compName, int configOption, string newConfigName, bool useConfigForPartReferences, string existingConfigName, double x, double y, double z) { return Insert(compName, existingConfigName, x, y, z); }

        /// <summary>A new component of the saved file at the point x, y, z; null when the file cannot be read.</summary>
        private Component2 Insert(string fileName, string configuration, double x, double y, double z)
        {
            var document = Resolve(fileName);
            if (document == null) return null;
            var component = new Component2(this, document, configuration);
            component.Data[9] = x;
            component.Data[10] = y;
            component.Data[11] = z;
            Components.Add(component);
            return component;
        }

        /// <summary>The document of a saved file: the open one, another component's, or read from the file.</summary>
        internal ModelDoc2 Resolve(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string path = Path.GetFullPath(fileName);
            if (string.Equals(path, PathName, StringComparison.OrdinalIgnoreCase)) return null;
            var document = App.Documents.FirstOrDefault(item => string.Equals(item.PathName, path, StringComparison.OrdinalIgnoreCase))
                ?? AllComponents().Select(item => item.Doc).FirstOrDefault(item => item != null && string.Equals(item.PathName, path, StringComparison.OrdinalIgnoreCase));
            int errors = 0;
            return document ?? App.Load(path, ref errors);
        }

        /// <summary>The file's stem and the first instance number no component uses, as "plate-2".</summary>
        internal string ComponentName(string path)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            int number = 1;
            while (Components.Any(item => string.Equals(item.Name2, stem + "-" + number, StringComparison.OrdinalIgnoreCase))) number++;
            return stem + "-" + number;
        }

        internal IEnumerable<Component2> AllComponents()
        {
            return Components.SelectMany(item => new[] { item }.Concat(item.Doc is AssemblyDoc ? ((AssemblyDoc)item.Doc).AllComponents() : new Component2[0]));
        }

        public object GetComponents(bool topLevelOnly) { return (topLevelOnly ? Components : AllComponents()).Cast<object>().ToArray(); }

        public void FixComponent() { foreach (var component in Selected<Component2>()) component.Fixed = true; }
        public void UnfixComponent() { foreach (var component in Selected<Component2>()) component.Fixed = false; }

        private static readonly Dictionary<int, string> MateKinds = new Dictionary<int, string> { { 0, "Coincident" }, { 1, "Concentric" }, { 3, "Parallel" }, { 5, "Distance" }, { 10, "Gear" } };

        /// <summary>
        /// A mate of the two selected component entities, of two different components: planes (or
        /// planar faces) for coincident, parallel and distance mates, cylindrical faces for
        /// concentric and gear mates. Error 2 and null when the selection does not fit the type.
        /// </summary>
        public Mate2 AddMate5(int mateType, int align, bool flip, double distance, double distanceUpper, double distanceLower, double gearNumerator, double gearDenominator, double angle, double angleUpper, double angleLower, bool forPositioningOnly, bool lockRotation, int widthOption, out int errorStatus)
        {
            var entities = Selected<ComponentEntity>().ToList();
            string kind;
            bool round = mateType == 1 || mateType == 10;
            if (!MateKinds.TryGetValue(mateType, out kind) || Selection.Count != 2 || entities.Count != 2 || entities[0].Component == entities[1].Component
                || entities.Any(item => round ? item.Axis() == null : item.Frame() == null) || (mateType == 10 && (gearNumerator <= 0 || gearDenominator <= 0)))
            {
                errorStatus = 2;
                return null;
            }
            var mate = new Mate2 { Type = mateType, Align = align, Flip = flip, Distance = distance, Numerator = gearNumerator, Denominator = gearDenominator, LockRotation = lockRotation, Entities = entities.ToArray() };
            if (!forPositioningOnly)
            {
                var group = Features.FirstOrDefault(item => item.TypeName == "MateGroup") ?? AddFeature("Mates", "MateGroup", null);
                group.Absorb(mate.Feature = AddFeature(NextName(kind), "Mate" + kind, mate));
            }
            ClearSelection2(true);
            errorStatus = 0;
            return mate;
        }

        internal IEnumerable<Feature> MateFeatures() { return AllFeatures().Where(item => item.Specific is Mate2); }

        public InterferenceDetectionMgr InterferenceDetectionManager { get { return new InterferenceDetectionMgr(this); } }

        /// <summary>
        /// Replaces the selected components (with all instances of their file when asked) by the
        /// given file, in the configuration named when useConfigChoice is 1 (chosen by hand) and
        /// in its default one when it is 0 (matched by name). Their mates follow them to the new
        /// file's entities of the same name or place when mates are reattached, and are deleted
        /// otherwise.
        /// </summary>
        public bool ReplaceComponents2(string fileName, string configName, bool replaceAllInstance, int useConfigChoice, bool reAttachMates)
        {
            var chosen = Selected<Component2>().Where(item => Components.Contains(item)).ToList();
            var document = Resolve(fileName);
            if (chosen.Count == 0 || document == null) return false;
            if (replaceAllInstance) chosen = Components.Where(item => chosen.Any(other => string.Equals(other.Path, item.Path, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var component in chosen)
            {
                if (!reAttachMates)
                    foreach (var mate in MateFeatures().Where(item => ((Mate2)item.Specific).Entities.Any(entity => entity.Component == component)).ToList())
                        mate.Parent.Children.Remove(mate);
                component.Name2 = null; // so that its own old name is free for the new one
                component.Name2 = ComponentName(document.PathName);
                component.Doc = document;
                component.Path = document.PathName;
                component.ReferencedConfiguration = useConfigChoice != 1 || string.IsNullOrEmpty(configName) ? Component2.DefaultConfiguration : configName;
            }
            return true;
        }

        /// <summary>The bodies of the unsuppressed components in assembly space.</summary>
        internal IEnumerable<PlacedBody> PlacedBodies()
        {
            return Components.SelectMany(top => top.Placed(Transforms.Identity).Select(item => new PlacedBody(top, item.Leaf, item.Body, item.Transform)));
        }

        internal override IEnumerable<IList<double[]>> Wires()
        {
            return PlacedBodies().SelectMany(item => item.Body.Edges.Select(edge => (IList<double[]>)edge.Samples().Select(point => Transforms.Point(item.Transform, point)).ToList()));
        }

        internal override IDictionary<string, object> Save()
        {
            var record = base.Save();
            record["components"] = Components.Select(item => item.Save()).ToList();
            record["mates"] = MateFeatures().Select(item => ((Mate2)item.Specific).Save(item.Name)).ToList();
            return record;
        }

        internal override void Load(IDictionary<string, object> record)
        {
            base.Load(record);
            foreach (IDictionary<string, object> item in Record.List(record, "components")) Components.Add(Component2.Load(this, item));
            foreach (IDictionary<string, object> item in Record.List(record, "mates"))
            {
                var feature = AllFeatures().FirstOrDefault(candidate => candidate.Name == Record.String(item, "name"));
                if (feature != null) feature.Specific = Mate2.Load(this, item);
            }
        }
    }

    /// <summary>One instance of a saved part or assembly in an assembly.</summary>
    public partial class Component2
    {
        internal const string DefaultConfiguration = "Default";
        internal readonly AssemblyDoc Assembly;
        internal ModelDoc2 Doc;
        internal string Path;
        /// <summary>The transform: rotation rows (9), translation in metres (3), scale, three zeros.</summary>
        internal double[] Data = Transforms.Identity.ToArray();
        internal bool Fixed;
        /// <summary>0 suppressed, 1 lightweight, 2 resolved, 3 fully resolved.</summary>
        internal int State = 2;
        private readonly Dictionary<string, double[]> materials = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        internal Component2(AssemblyDoc assembly, ModelDoc2 document, string configuration)
        {
            Assembly = assembly;
            Doc = document;
            Path = document == null ? string.Empty : document.PathName;
            Name2 = assembly.ComponentName(Path);
            ReferencedConfiguration = string.IsNullOrEmpty(configuration) ? DefaultConfiguration : configuration;
            Visible = 1;
        }

        public bool ExcludeFromBOM { get; set; }
        public string Name2 { get; set; }
        public string ReferencedConfiguration { get; set; }
        public int Visible { get; set; }

        /// <summary>The colour and lighting values of the referenced configuration; the file's own until set.</summary>
        public object MaterialPropertyValues
        {
            get { return GetMaterialPropertyValues2(1, null); }
            set { SetMaterialPropertyValues2(value as double[], 1, null); }
        }

        /// <summary>A copy: changing it changes the component only when it is given back.</summary>
        public MathTransform Transform2
        {
            get { return new MathTransform { ArrayData = Data.ToArray() }; }
            set { Place(value); }
        }

        /// <summary>Takes the transform unless the component is fixed or the transform is not the 16 values.</summary>
        private bool Place(MathTransform transform)
        {
            var data = transform == null ? null : transform.ArrayData as double[];
            if (Fixed || data == null || data.Length != 16) return false;
            Data = data.ToArray();
            return true;
        }

        public bool SetTransformAndSolve2(MathTransform transform) { return Place(transform); }

        public Feature FeatureByName(string name)
        {
            return Doc == null ? null : Doc.AllFeatures().FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A plane feature or face of the component's document as an entity of the assembly; null for anything else.</summary>
        public object GetCorresponding(object entity)
        {
            string key = ComponentEntity.KeyOf(Doc, entity);
            return key == null ? null : new ComponentEntity(this, key);
        }

        public object GetMaterialPropertyValues2(int option, object configurations)
        {
            double[] values;
            return materials.TryGetValue(Configurations(option, configurations).FirstOrDefault() ?? string.Empty, out values) ? values : Doc == null ? null : Doc.MaterialPropertyValues;
        }

        public void SetMaterialPropertyValues2(double[] values, int option, object configurations)
        {
            foreach (var name in Configurations(option, configurations)) materials[name] = values;
        }

        /// <summary>The configurations an option names: the ones listed (option 3), else the referenced one.</summary>
        private IEnumerable<string> Configurations(int option, object configurations)
        {
            return option == 3 && configurations is IEnumerable ? ((IEnumerable)configurations).Cast<object>().Select(Convert.ToString) : new[] { ReferencedConfiguration ?? string.Empty };
        }

        /// <summary>The document, which a suppressed component does not load.</summary>
        public object GetModelDoc2() { return State == 0 ? null : Doc; }
        public string GetPathName() { return Path; }
        public bool IsSuppressed() { return State == 0; }
        public bool Select4(bool append, SelectData data, bool showPopup) { return Assembly.Select(this, append, data == null ? 0 : data.Mark); }

        /// <summary>Sets the state (see <see cref="State"/>); 0 when taken, 1 for a state there is not or a file that cannot be loaded.</summary>
        public int SetSuppression2(int state)
        {
            if (state < 0 || state > 3 || (state > 0 && Doc == null)) return 1;
            State = state;
            return 0;
        }

        /// <summary>The bodies of this component (and of its own components) placed by the outer transform.</summary>
        internal IEnumerable<PlacedBody> Placed(double[] outer)
        {
            if (State == 0 || Doc == null) return new PlacedBody[0];
            var transform = Transforms.Compose(outer, Data);
            var part = Doc as PartDoc;
            if (part != null) return part.Bodies.Select(body => new PlacedBody(this, this, body, transform));
            var assembly = Doc as AssemblyDoc;
            return assembly == null ? new PlacedBody[0] : assembly.Components.SelectMany(item => item.Placed(transform));
        }

        internal IDictionary<string, object> Save()
        {
            return new Dictionary<string, object>
            {
                { "name", Name2 }, { "path", Path }, { "configuration", ReferencedConfiguration }, { "transform", Data }, { "fixed", Fixed },
                { "state", State }, { "visible", Visible }, { "excluded", ExcludeFromBOM }, { "materials", materials.ToDictionary(item => item.Key, item => (object)item.Value) }
            };
        }

        internal static Component2 Load(AssemblyDoc assembly, IDictionary<string, object> record)
        {
            var component = new Component2(assembly, assembly.Resolve(Record.String(record, "path")), Record.String(record, "configuration"))
            {
                Name2 = Record.String(record, "name"),
                Path = Record.String(record, "path"),
                Data = Record.Doubles(record, "transform"),
                Fixed = Convert.ToBoolean(record["fixed"]),
                State = Record.Int(record, "state"),
                Visible = Record.Int(record, "visible"),
                ExcludeFromBOM = Convert.ToBoolean(record["excluded"])
            };
            foreach (var item in (IDictionary<string, object>)record["materials"]) component.materials[item.Key] = ((IEnumerable)item.Value).Cast<object>().Select(Convert.ToDouble).ToArray();
            return component;
        }
    }

    /// <summary>
    /// A component's plane feature or face seen from the assembly: selectable there, it knows its
    /// component and finds the entity again in the component's current document by its key (the
    /// feature's name, or the body and face numbers), so a replaced component's mates follow.
    /// </summary>
    internal sealed class ComponentEntity : IEntity
    {
        public ComponentEntity(Component2 component, string key) { Component = component; Key = key; }
        public Component2 Component { get; private set; }
        public string Key { get; private set; }

        public bool Select4(bool append, SelectData data) { return Component.Assembly.Select(this, append, data == null ? 0 : data.Mark); }

        internal static string KeyOf(ModelDoc2 doc, object entity)
        {
            var feature = entity as Feature;
            if (feature != null) return feature.Doc == doc && feature.Specific is RefPlane ? "feature:" + feature.Name : null;
            var part = doc as PartDoc;
            var face = entity as Face2;
            int body = part == null || face == null ? -1 : part.Bodies.FindIndex(item => item.Faces.Contains(face));
            return body < 0 ? null : "face:" + body + ":" + part.Bodies[body].Faces.IndexOf(face);
        }

        /// <summary>The plane feature or face the key names in the component's document; null when it has none.</summary>
        internal object Entity()
        {
            var parts = Key.Split(':');
            if (parts[0] == "feature") return Component.FeatureByName(Key.Substring(8));
            var part = Component.Doc as PartDoc;
            int body = int.Parse(parts[1]), face = int.Parse(parts[2]);
            return part != null && body < part.Bodies.Count && face < part.Bodies[body].Faces.Count ? part.Bodies[body].Faces[face] : null;
        }

        private Surface Surface() { var face = Entity() as Face2; return face == null ? null : face.Surface; }

        /// <summary>The plane in assembly space: origin and normal; null when the entity is not planar.</summary>
        internal double[][] Frame()
        {
            var feature = Entity() as Feature;
            var surface = Surface();
            var frame = feature != null && feature.Specific is RefPlane ? ((RefPlane)feature.Specific).Frame : surface != null && surface.IsPlane() ? surface.Frame : null;
            return frame == null ? null : new[] { Transforms.Point(Component.Data, frame.Origin), Transforms.Vector(Component.Data, frame.Normal) };
        }

        /// <summary>The cylinder's axis in assembly space: a point and the direction; null when the entity is not a cylinder.</summary>
        internal double[][] Axis()
        {
            var surface = Surface();
            if (surface == null || !surface.IsCylinder()) return null;
            return new[] { Transforms.Point(Component.Data, surface.Data.Take(3).ToArray()), Transforms.Vector(Component.Data, surface.Data.Skip(3).Take(3).ToArray()) };
        }
    }

    /// <summary>A mate's type (0 coincident, 1 concentric, 3 parallel, 5 distance, 10 gear), values and the two entities; it converts to its feature in the tree.</summary>
    public class Mate2
    {
        internal int Type, Align;
        internal bool Flip, LockRotation;
        internal double Distance, Numerator, Denominator;
        internal ComponentEntity[] Entities;
        internal Feature Feature;

        public static explicit operator Feature(Mate2 mate) { return mate.Feature; }

        internal IDictionary<string, object> Save(string name)
        {
            return new Dictionary<string, object>
            {
                { "name", name }, { "type", Type }, { "align", Align }, { "flip", Flip }, { "lock", LockRotation }, { "distance", Distance }, { "numerator", Numerator }, { "denominator", Denominator },
                { "entities", Entities.Select(item => new Dictionary<string, object> { { "component", item.Component.Name2 }, { "key", item.Key } }).ToList() }
            };
        }

        internal static Mate2 Load(AssemblyDoc assembly, IDictionary<string, object> record)
        {
            return new Mate2
            {
                Type = Record.Int(record, "type"), Align = Record.Int(record, "align"), Flip = Convert.ToBoolean(record["flip"]), LockRotation = Convert.ToBoolean(record["lock"]),
                Distance = Convert.ToDouble(record["distance"]), Numerator = Convert.ToDouble(record["numerator"]), Denominator = Convert.ToDouble(record["denominator"]),
                Entities = Record.List(record, "entities").Cast<IDictionary<string, object>>()
                    .Select(item => new ComponentEntity(assembly.Components.First(component => component.Name2 == Record.String(item, "component")), Record.String(item, "key"))).ToArray()
            };
        }
    }

    public class MathTransform { public object ArrayData { get; set; } }

    /// <summary>
    /// Transforms as the 16 values of MathTransform.ArrayData: a model point p is placed at
    /// R p scale + t, where R's rows are values 0-2, 3-5 and 6-8, t is values 9-11 and the scale
    /// value 12.
    /// </summary>
    internal static class Transforms
    {
        public static readonly double[] Identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

        public static double[] Vector(double[] data, double[] v)
        {
            return Enumerable.Range(0, 3).Select(row => data[row * 3] * v[0] + data[row * 3 + 1] * v[1] + data[row * 3 + 2] * v[2]).ToArray();
        }

        public static double[] Point(double[] data, double[] p) { return Geometry.Add(Geometry.Scale(Vector(data, p), data[12]), new[] { data[9], data[10], data[11] }); }

        /// <summary>The outer transform applied after the inner one.</summary>
        public static double[] Compose(double[] outer, double[] inner)
        {
            var columns = Enumerable.Range(0, 3).Select(column => Vector(outer, new[] { inner[column], inner[3 + column], inner[6 + column] })).ToList();
            var rotation = Enumerable.Range(0, 9).Select(index => columns[index % 3][index / 3]);
            return rotation.Concat(Point(outer, new[] { inner[9], inner[10], inner[11] })).Concat(new[] { outer[12] * inner[12], 0, 0, 0 }).ToArray();
        }
    }

    /// <summary>A body placed in assembly space, with the top-level component and the part component it belongs to.</summary>
    internal sealed class PlacedBody
    {
        public PlacedBody(Component2 top, Component2 leaf, Body2 body, double[] transform) { Top = top; Leaf = leaf; Body = body; Transform = transform; }
        public Component2 Top { get; private set; }
        public Component2 Leaf { get; private set; }
        public Body2 Body { get; private set; }
        public double[] Transform { get; private set; }
        public double[] Box { get { return Geometry.BoxOf(Body.Edges.SelectMany(edge => edge.Samples()).Select(point => Transforms.Point(Transform, point))); } }
    }

    public class Interference
    {
        public object Components { get; set; }
        public bool Ignore { get; set; }
        public bool IsFastener { get; set; }
        public bool IsPossibleInterference { get; set; }
        public double Volume { get; set; }
    }

    /// <summary>
    /// Interference of the components' bodies in assembly space, by their boxes: two bodies
    /// interfere where their boxes overlap, by the overlap's volume; boxes that only touch count
    /// when coincidence is treated as interference.
    /// </summary>
    public partial class InterferenceDetectionMgr
    {
        private readonly AssemblyDoc assembly;
        private List<Interference> found;

        internal InterferenceDetectionMgr(AssemblyDoc assembly) { this.assembly = assembly; }

        public bool IgnoreHiddenBodies { get; set; }
        public bool IncludeMultibodyPartInterferences { get; set; }
        public bool TreatCoincidenceAsInterference { get; set; }
        public bool TreatSubAssembliesAsComponents { get; set; }
        public void Done() { found = null; }
        public int GetInterferenceCount() { return Detect().Count; }
        public object GetInterferences() { return Detect().Cast<object>().ToArray(); }

        private List<Interference> Detect()
        {
            if (found != null) return found;
            found = new List<Interference>();
            var bodies = assembly.PlacedBodies().Where(item => !IgnoreHiddenBodies || item.Top.Visible != 0 && item.Leaf.Visible != 0).ToList();
            var boxes = bodies.Select(item => item.Box).ToList();
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    PlacedBody a = bodies[i], b = bodies[j];
                    // Parts of one sub-assembly treated as a component, and bodies of one part, are checked only when asked.
                    if (a.Top == b.Top && (a.Leaf != b.Leaf ? TreatSubAssembliesAsComponents : !IncludeMultibodyPartInterferences)) continue;
                    var overlap = Enumerable.Range(0, 3).Select(axis => Math.Min(boxes[i][axis + 3], boxes[j][axis + 3]) - Math.Max(boxes[i][axis], boxes[j][axis])).ToList();
                    if (overlap.Any(size => size < -Geometry.Tolerance)) continue;
                    bool touching = overlap.Any(size => size <= Geometry.Tolerance);
                    if (touching && !TreatCoincidenceAsInterference) continue;
                    var components = TreatSubAssembliesAsComponents ? new[] { a.Top, b.Top } : new[] { a.Leaf, b.Leaf };
                    found.Add(new Interference { Components = components.Distinct().Cast<object>().ToArray(), Volume = touching ? 0 : overlap.Aggregate(1.0, (product, size) => product * size) });
                }
            return found;
        }
    }
}
