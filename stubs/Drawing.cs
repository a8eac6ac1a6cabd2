// Stand-in for the CAD application's drawings (SolidWorks.Interop.sldworks): sheets, views,
// notes, tables and dimensions of a drawing document. A view projects the edges of the model it
// references (the open document of that file, else the file read once) onto its sheet, in
// sheet coordinates (metres); a section view keeps what lies behind its cutting plane, a detail
// view what lies inside its circle. The current sheet's edges are what previews and PDF/DXF
// exports of the drawing show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class DrawingDoc : ModelDoc2
    {
        internal readonly List<Sheet> Sheets = new List<Sheet>();
        internal Sheet Current;
        internal View ActiveView;
        private readonly Dictionary<string, ModelDoc2> models = new Dictionary<string, ModelDoc2>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A drawing is always seen from the front: its sheets lie in the x, y plane.</summary>
        internal DrawingDoc(SldWorks app) : base(app, 3) { ViewOrientation = 1; }

        /// <summary>The model a view references: the open document of that file, else the file read once.</summary>
        internal ModelDoc2 Model(string path)
        {
            ModelDoc2 model;
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            if (models.TryGetValue(path, out model)) return model;
            int errors = 0;
            model = App.IGetOpenDocumentByName2(path) ?? App.Load(path, ref errors);
            if (model != null) models[path] = model;
            return model;
        }

        private static string NextName(string prefix, IEnumerable<string> names)
        {
            var taken = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            int number = 1;
            while (taken.Contains(prefix + number)) number++;
            return prefix + number;
        }

        /// <summary>Makes a view active with its sketch open for sketching, or none.</summary>
        private void Focus(View view)
        {
            ActiveView = view;
            SketchManager.ActiveSketch = view == null ? null : view.Sketch;
        }

        public bool ActivateSheet(string name)
        {
            var sheet = Sheets.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (sheet == null) return false;
            Current = sheet;
            Focus(null);
            return true;
        }

        /// <summary>Activates a model view by name, on the current sheet first, and opens its sketch.</summary>
        public bool ActivateView(string name)
        {
            var view = Sheets.OrderBy(sheet => sheet == Current ? 0 : 1).SelectMany(sheet => sheet.Views)
                .FirstOrDefault(item => item.Type != 1 && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (view == null) return false;
            Current = view.Sheet;
            Focus(view);
            return true;
        }

        public bool Create1stAngleViews2(string modelName) { return StandardViews(modelName, true); }
        public bool Create3rdAngleViews2(string modelName) { return StandardViews(modelName, false); }

        /// <summary>
        /// Front, top and side views of the model on the current sheet, a gap apart: in first-angle
        /// projection the top view lies below the front view and the left view on its right; in
        /// third-angle projection the top view lies above it and the right view on its right.
        /// </summary>
        private bool StandardViews(string modelName, bool firstAngle)
        {
            const double gap = 0.02;
            var front = AddModelView(modelName, "*Front", Current == null ? 0 : Current.Width / 3, Current == null ? 0 : Current.Height / 2);
            if (front == null) return false;
            var top = AddModelView(modelName, "*Top", front.Position[0], 0);
            var side = AddModelView(modelName, firstAngle ? "*Left" : "*Right", 0, front.Position[1]);
            top.Position[1] = front.Position[1] + (firstAngle ? -1 : 1) * ((front.Size[1] + top.Size[1]) / 2 + gap);
            side.Position[0] = front.Position[0] + (front.Size[0] + side.Size[0]) / 2 + gap;
            return true;
        }

        /// <summary>A view of the model from one of its standard orientations, centred at x, y on the current sheet at the sheet's scale.</summary>
        private View AddModelView(string modelName, string orientation, double x, double y)
        {
            double[][] axes;
            if (Current == null || !View.Orientations.TryGetValue(orientation ?? string.Empty, out axes) || Model(modelName) == null) return null;
            var view = new View(this, Current, NextName("Drawing View", Sheets.SelectMany(sheet => sheet.Views).Select(item => item.Name)), 2)
            {
                ModelPath = Path.GetFullPath(modelName), ReferencedConfiguration = "Default", Right = axes[0], Up = axes[1],
                Position = new[] { x, y }, ScaleRatio = (double[])Current.Scale.Clone()
            };
            view.Center = view.Middle();
            Current.Views.Add(view);
            return view;
        }

        public View CreateDrawViewFromModelView3(string modelName, string viewName, double x, double y, double z) { return AddModelView(modelName, viewName, x, y); }

        /// <summary>
        /// A section of the active view along the last line sketched in it: the section view looks
        /// along the line's normal in the sheet, keeping what lies behind the cutting plane (no
        /// deeper than depth when depth is positive), at the parent's scale.
        /// </summary>
        public View CreateSectionViewAt5(double x, double y, double z, string label, int options, object excludedComponents, double depth)
        {
            var parent = ActiveView;
            var line = parent == null ? null : parent.Sketch.Segments.LastOrDefault(item => item.Kind == "line");
            Focus(null);
            if (line == null) return null;
            double[] start = parent.ToModel(line.Start), direction = Geometry.Subtract(parent.ToModel(line.End), start);
            if (Geometry.Length(direction) <= 0) return null;
            direction = Geometry.Unit(direction);
            var section = parent.Derived("Section View " + label + "-" + label, 3, x, y);
            section.Right = direction;
            section.Up = Geometry.Scale(parent.Axis, -1);
            section.CutOrigin = start;
            section.CutNormal = Geometry.Cross(direction, parent.Axis);
            section.Depth = depth;
            section.Radius = 0;
            section.Center = section.Middle();
            parent.Sheet.Views.Add(section);
            return section;
        }

        /// <summary>A detail of the active view inside the last circle sketched in it, at the given scale, with the circle drawn unless noOutline.</summary>
        public object CreateDetailViewAt4(double x, double y, double z, int style, double scale1, double scale2, string label, int showType, bool fullOutline, bool jaggedOutline, bool noOutline, int shapeType)
        {
            var parent = ActiveView;
            var circle = parent == null ? null : parent.Sketch.Segments.LastOrDefault(item => item.Kind == "circle");
            Focus(null);
            if (circle == null || scale1 <= 0 || scale2 <= 0) return null;
            var detail = parent.Derived("Detail View " + label, 4, x, y);
            detail.Center = parent.FromSheet(circle.Data[0], circle.Data[1]);
            detail.Radius = circle.Data[2] / parent.Scale;
            detail.ScaleRatio = new[] { scale1, scale2 };
            detail.Outlined = !noOutline;
            parent.Sheet.Views.Add(detail);
            return detail;
        }

        /// <summary>Views are drawn from their models when asked, so a rebuild reads the models again.</summary>
        public void ForceRebuild() { models.Clear(); }

        public object GetCurrentSheet() { return Current; }
        public object GetSheetNames() { return Sheets.Select(sheet => sheet.Name).ToArray(); }
        public View IGetFirstView() { return Current == null ? null : Current.Views[0]; }

        /// <summary>
        /// Brings the models' display dimensions into views that see their sketch plane face-on and
        /// hold their middle: every model view of the current sheet when allViews, else the active
        /// view or the first model view. A dimension goes into one view of its model only, unless
        /// duplicates are asked for; dimensions of hidden features only when asked for. Returns the
        /// annotations placed.
        /// </summary>
        public object InsertModelAnnotations3(int option, int types, bool allViews, bool duplicateDimensions, bool hiddenFeatureDimensions, bool usePlacementInSketch)
        {
            if (Current == null) return null;
            var modelViews = Current.Views.Where(view => view.Type != 1).ToList();
            var targets = allViews ? modelViews : ActiveView != null ? new List<View> { ActiveView } : modelViews.Take(1).ToList();
            var placed = new List<object>();
            foreach (var view in targets)
            {
                var model = Model(view.ModelPath);
                if (model == null) continue;
                foreach (var dimension in model.AllFeatures().Where(feature => hiddenFeatureDimensions || !feature.Hidden).SelectMany(feature => feature.DisplayDimensions))
                {
                    var frame = dimension.Segment.Sketch.Frame;
                    var samples = dimension.Segment.Samples();
                    var middle = samples[samples.Count / 2];
                    var point = frame.At(middle[0], middle[1], 0);
                    if (Math.Abs(Geometry.Dot(frame.Normal, view.Axis)) < 0.999 || !view.Keeps(point)) continue;
                    if (Current.Views.Any(other => (duplicateDimensions ? other == view : other.ModelPath == view.ModelPath) && other.Dimensions.Any(item => item.Name == dimension.Name))) continue;
                    var shown = new DisplayDimension(this, view, dimension.Name, view.ToSheet(view.Uv(point)));
                    view.Dimensions.Add(shown);
                    placed.Add(shown.Annotation);
                }
            }
            return placed.ToArray();
        }

        /// <summary>Adds a sheet and makes it current: a paper size from the code (6 A4, 8 A3, 9 A2, 10 A1, 11 A0, landscape), else width by height.</summary>
        public bool NewSheet4(string name, int paperSize, int templateIn, double scale1, double scale2, bool firstAngle, string templateName, double width, double height, string propertyViewName, double zoneLeftMargin, double zoneRightMargin, double zoneTopMargin, double zoneBottomMargin, int zoneRow, int zoneColumn)
        {
            double[] size;
            if (!Sheet.PaperSizes.TryGetValue(paperSize, out size)) size = new[] { width, height };
            if (string.IsNullOrEmpty(name)) name = NextName("Sheet", Sheets.Select(sheet => sheet.Name));
            if (size[0] <= 0 || size[1] <= 0 || scale1 <= 0 || scale2 <= 0 || Sheets.Any(sheet => string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
            Current = new Sheet(this, name) { PaperSize = paperSize, Width = size[0], Height = size[1], Scale = new[] { scale1, scale2 }, FirstAngle = firstAngle, TemplateName = templateName ?? string.Empty };
            Sheets.Add(Current);
            Focus(null);
            return true;
        }

        /// <summary>The current sheet's border, view outlines, projected model edges, sketches and table grids, at z = 0.</summary>
        internal override IEnumerable<IList<double[]>> Wires()
        {
            if (Current == null) return Enumerable.Empty<IList<double[]>>();
            return Current.Views.SelectMany(view => view.Wires()).Select(line => (IList<double[]>)line.Select(point => new[] { point[0], point[1], 0.0 }).ToList());
        }

        internal override IDictionary<string, object> Save()
        {
            var record = base.Save();
            record["sheets"] = Sheets.Select(sheet => sheet.Save()).ToList();
            return record;
        }

        internal override void Load(IDictionary<string, object> record)
        {
            base.Load(record);
            foreach (var item in Record.List(record, "sheets")) Sheets.Add(Sheet.Load(this, (IDictionary<string, object>)item));
            Current = Sheets.FirstOrDefault();
        }

        internal static double Number(IDictionary<string, object> record, string key) { object value; return record.TryGetValue(key, out value) ? Convert.ToDouble(value) : 0; }
    }

    /// <summary>A drawing sheet: paper size and scale, its format (template) file, the sheet view first and then its model views.</summary>
    public partial class Sheet
    {
        internal static readonly Dictionary<int, double[]> PaperSizes = new Dictionary<int, double[]>
        {
            { 6, new[] { 0.297, 0.21 } }, { 8, new[] { 0.42, 0.297 } }, { 9, new[] { 0.594, 0.42 } }, { 10, new[] { 0.841, 0.594 } }, { 11, new[] { 1.189, 0.841 } }
        };
        internal readonly string Name;
        internal int PaperSize;
        internal double Width;
        internal double Height;
        internal double[] Scale = { 1, 1 };
        internal bool FirstAngle;
        internal string TemplateName = string.Empty;
        internal readonly List<View> Views = new List<View>();

        internal Sheet(DrawingDoc doc, string name) { Name = name; Views.Add(new View(doc, this, name, 1)); }

        public string GetTemplateName() { return TemplateName; }
        public void SetTemplateName(string name) { TemplateName = name ?? string.Empty; }
        /// <summary>0 when the format file named exists, 1 when it does not.</summary>
        public int ReloadTemplate(bool keepModifications) { return File.Exists(TemplateName) ? 0 : 1; }
        public object GetViews() { return Views.Where(view => view.Type != 1).Cast<object>().ToArray(); }

        internal IDictionary<string, object> Save()
        {
            return new Dictionary<string, object>
            {
                { "name", Name }, { "paperSize", PaperSize }, { "size", new[] { Width, Height } }, { "scale", Scale },
                { "firstAngle", FirstAngle }, { "template", TemplateName }, { "views", Views.Select(view => view.Save()).ToList() }
            };
        }

        internal static Sheet Load(DrawingDoc doc, IDictionary<string, object> record)
        {
            var size = Record.Doubles(record, "size");
            var sheet = new Sheet(doc, Record.String(record, "name"))
            {
                PaperSize = Record.Int(record, "paperSize"), Width = size[0], Height = size[1], Scale = Record.Doubles(record, "scale") ?? new double[] { 1, 1 },
                FirstAngle = record.ContainsKey("firstAngle") && Convert.ToBoolean(record["firstAngle"]), TemplateName = Record.String(record, "template") ?? string.Empty
            };
            var views = Record.List(record, "views").Select(item => View.Load(doc, sheet, (IDictionary<string, object>)item)).ToList();
            if (views.Any(view => view.Type == 1)) sheet.Views.Clear();
            sheet.Views.AddRange(views);
            return sheet;
        }
    }

    /// <summary>
    /// A view on a sheet. Type 1 is the sheet itself; 2 a model view, 3 a section, 4 a detail (the
    /// stand-in's numbers). A view maps model point p to u = p.Right, v = p.Up, and (u, v) to the
    /// sheet at Position + scale * ((u, v) - Center).
    /// </summary>
    public partial class View
    {
        /// <summary>The standard orientations: the model directions to the right and up on the sheet.</summary>
        internal static readonly Dictionary<string, double[][]> Orientations = new Dictionary<string, double[][]>(StringComparer.OrdinalIgnoreCase)
        {
            { "*Front", new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 } } },
            { "*Back", new[] { new double[] { -1, 0, 0 }, new double[] { 0, 1, 0 } } },
            { "*Top", new[] { new double[] { 1, 0, 0 }, new double[] { 0, 0, -1 } } },
            { "*Bottom", new[] { new double[] { 1, 0, 0 }, new double[] { 0, 0, 1 } } },
            { "*Left", new[] { new double[] { 0, 0, 1 }, new double[] { 0, 1, 0 } } },
            { "*Right", new[] { new double[] { 0, 0, -1 }, new double[] { 0, 1, 0 } } },
            { "*Isometric", new[] { new[] { 0.7071, 0, -0.7071 }, new[] { -0.4082, 0.8165, -0.4082 } } }
        };

        internal readonly DrawingDoc Doc;
        internal readonly Sheet Sheet;
        internal readonly string Name;
        private readonly int type;
        internal string ModelPath = string.Empty;
        internal double[] Right;
        internal double[] Up;
        internal double[] Center = { 0, 0 };
        internal double[] Position = { 0, 0 };
        internal double[] CutOrigin;
        internal double[] CutNormal;
        internal double Depth;
        internal double Radius;
        internal bool Outlined;
        internal readonly List<Note> Notes = new List<Note>();
        internal readonly List<DisplayDimension> Dimensions = new List<DisplayDimension>();
        internal readonly List<TableAnnotation> Tables = new List<TableAnnotation>();
        private Sketch sketch;

        internal View(DrawingDoc doc, Sheet sheet, string name, int type)
        {
            Doc = doc;
            Sheet = sheet;
            Name = name;
            this.type = type;
            ScaleRatio = new double[] { 1, 1 };
        }

        public int Type { get { return type; } }
        public string ReferencedConfiguration { get; set; }
        public double[] ScaleRatio { get; set; }
        internal double Scale { get { return ScaleRatio[0] / ScaleRatio[1]; } }
        /// <summary>The direction towards the viewer.</summary>
        internal double[] Axis { get { return Geometry.Cross(Right, Up); } }
        /// <summary>The view's own sketch, in sheet coordinates.</summary>
        internal Sketch Sketch
        {
            get
            {
                if (sketch == null) { sketch = new Sketch(Frame.Front); sketch.Feature = new Feature(Doc, Name, "ProfileFeature", sketch); }
                return sketch;
            }
        }

        public string GetName2() { return Name; }
        public string GetReferencedModelName() { return ModelPath; }
        public object GetNotes() { return Notes.Cast<object>().ToArray(); }
        public object GetDisplayDimensions() { return Dimensions.Cast<object>().ToArray(); }
        public object GetTableAnnotations() { return Tables.Cast<object>().ToArray(); }
        public View IGetNextView() { int index = Sheet.Views.IndexOf(this); return index + 1 < Sheet.Views.Count ? Sheet.Views[index + 1] : null; }

        /// <summary>The sheet for the sheet view; else the box of what the view draws, or its position when it draws nothing: x and y min, then max.</summary>
        public object GetOutline()
        {
            if (type == 1) return new[] { 0, 0, Sheet.Width, Sheet.Height };
            var points = Drawn().SelectMany(line => line).DefaultIfEmpty(Position).ToList();
            return new[] { points.Min(p => p[0]), points.Min(p => p[1]), points.Max(p => p[0]), points.Max(p => p[1]) };
        }
        internal double[] Size { get { var outline = (double[])GetOutline(); return new[] { outline[2] - outline[0], outline[3] - outline[1] }; } }

        internal double[] Uv(double[] point) { return new[] { Geometry.Dot(point, Right), Geometry.Dot(point, Up) }; }
        internal double[] ToSheet(double[] uv) { return new[] { Position[0] + Scale * (uv[0] - Center[0]), Position[1] + Scale * (uv[1] - Center[1]) }; }
        internal double[] FromSheet(double x, double y) { return new[] { Center[0] + (x - Position[0]) / Scale, Center[1] + (y - Position[1]) / Scale }; }
        internal double[] ToModel(double[] sheetPoint) { var uv = FromSheet(sheetPoint[0], sheetPoint[1]); return Geometry.Add(Geometry.Scale(Right, uv[0]), Geometry.Scale(Up, uv[1])); }

        /// <summary>Whether a model point is shown: behind the cutting plane of a section, inside the circle of a detail.</summary>
        internal bool Keeps(double[] point)
        {
            if (CutNormal != null)
            {
                double height = Geometry.Dot(Geometry.Subtract(point, CutOrigin), CutNormal);
                if (height < -1e-9 || Depth > 0 && height > Depth + 1e-9) return false;
            }
            if (Radius <= 0) return true;
            var uv = Uv(point);
            return Math.Pow(uv[0] - Center[0], 2) + Math.Pow(uv[1] - Center[1], 2) <= Radius * Radius * (1 + 1e-9);
        }

        /// <summary>The model's edges in view coordinates, cut to what the view keeps.</summary>
        internal IEnumerable<List<double[]>> Projected()
        {
            var model = Doc.Model(ModelPath);
            if (model == null || Right == null) return Enumerable.Empty<List<double[]>>();
            return model.Wires().SelectMany(wire => CutNormal == null && Radius <= 0 ? new[] { wire.ToList() } : Clip(wire, Keeps)).Select(wire => wire.Select(Uv).ToList());
        }

        /// <summary>The parts of a polyline that the test keeps, each piece ending where a segment crosses the boundary (found by halving).</summary>
        private static IEnumerable<List<double[]>> Clip(IList<double[]> wire, Func<double[], bool> keeps)
        {
            Func<double[], double[], double, double[]> between = (a, b, t) => Geometry.Add(a, Geometry.Scale(Geometry.Subtract(b, a), t));
            var points = wire.Take(1).ToList();
            for (int i = 1; i < wire.Count; i++)
                for (int step = 1; step <= 16; step++) points.Add(between(wire[i - 1], wire[i], step / 16.0));
            var piece = new List<double[]>();
            bool keptBefore = false;
            for (int i = 0; i < points.Count; i++)
            {
                bool kept = keeps(points[i]);
                if (i > 0 && kept != keptBefore)
                {
                    double[] a = points[i - 1], b = points[i];
                    for (int halving = 0; halving < 40; halving++) { var middle = between(a, b, 0.5); if (keeps(middle) == keptBefore) a = middle; else b = middle; }
                    piece.Add(keptBefore ? a : b);
                    if (keptBefore) { if (piece.Count > 1) yield return piece; piece = new List<double[]>(); }
                }
                if (kept) piece.Add(points[i]);
                keptBefore = kept;
            }
            if (piece.Count > 1) yield return piece;
        }

        /// <summary>The centre of the view's projected edges, in view coordinates.</summary>
        internal double[] Middle()
        {
            var points = Projected().SelectMany(line => line).ToList();
            return points.Count == 0 ? new double[] { 0, 0 } : new[] { (points.Min(p => p[0]) + points.Max(p => p[0])) / 2, (points.Min(p => p[1]) + points.Max(p => p[1])) / 2 };
        }

        /// <summary>The model's edges on the sheet, and a detail's circle when it is outlined.</summary>
        internal IEnumerable<List<double[]>> Drawn()
        {
            var lines = Projected().Select(line => line.Select(ToSheet).ToList());
            if (Radius <= 0 || !Outlined) return lines;
            double r = Radius * Scale;
            return lines.Concat(new[] { Enumerable.Range(0, 65).Select(i => new[] { Position[0] + r * Math.Cos(Math.PI * i / 32), Position[1] + r * Math.Sin(Math.PI * i / 32) }).ToList() });
        }

        internal IEnumerable<List<double[]>> Wires()
        {
            var o = (double[])GetOutline();
            var wires = new List<List<double[]>> { new List<double[]> { new[] { o[0], o[1] }, new[] { o[2], o[1] }, new[] { o[2], o[3] }, new[] { o[0], o[3] }, new[] { o[0], o[1] } } };
            if (type != 1) wires.AddRange(Drawn());
            if (sketch != null) wires.AddRange(sketch.Segments.Select(segment => segment.Samples().ToList()));
            wires.AddRange(Tables.SelectMany(table => table.Grid()));
            return wires;
        }

        /// <summary>A view derived from this one (section, detail): same model, orientation, cut and scale.</summary>
        internal View Derived(string name, int kind, double x, double y)
        {
            return new View(Doc, Sheet, name, kind)
            {
                ModelPath = ModelPath, ReferencedConfiguration = ReferencedConfiguration, Right = Right, Up = Up, Center = Center,
                Position = new[] { x, y }, ScaleRatio = (double[])ScaleRatio.Clone(), CutOrigin = CutOrigin, CutNormal = CutNormal, Depth = Depth, Radius = Radius, Outlined = Outlined
            };
        }

        /// <summary>
        /// A bill of materials of the view's assembly at x, y (its top left corner): a header row,
        /// then one row per file and configuration with its quantity, leaving out components that
        /// are excluded from it or suppressed. Type 1 lists the top-level components, 2 the parts
        /// only, 3 every component. Null when the view shows no assembly or the table template is
        /// missing.
        /// </summary>
        public BomTableAnnotation InsertBomTable4(bool useAnchorPoint, double x, double y, int anchorType, int bomType, string configuration, string tableTemplate, bool hidden, int indexType, bool detailedCutList)
        {
            var assembly = Doc.Model(ModelPath) as AssemblyDoc;
            if (assembly == null || !File.Exists(tableTemplate)) return null;
            var components = (assembly.GetComponents(bomType == 1) as object[] ?? new object[0]).OfType<Component2>()
                .Where(component => !component.ExcludeFromBOM && !component.IsSuppressed()
                    && (bomType != 2 || string.Equals(Path.GetExtension(component.GetPathName()), ".sldprt", StringComparison.OrdinalIgnoreCase)));
            var table = new BomTableAnnotation { Position = new[] { x, y } };
            // The table template's last line names the four columns.
            table.Rows.Add(File.ReadAllLines(tableTemplate).Last(line => line.Trim().Length > 0).Split(','));
            foreach (var group in components.GroupBy(component => Path.GetFileNameWithoutExtension(component.GetPathName()) + "\n" + component.ReferencedConfiguration))
                table.Rows.Add(new[] { table.Rows.Count.ToString() }.Concat(group.Key.Split('\n')).Concat(new[] { group.Count().ToString() }).ToArray());
            Tables.Add(table);
            return table;
        }

        /// <summary>The table InsertBomTable4 makes; the stand-in's table does not model dissolving part-level rows or displaying as one item.</summary>
        public BomTableAnnotation InsertBomTable6(bool useAnchorPoint, double x, double y, int anchorType, int bomType, string configuration, string tableTemplate, bool hidden, int indexType, bool detailedCutList, bool dissolvePartLevelRows, bool displayAsOneItem)
        {
            return InsertBomTable4(useAnchorPoint, x, y, anchorType, bomType, configuration, tableTemplate, hidden, indexType, detailedCutList);
        }

        internal IDictionary<string, object> Save()
        {
            var record = new Dictionary<string, object>
            {
                { "name", Name }, { "type", type }, { "model", ModelPath }, { "configuration", ReferencedConfiguration }, { "scale", ScaleRatio },
                { "center", Center }, { "position", Position }, { "depth", Depth }, { "radius", Radius }, { "outlined", Outlined },
                { "notes", Notes.Select(note => new Dictionary<string, object> { { "text", note.Text }, { "position", note.Annotation.Position } }).ToList() },
                { "dimensions", Dimensions.Select(item => new Dictionary<string, object> { { "name", item.Name }, { "position", item.Annotation.Position } }).ToList() },
                { "tables", Tables.Select(table => new Dictionary<string, object> { { "rows", table.Rows }, { "position", table.Position } }).ToList() }
            };
            if (Right != null) { record["right"] = Right; record["up"] = Up; }
            if (CutNormal != null) { record["cutOrigin"] = CutOrigin; record["cutNormal"] = CutNormal; }
            if (sketch != null) record["sketch"] = sketch.Save();
            return record;
        }

        internal static View Load(DrawingDoc doc, Sheet sheet, IDictionary<string, object> record)
        {
            var view = new View(doc, sheet, Record.String(record, "name"), Record.Int(record, "type"))
            {
                ModelPath = Record.String(record, "model") ?? string.Empty, ReferencedConfiguration = Record.String(record, "configuration"),
                ScaleRatio = Record.Doubles(record, "scale"), Center = Record.Doubles(record, "center"), Position = Record.Doubles(record, "position"),
                Depth = DrawingDoc.Number(record, "depth"), Radius = DrawingDoc.Number(record, "radius"), Outlined = record.ContainsKey("outlined") && Convert.ToBoolean(record["outlined"]),
                Right = Record.Doubles(record, "right"), Up = Record.Doubles(record, "up"), CutOrigin = Record.Doubles(record, "cutOrigin"), CutNormal = Record.Doubles(record, "cutNormal")
            };
            foreach (IDictionary<string, object> item in Record.List(record, "notes"))
                view.Notes.Add(new Note(doc, view, Record.String(item, "text"), Record.Doubles(item, "position")));
            foreach (IDictionary<string, object> item in Record.List(record, "dimensions"))
                view.Dimensions.Add(new DisplayDimension(doc, view, Record.String(item, "name"), Record.Doubles(item, "position")));
            foreach (IDictionary<string, object> item in Record.List(record, "tables"))
            {
                var table = new BomTableAnnotation { Position = Record.Doubles(item, "position") };
                table.Rows.AddRange(Record.List(item, "rows").Select(row => ((System.Collections.IEnumerable)row).Cast<object>().Select(Convert.ToString).ToArray()));
                view.Tables.Add(table);
            }
            if (record.ContainsKey("sketch"))
            {
                var feature = new Feature(doc, view.Name, "ProfileFeature", null);
                view.sketch = Sketch.Load(feature, (IDictionary<string, object>)record["sketch"]);
                feature.Specific = view.sketch;
            }
            return view;
        }
    }

    public partial class Note
    {
        internal readonly string Text;
        internal readonly Annotation Annotation;
        internal Note(DrawingDoc doc, View view, string text, double[] position) { Text = text; Annotation = new Annotation(doc, view, this, position); }
        public object GetAnnotation() { return Annotation; }
    }

    /// <summary>The placement of a note or dimension on the sheet, which the drawing can select.</summary>
    public partial class Annotation
    {
        internal readonly DrawingDoc Doc;
        internal readonly View View;
        internal readonly object Owner;
        internal double[] Position;
        internal Annotation(DrawingDoc doc, View view, object owner, double[] position) { Doc = doc; View = view; Owner = owner; Position = position; }

        public bool Select2(bool append, int mark) { return Doc.Select(this, append, mark); }
        public bool SetPosition2(double x, double y, double z) { Position = new[] { x, y }; return true; }
    }

    /// <summary>A table on the sheet: its rows (the header first) below its top left corner.</summary>
    public partial class TableAnnotation
    {
        internal readonly List<string[]> Rows = new List<string[]>();
        internal double[] Position;
        public int RowCount { get { return Rows.Count; } }

        /// <summary>The grid lines: rows 8 mm high, columns 30 mm wide.</summary>
        internal IEnumerable<List<double[]>> Grid()
        {
            double x = Position[0], y = Position[1], width = 0.03 * Rows[0].Length, height = 0.008 * Rows.Count;
            return Enumerable.Range(0, Rows.Count + 1).Select(row => new List<double[]> { new[] { x, y - 0.008 * row }, new[] { x + width, y - 0.008 * row } })
                .Concat(Enumerable.Range(0, Rows[0].Length + 1).Select(column => new List<double[]> { new[] { x + 0.03 * column, y }, new[] { x + 0.03 * column, y - height } }));
        }
    }
    public partial class BomTableAnnotation : TableAnnotation { }

    public interface IExportPdfData
    {
        bool ViewPdfAfterSaving { get; set; }
        bool SetSheets(int which, string[] sheets);
    }

    /// <summary>PDF export settings.</summary>
    internal sealed class ExportPdfData : IExportPdfData
    {
        public bool ViewPdfAfterSaving { get; set; }
        /// <summary>Which sheets to export; 3, an explicit list, needs at least one name.</summary>
        public bool SetSheets(int which, string[] sheets) { return which != 3 || sheets != null && sheets.Length > 0; }
    }

    /// <summary>A dimension shown in a drawing view: the model dimension's name and its place on the sheet.</summary>
    public partial class DisplayDimension
    {
        internal readonly Annotation Annotation;
        internal DisplayDimension(DrawingDoc doc, View view, string name, double[] position) { fixedName = name; Annotation = new Annotation(doc, view, this, position); }
        public object GetAnnotation() { return Annotation; }
    }

    public partial class ModelDoc2
    {
        /// <summary>A note in a drawing's active view, else on its current sheet; other documents take none.</summary>
        public object InsertNote(string text)
        {
            var drawing = this as DrawingDoc;
            var view = drawing == null ? null : drawing.ActiveView ?? (drawing.Current == null ? null : drawing.Current.Views[0]);
            if (view == null) return null;
            var note = new Note(drawing, view, text, new double[2]);
            view.Notes.Add(note);
            return note;
        }
    }

    public partial class ModelDocExtension
    {
        /// <summary>
        /// Arranges the selected dimensions of a drawing, in order of height: 0 stacks them a gap
        /// apart above their view, 1 spaces them a gap apart upwards from the lowest, 2 puts them on
        /// one line at their mean height, 3 staggers every other one a gap higher, 4 to 7 align
        /// their text with the top, bottom, left or right one. False when none is selected or the
        /// mode is unknown.
        /// </summary>
        public bool AlignDimensions(int arrangement, double gap)
        {
            var selected = Doc.Selected<Annotation>().Where(item => item.Owner is DisplayDimension).OrderBy(item => item.Position[1]).ThenBy(item => item.Position[0]).ToList();
            if (selected.Count == 0 || arrangement < 0 || arrangement > 7) return false;
            double bottom = selected.Min(item => item.Position[1]), top = selected.Max(item => item.Position[1]);
            double left = selected.Min(item => item.Position[0]), right = selected.Max(item => item.Position[0]), mean = selected.Average(item => item.Position[1]);
            for (int i = 0; i < selected.Count; i++)
            {
                var position = selected[i].Position;
                if (arrangement == 0) position[1] = ((double[])selected[i].View.GetOutline())[3] + (i + 1) * gap;
                else if (arrangement == 1) position[1] = bottom + i * gap;
                else if (arrangement == 2) position[1] = mean;
                else if (arrangement == 3) position[1] = bottom + i % 2 * gap;
                else if (arrangement == 4) position[1] = top;
                else if (arrangement == 5) position[1] = bottom;
                else position[0] = arrangement == 6 ? left : right;
            }
            return true;
        }

        /// <summary>Nothing to do: a drawing's preview always shows its whole current sheet.</summary>
        public void ViewZoomToSheet() { }
    }

    public partial class SldWorks { public object GetExportFileData(int fileType) { return fileType == 1 ? new ExportPdfData() : null; } }
}
