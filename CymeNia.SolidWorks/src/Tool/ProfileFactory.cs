/*
 * Draws a named 2D profile type in a new sketch, closes the sketch and leaves it selected, ready
 * for a following solid or revolve feature. Create records the feature keys first, opens the
 * sketch, and lets CreateInsideSketch draw the geometry. While the sketch is still open, it can
 * auto-dimension it and add a revolve centerline. After the sketch closes, Create finds the one
 * new sketch feature by comparing against the recorded keys, then selects either the primary
 * segment or the sketch feature with its axis. A ProfileSelection carries the result and the
 * checks made along the way to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CymeNia.SolidWorks.Tool {
    internal static class ProfileFactory {
        /// <summary>
        /// Any failure throws, and the finally block leaves no sketch open. A successful return
        /// means the selection is ready for the next feature call.
        /// </summary>
        public static ProfileSelection Create(global::SolidWorks.Interop.sldworks.ModelDoc2 model, Arguments args, bool requireClosed, bool addRevolveAxis) {
            // Taken before the sketch opens, so the sketch this call creates is the only new
            // ProfileFeature that FindNewSketchFeature can find.
            var before = FeatureKeys(model);
            // Spelling is normalized before dispatch: " Corner_Rectangle " becomes
            // "corner-rectangle". The camelCase key supplies the default for the snake_case key,
            // and the same pattern is used for every argument.
            string type = args.String("profile_type", args.String("profileType", "center-rectangle"))
                .Trim().ToLowerInvariant().Replace('_', '-');
            // First InsertSketch(true) opens a sketch; the second call further down closes it, and
            // on an exit path between them that throws, the finally block closes it.
            model.SketchManager.InsertSketch(true);
            try {
                // This may return null when the SketchManager call returns nothing usable. The
                // fallback below then takes a segment from the active sketch.
                var primary = CreateInsideSketch(model, args, type);
                global::SolidWorks.Interop.sldworks.SketchSegment axis = null;
                // Whether the profile is closed comes from the type name and the close_profile
                // flag, not from checking the drawn geometry.
                bool closed = IsClosedType(type, args);
                // Checked after geometry is drawn, so an open profile rejected here still leaves its
                // entities in the sketch.
                if (requireClosed && !closed) {
                    throw new ArgumentException("profile_type " + type + " is open and cannot create a solid feature.");
                }
                bool autoDimension = args.Boolean("auto_dimension", args.Boolean("autoDimension", false));
                int? autoDimensionStatus = null;
                int autoDimensionSelected = 0;
                if (autoDimension) {
                    var autoDimensionResult = AutoDimensionActiveSketch(model);
                    autoDimensionStatus = autoDimensionResult.StatusCode;
                    autoDimensionSelected = autoDimensionResult.SelectedCount;
                    // A nonzero status throws while the sketch is still open. The finally block
                    // then closes it.
                    if (autoDimensionResult.StatusCode != 0) {
                        throw new InvalidOperationException("ISketch.AutoDimension2 rejected the sketch; status=" +
                            autoDimensionResult.StatusCode + ", selected=" + autoDimensionResult.SelectedCount + ".");
                    }
                }
                // By default the centerline runs vertically from (0, -50) to (0, 50) through Mm.
                // It is drawn in the same open sketch, so it belongs to the sketch feature that is
                // selected below.
                if (addRevolveAxis) {
                    double ax1 = Mm(args.Double("axis_x1_mm", args.Double("axisX1Mm", 0)));
                    double ay1 = Mm(args.Double("axis_y1_mm", args.Double("axisY1Mm", -50)));
                    double ax2 = Mm(args.Double("axis_x2_mm", args.Double("axisX2Mm", 0)));
                    double ay2 = Mm(args.Double("axis_y2_mm", args.Double("axisY2Mm", 50)));
                    axis = model.SketchManager.CreateCenterLine(ax1, ay1, 0, ax2, ay2, 0);
                    if (axis == null) throw new InvalidOperationException("Revolve centerline creation failed.");
                }
                // Fallback for types whose creator returned null: take the first segment the
                // active sketch reports, if there is one.
                if (primary == null) {
                    var active = model.SketchManager.ActiveSketch;
                    var segments = (active == null ? null : active.GetSketchSegments()) as object[];
                    primary = segments == null || segments.Length == 0 ? null : segments[0] as global::SolidWorks.Interop.sldworks.SketchSegment;
                }
                if (primary == null) throw new InvalidOperationException("No sketch segment was captured.");
                model.SketchManager.InsertSketch(true);
                // The selection is cleared and checked for emptiness. A missing selection manager
                // gives -1, which also throws, so every returned ProfileSelection has a count of
                // 0.
                model.ClearSelection2(true);
                var selMgr = model.SelectionManager as global::SolidWorks.Interop.sldworks.SelectionMgr;
                int selectionCount = selMgr == null ? -1 : selMgr.GetSelectedObjectCount2(-1);
                if (selectionCount != 0) throw new InvalidOperationException("Selection set was not empty after sketch exit.");
                var sketchFeature = FindNewSketchFeature(model, before);
                bool axisSelected = false;
                if (addRevolveAxis) {
                    // For a revolve, the sketch feature replaces any selection. The centerline is
                    // then appended with mark 16. Otherwise only the primary segment is selected.
                    if (!sketchFeature.Select2(false, 0)) throw new InvalidOperationException("Revolve sketch-feature selection failed.");
                    axisSelected = axis.Select3(true, 16, null);
                    if (!axisSelected) throw new InvalidOperationException("Revolve axis selection with mark 16 failed.");
                } else if (!primary.Select2(false, 0)) {
                    throw new InvalidOperationException("Captured sketch segment selection failed.");
                }
                // Counted on the closed sketch feature. A successful AutoDimension2 status that
                // still produced no dimensions is treated as a failure.
                int displayDimensionCount = CountDisplayDimensions(sketchFeature);
                if (autoDimension && displayDimensionCount == 0) {
                    throw new InvalidOperationException("AutoDimension2 returned success but the sketch has no display dimensions.");
                }
                return new ProfileSelection(type, primary, sketchFeature, closed, selectionCount,
                    autoDimension, autoDimensionStatus, autoDimensionSelected, displayDimensionCount, axisSelected);
            } finally {
                // A throw before the sketch closes still closes it, so later operations do not run
                // inside it.
                if (model.SketchManager.ActiveSketch != null) {
                    model.SketchManager.InsertSketch(true);
                    model.ClearSelection2(true);
                }
            }
        }

        /// <summary>
        /// Picks the first line that is mostly horizontal and the first that is mostly vertical as
        /// dimension references, selects them, and runs AutoDimension2 on the active sketch.
        /// Non-line segments are skipped.
        /// </summary>
        private static AutoDimensionResult AutoDimensionActiveSketch(global::SolidWorks.Interop.sldworks.ModelDoc2 model) {
            var activeSketch = model.SketchManager.ActiveSketch;
            if (activeSketch == null) throw new InvalidOperationException("AutoDimension2 requires an active sketch.");
            global::SolidWorks.Interop.sldworks.SketchSegment horizontal = null;
            global::SolidWorks.Interop.sldworks.SketchSegment vertical = null;
            var segments = (activeSketch.GetSketchSegments() as object[]) ?? new object[0];
            foreach (var segment in segments.Select(value => value as global::SolidWorks.Interop.sldworks.SketchSegment)
                .Where(value => value != null)) {
                var line = segment as global::SolidWorks.Interop.sldworks.SketchLine;
                if (line == null) continue;
                var start = line.IGetStartPoint2();
                var end = line.IGetEndPoint2();
                if (start == null || end == null) continue;
                // For a line from (0,0) to (3,1), deltaX 3 is greater than deltaY 1, so it counts
                // as horizontal. A line at exactly 45 degrees has equal deltas and is neither.
                double deltaX = Math.Abs(start.X - end.X);
                double deltaY = Math.Abs(start.Y - end.Y);
                if (deltaX > deltaY && horizontal == null) horizontal = segment;
                else if (deltaY > deltaX && vertical == null) vertical = segment;
            }
            model.ClearSelection2(true);
            int selected = 0;
            // The vertical line is selected with mark 2, replacing any selection. The horizontal
            // line uses mark 4 and is appended only if the vertical selection succeeded. So
            // SelectedCount is 0, 1 or 2.
            if (vertical != null && vertical.Select3(false, 2, null)) selected++;
            if (horizontal != null && horizontal.Select3(selected > 0, 4, null)) selected++;
            int statusCode = activeSketch.AutoDimension2(1, 1, -1, 1, -1);
            model.GraphicsRedraw2();
            // Selection is cleared again so Create's later selection checks start from empty.
            model.ClearSelection2(true);
            return new AutoDimensionResult(statusCode, selected);
        }

        /// <summary>
        /// Walks the feature's display dimensions as a linked chain, where each call takes the
        /// previous dimension. The cap of 10000 stops a chain that never ends from looping forever.
        /// </summary>
        private static int CountDisplayDimensions(global::SolidWorks.Interop.sldworks.Feature feature) {
            int count = 0;
            for (object dimension = feature.GetFirstDisplayDimension();
                dimension != null;
                dimension = feature.GetNextDisplayDimension(dimension)) {
                ++count;
                if (count > 10000) throw new InvalidOperationException("Display-dimension enumeration exceeded its safety bound.");
            }
            return count;
        }

        /// <summary>
        /// Builds keys of the form "Sketch1|ProfileFeature" from name and type name, with null
        /// parts treated as empty. The set compares keys ignoring case, and FindNewSketchFeature
        /// builds its keys the same way.
        /// </summary>
        private static HashSet<string> FeatureKeys(global::SolidWorks.Interop.sldworks.ModelDoc2 model) {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var feature = model.IFirstFeature();
                feature != null;
                feature = feature.IGetNextFeature()) {
                result.Add((feature.Name ?? string.Empty) + "|" + (feature.GetTypeName2() ?? string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Looks for features whose key was absent before and whose type name is ProfileFeature,
        /// ignoring case. Zero or several matches throw, so Create never guesses between
        /// candidates.
        /// </summary>
        private static global::SolidWorks.Interop.sldworks.Feature FindNewSketchFeature(global::SolidWorks.Interop.sldworks.ModelDoc2 model, HashSet<string> before) {
            var added = new List<global::SolidWorks.Interop.sldworks.Feature>();
            for (var feature = model.IFirstFeature();
                feature != null;
                feature = feature.IGetNextFeature()) {
                string key = (feature.Name ?? string.Empty) + "|" + (feature.GetTypeName2() ?? string.Empty);
                if (!before.Contains(key) && string.Equals(feature.GetTypeName2(), "ProfileFeature", StringComparison.OrdinalIgnoreCase)) {
                    added.Add(feature);
                }
            }
            if (added.Count != 1) throw new InvalidOperationException("Expected one new sketch feature, found " + added.Count + ".");
            return added[0];
        }

        /// <summary>
        /// Dispatches on the normalized type and draws geometry into the already open sketch. It
        /// returns one segment to act as the primary segment, or null when the SketchManager gives
        /// nothing back. The centre defaults to (0, 0).
        /// </summary>
        private static global::SolidWorks.Interop.sldworks.SketchSegment CreateInsideSketch(global::SolidWorks.Interop.sldworks.ModelDoc2 model, Arguments args, string type) {
            double cx = Mm(args.Double("center_x_mm", args.Double("centerXMm", 0)));
            double cy = Mm(args.Double("center_y_mm", args.Double("centerYMm", 0)));
            if (type == "center-rectangle") {
                double width = PositiveMm(args, "width_mm", "widthMm", 40);
                double height = PositiveMm(args, "height_mm", "heightMm", 30);
                // The second point is the corner at half the width and height from the centre. The
                // defaults of 40 by 30 put it at offset (20, 15).
                return First(model.SketchManager.CreateCenterRectangle(cx, cy, 0, cx + width / 2.0, cy + height / 2.0, 0));
            }
            if (type == "corner-rectangle") {
                // Corner coordinates are not range-checked, unlike sizes read through PositiveMm.
                double x1 = Mm(args.Double("x1_mm", args.Double("x1Mm", -20)));
                double y1 = Mm(args.Double("y1_mm", args.Double("y1Mm", -15)));
                double x2 = Mm(args.Double("x2_mm", args.Double("x2Mm", 20)));
                double y2 = Mm(args.Double("y2_mm", args.Double("y2Mm", 15)));
                return First(model.SketchManager.CreateCornerRectangle(x1, y1, 0, x2, y2, 0));
            }
            if (type == "circle") {
                double radius = PositiveMm(args, "radius_mm", "radiusMm", 10);
                return model.SketchManager.CreateCircleByRadius(cx, cy, 0, radius);
            }
            if (type == "polygon") {
                double radius = PositiveMm(args, "radius_mm", "radiusMm", 15);
                // Convert.ToInt32 rounds to the nearest even integer at halves, so 6.5 gives 6.
                // The second point lies on +X from the centre at the given radius.
                int sides = Convert.ToInt32(args.Double("sides", 6));
                if (sides < 3 || sides > 128) throw new ArgumentOutOfRangeException("sides");
                return First(model.SketchManager.CreatePolygon(cx, cy, 0, cx + radius, cy, 0, sides,
                    args.Boolean("inscribed", true)));
            }
            if (type == "slot") {
                double length = PositiveMm(args, "length_mm", "lengthMm", 40);
                double width = PositiveMm(args, "width_mm", "widthMm", 12);
                if (length <= width) throw new ArgumentException("Slot length must exceed slot width.");
                double angle = args.Double("angle_deg", args.Double("angleDeg", 0)) * Math.PI / 180.0;
                // The slot is given centre to centre, so the distance between arc centres is
                // length minus width. For example, length 40 and width 12 at angle 0 put the
                // centres 14 either side of the centre along X.
                double half = (length - width) / 2.0;
                double dx = Math.Cos(angle) * half, dy = Math.Sin(angle) * half;
                var slot = model.SketchManager.CreateSketchSlot((int)global::SolidWorks.Interop.swconst.swSketchSlotCreationTypes_e.swSketchSlotCreationTypes_line, (int)global::SolidWorks.Interop.swconst.swSketchSlotLengthType_e.swSketchSlotLengthType_CenterCenter, width, cx - dx, cy - dy, 0, cx + dx, cy + dy, 0, 0, 0, 0, 1, false);
                if (slot == null) return null;
                return FirstActiveSegment(model);
            }
            if (type == "rounded-tab") {
                double width = PositiveMm(args, "width_mm", "widthMm", 36);
                double height = PositiveMm(args, "height_mm", "heightMm", 42);
                // The cap is a half circle as wide as the tab. With width 36 and height 42, the
                // radius is 18 and the arc centre sits 24 from the base toward cap_side.
                double radius = width / 2.0;
                if (height <= radius) throw new ArgumentException("rounded-tab height_mm must exceed half of width_mm.");
                // The base line falls back to center_y_mm when base_y_mm is absent, so older calls
                // that only give a centre still place the tab.
                double y0 = Mm(args.Double("base_y_mm", args.Double("baseYMm",
                    args.Double("center_y_mm", args.Double("centerYMm", 0)))));
                string side = args.String("cap_side", args.String("capSide", "positive")).Trim().ToLowerInvariant();
                if (side != "positive" && side != "negative") throw new ArgumentException("rounded-tab cap_side must be positive or negative.");
                double direction = side == "positive" ? 1.0 : -1.0;
                double sy = y0 + direction * (height - radius);
                double left = cx - radius, right = cx + radius;
                // The four entities run bottom, right wall, arc from right to left, then left
                // wall, which closes the loop. The arc direction sign follows cap_side, so a
                // negative tab curves below the base.
                var bottom = model.SketchManager.CreateLine(left, y0, 0, right, y0, 0);
                var wall = model.SketchManager.CreateLine(right, y0, 0, right, sy, 0);
                var arc = model.SketchManager.CreateArc(cx, sy, 0, right, sy, 0, left, sy, 0,
                    Convert.ToInt16(direction > 0 ? 1 : -1));
                var close = model.SketchManager.CreateLine(left, sy, 0, left, y0, 0);
                if (bottom == null || wall == null || arc == null || close == null) throw new InvalidOperationException("Rounded-tab profile creation failed.");
                return bottom;
            }
            // Line and arc take their points as given, with no size or range checks.
            if (type == "line") {
                return model.SketchManager.CreateLine(Mm(args.Double("x1_mm", args.Double("x1Mm", -10))), Mm(args.Double("y1_mm", args.Double("y1Mm", 0))), 0,
                    Mm(args.Double("x2_mm", args.Double("x2Mm", 10))), Mm(args.Double("y2_mm", args.Double("y2Mm", 0))), 0);
            }
            if (type == "arc") {
                short direction = Convert.ToInt16(args.Double("direction", 1));
                return model.SketchManager.CreateArc(cx, cy, 0,
                    Mm(args.Double("x1_mm", args.Double("x1Mm", 10))), Mm(args.Double("y1_mm", args.Double("y1Mm", 0))), 0,
                    Mm(args.Double("x2_mm", args.Double("x2Mm", 0))), Mm(args.Double("y2_mm", args.Double("y2Mm", 10))), 0,
                    direction);
            }
            if (type == "polyline" || type == "spline") {
                var points = ParsePoints(args.Value("points_mm") ?? args.Value("pointsMm"));
                if (points.Count < 2) throw new ArgumentException(type + " requires at least two points.");
                if (type == "spline") {
                    // The array holds x, y, z triples. Each z stays at the zero the new array
                    // starts with.
                    var coordinates = new double[points.Count * 3];
                    for (int i = 0; i < points.Count; i++) {
                        coordinates[i * 3] = Mm(points[i].X);
                        coordinates[i * 3 + 1] = Mm(points[i].Y);
                    }
                    return model.SketchManager.CreateSpline2(coordinates, false);
                }
                var sketchManager = model.SketchManager;
                // The sketch manager's three flags are saved here and restored in the finally
                // block, so the caller's settings come back even when a segment fails.
                bool priorAutoSolve = sketchManager.AutoSolve;
                bool priorAddToDb = sketchManager.AddToDB;
                bool priorDisplayWhenAdded = sketchManager.DisplayWhenAdded;
                try {
                    sketchManager.AutoSolve = false;
                    sketchManager.AddToDB = true;
                    sketchManager.DisplayWhenAdded = false;
                    global::SolidWorks.Interop.sldworks.SketchSegment first = null;
                    // Each pair of consecutive points gives one line, so n points make n - 1
                    // lines, plus one closing line from the last point back to the first when
                    // close_profile is true (the default).
                    for (int i = 0, pairCount = points.Count - 1; i < pairCount; i++) {
                        var line = sketchManager.CreateLine(Mm(points[i].X), Mm(points[i].Y), 0, Mm(points[i + 1].X), Mm(points[i + 1].Y), 0);
                        if (line == null) throw new InvalidOperationException("Polyline segment creation failed at index " + i + ".");
                        if (first == null) first = line;
                    }
                    if (args.Boolean("close_profile", args.Boolean("closeProfile", true))) {
                        var close = sketchManager.CreateLine(Mm(points[points.Count - 1].X), Mm(points[points.Count - 1].Y), 0, Mm(points[0].X), Mm(points[0].Y), 0);
                        if (close == null) throw new InvalidOperationException("Polyline closing segment failed.");
                    }
                    return first;
                } finally {
                    sketchManager.DisplayWhenAdded = priorDisplayWhenAdded;
                    sketchManager.AddToDB = priorAddToDb;
                    sketchManager.AutoSolve = priorAutoSolve;
                }
            }
            // An unknown type throws after the sketch was opened. Create's finally block closes
            // it.
            throw new NotSupportedException("Unknown profile_type: " + type);
        }

        /// <summary>
        /// This must match CreateInsideSketch: polyline uses the same close_profile default of true
        /// there. Line, arc and spline always count as open.
        /// </summary>
        private static bool IsClosedType(string type, Arguments args) {
            return type == "center-rectangle" || type == "corner-rectangle" || type == "circle" ||
                type == "polygon" || type == "slot" || type == "rounded-tab" ||
                (type == "polyline" && args.Boolean("close_profile", args.Boolean("closeProfile", true)));
        }
        /// <summary>
        /// Returns null when the value is not an object array, is empty, or its first element is
        /// not a sketch segment.
        /// </summary>
        private static global::SolidWorks.Interop.sldworks.SketchSegment First(object value) {
            var array = value as object[];
            return array == null || array.Length == 0 ? null : array[0] as global::SolidWorks.Interop.sldworks.SketchSegment;
        }
        private static global::SolidWorks.Interop.sldworks.SketchSegment FirstActiveSegment(global::SolidWorks.Interop.sldworks.ModelDoc2 model) {
            var sketch = model.SketchManager.ActiveSketch;
            return sketch == null ? null : First(sketch.GetSketchSegments());
        }
        private sealed class Point2D { public Point2D(double x,double y){X=x;Y=y;} public double X{get;private set;} public double Y{get;private set;} }
        private sealed class AutoDimensionResult {
            public AutoDimensionResult(int statusCode, int selectedCount) {
                StatusCode = statusCode;
                SelectedCount = selectedCount;
            }
            public int StatusCode { get; private set; }
            public int SelectedCount { get; private set; }
        }
        private static IList<Point2D> ParsePoints(object value) {
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) throw new ArgumentException("points_mm must be an array.");
            var result = new List<Point2D>();
            foreach (var item in enumerable) {
                var pair = item as System.Collections.IEnumerable;
                if (pair == null || item is string) throw new ArgumentException("Each point must be [x, y].");
                var coords = pair.Cast<object>().ToList();
                if (coords.Count < 2) throw new ArgumentException("Each point must contain x and y.");
                result.Add(new Point2D(Convert.ToDouble(coords[0]), Convert.ToDouble(coords[1])));
            }
            return result;
        }
        /// <summary>
        /// The range (0, 5000] is checked on the raw argument before Mm is applied. The exception
        /// names the snake_case key.
        /// </summary>
        private static double PositiveMm(Arguments args, string snake, string camel, double defaultValue) {
            double value = args.Double(snake, args.Double(camel, defaultValue));
            if (value <= 0 || value > 5000) throw new ArgumentOutOfRangeException(snake);
            return Mm(value);
        }
        private static double Mm(double value) { return PartGeometry.Mm(value); }
    }
    /// <summary>
    /// The outcome Create hands back: the segment and feature it selected, whether the profile
    /// counts as closed, and the auto-dimension and revolve checks it passed.
    /// </summary>
    internal sealed class ProfileSelection {
        public ProfileSelection(string profileType, global::SolidWorks.Interop.sldworks.SketchSegment primarySegment,
            global::SolidWorks.Interop.sldworks.Feature sketchFeature, bool closed, int selectionCountAfterClear,
            bool autoDimensionRequested, int? autoDimensionStatusCode, int autoDimensionSelectedCount,
            int displayDimensionCount, bool revolveAxisSelected) {
            ProfileType=profileType;PrimarySegment=primarySegment;SketchFeature=sketchFeature;Closed=closed;
            SelectionCountAfterClear=selectionCountAfterClear;AutoDimensionRequested=autoDimensionRequested;
            AutoDimensionStatusCode=autoDimensionStatusCode;AutoDimensionSelectedCount=autoDimensionSelectedCount;
            DisplayDimensionCount=displayDimensionCount;RevolveAxisSelected=revolveAxisSelected;
        }
        public string ProfileType { get; private set; }
        public global::SolidWorks.Interop.sldworks.SketchSegment PrimarySegment { get; private set; }
        public global::SolidWorks.Interop.sldworks.Feature SketchFeature { get; private set; }
        public bool Closed { get; private set; }
        public int SelectionCountAfterClear { get; private set; }
        public bool AutoDimensionRequested { get; private set; }
        public int? AutoDimensionStatusCode { get; private set; }
        public int AutoDimensionSelectedCount { get; private set; }
        public int DisplayDimensionCount { get; private set; }
        public bool RevolveAxisSelected { get; private set; }
    }
}
