/*
 * Builds a machined mounting block as a SolidWorks part from millimetre arguments: a rectangular
 * base, a centred boss, filleted corners, chamfered outer edges, two pockets, counterbored mount
 * holes, dowel holes, a through slot and chamfered hole mouths. CreateCncMount runs the steps in a
 * fixed order. Each sketch helper ends with one segment of the closed sketch as the only
 * selection, ready for the next PartGeometry extrude or cut. Fillets and chamfers find their edges
 * by scanning every model edge with geometric predicates. Most features are followed by a rebuild
 * that must leave exactly one solid body, and the result can be saved as .SLDPRT with a JSON
 * parameter report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class CncCommands
    {
        /// <summary>
        /// Sketch rectangle given by its centre (X, Y) and full Width and Height in millimetres;
        /// CreateRectangles places a corner at the centre plus half of each size.
        /// </summary>
        private sealed class RectangleProfile
        {
            public double X;
            public double Y;
            public double Width;
            public double Height;

            public RectangleProfile(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        }

        /// <summary>
        /// Point in millimetres on the sketch plane, used as a circle centre.
        /// </summary>
        private sealed class Point2
        {
            public double X;
            public double Y;

            public Point2(double x, double y) { X = x; Y = y; }
        }

        /// <summary>
        /// Straight edge reduced to its dominant direction (Axis 0, 1 or 2 indexes x, y, z in the
        /// point arrays) and its midpoint in model units.
        /// </summary>
        private sealed class EdgeLine
        {
            public int Axis;
            public double[] Midpoint;

            /// <summary>
            /// Throwing variant of TryFrom, used only on edges that have already passed TryFrom
            /// inside SelectLineEdges.
            /// </summary>
            public static EdgeLine From(Edge edge)
            {
                EdgeLine line = TryFrom(edge);
                if (line == null) throw new InvalidOperationException("Edge is not a bounded line.");
                return line;
            }

            /// <summary>
            /// Returns null for non-line curves, edges without both vertices, points shorter than
            /// three values, and edges shorter than 1e-7 on every axis. Axis is the index of the
            /// largest absolute coordinate change; for a start of (0,0,0) and an end of
            /// (0.001,0,0.018), d=(0.001,0,0.018) gives axis 2. On a tie, Array.IndexOf picks the
            /// lower index.
            /// </summary>
            public static EdgeLine TryFrom(Edge edge)
            {
                Curve curve = edge.GetCurve() as Curve;
                if (curve == null || !curve.IsLine()) return null;
                Vertex start = edge.GetStartVertex() as Vertex;
                Vertex end = edge.GetEndVertex() as Vertex;
                if (start == null || end == null) return null;
                double[] a = PartGeometry.ToDoubles(start.GetPoint());
                double[] b = PartGeometry.ToDoubles(end.GetPoint());
                if (a.Length < 3 || b.Length < 3) return null;
                double[] d = new double[] { Math.Abs(b[0] - a[0]), Math.Abs(b[1] - a[1]), Math.Abs(b[2] - a[2]) };
                int axis = Array.IndexOf(d, d.Max());
                if (d[axis] < 1e-7) return null;
                return new EdgeLine { Axis = axis, Midpoint = new double[] { (a[0]+b[0])/2, (a[1]+b[1])/2, (a[2]+b[2])/2 } };
            }
        }

        /// <summary>
        /// Circular edge reduced to the centre and radius read from CircleParams; indexes 0–2 are
        /// taken as the centre and index 6 as the radius, and fewer than seven values yield null.
        /// </summary>
        private sealed class CircleEdgeData
        {
            public double[] Center;
            public double Radius;

            public static CircleEdgeData TryFrom(Edge edge)
            {
                Curve curve = edge.GetCurve() as Curve;
                if (curve == null || !curve.IsCircle()) return null;
                double[] p = PartGeometry.ToDoubles(curve.CircleParams);
                if (p.Length < 7) return null;
                return new CircleEdgeData { Center = new double[] { p[0], p[1], p[2] }, Radius = p[6] };
            }
        }

        /// <summary>
        /// All dimensions in millimetres; the public fields are also what JavaScriptSerializer
        /// writes in the report.
        /// </summary>
        private sealed class CncParameters
        {
            public double Length;
            public double Width;
            public double Thickness;
            public double BossLength;
            public double BossWidth;
            public double BossHeight;
            public double BaseCornerRadius;
            public double BossCornerRadius;
            public double TopChamfer;
            public double BottomChamfer;
            public double BossTopChamfer;
            public double HoleChamfer;
            public double MountHoleDiameter;
            public double CounterboreDiameter;
            public double CounterboreDepth;
            public double MountHoleX;
            public double MountHoleY;
            public double DowelHoleDiameter;
            public double DowelHoleX;
            public double SlotLength;
            public double SlotWidth;
            public double PocketLength;
            public double PocketWidth;
            public double PocketCenterX;
            public double PocketDepth;

            /// <summary>
            /// Each missing argument falls back to its default, so an empty argument set builds a
            /// 120×80×18 base with a 58×34×10 boss.
            /// </summary>
            public static CncParameters From(Arguments a)
            {
                return new CncParameters {
                    Length = a.Double("length_mm", 120), Width = a.Double("width_mm", 80), Thickness = a.Double("thickness_mm", 18),
                    BossLength = a.Double("boss_length_mm", 58), BossWidth = a.Double("boss_width_mm", 34), BossHeight = a.Double("boss_height_mm", 10),
                    BaseCornerRadius = a.Double("base_corner_radius_mm", 8), BossCornerRadius = a.Double("boss_corner_radius_mm", 5),
                    TopChamfer = a.Double("top_chamfer_mm", 1.0), BottomChamfer = a.Double("bottom_chamfer_mm", 0.8), BossTopChamfer = a.Double("boss_top_chamfer_mm", 0.8), HoleChamfer = a.Double("hole_chamfer_mm", 0.5),
                    MountHoleDiameter = a.Double("mount_hole_diameter_mm", 7), CounterboreDiameter = a.Double("counterbore_diameter_mm", 13), CounterboreDepth = a.Double("counterbore_depth_mm", 4),
                    MountHoleX = a.Double("mount_hole_x_mm", 46), MountHoleY = a.Double("mount_hole_y_mm", 28), DowelHoleDiameter = a.Double("dowel_hole_diameter_mm", 5), DowelHoleX = a.Double("dowel_hole_x_mm", 32),
                    SlotLength = a.Double("slot_length_mm", 62), SlotWidth = a.Double("slot_width_mm", 16), PocketLength = a.Double("pocket_length_mm", 24), PocketWidth = a.Double("pocket_width_mm", 30), PocketCenterX = a.Double("pocket_center_x_mm", 43), PocketDepth = a.Double("pocket_depth_mm", 4)
                };
            }

            /// <summary>
            /// Writes {"unit":"mm","parameters":{…}} after creating the parent folder, then fails
            /// if the written file is empty.
            /// </summary>
            public void Write(string path)
            {
                DocumentCommands.EnsureParentDirectory(path);
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(new { unit = "mm", parameters = this }));
                DocumentCommands.RequireNonEmptyFile(path, "CNC parameter report");
            }
        }

        /// <summary>
        /// Steps run in order because each later predicate relies on the geometry already built:
        /// base from the front plane, boss, corner fillets, outer chamfers, pockets and holes from
        /// the base-top plane, slot, and hole-mouth chamfers last. Any failed step throws
        /// InvalidOperationException and leaves the document partly built.
        /// </summary>
        public static object CreateCncMount(SolidWorksSession session, Arguments args)
        {
            CncParameters p = CncParameters.From(args);
            ModelDoc2 model = session.NewDocument("part", args.String("template_path", args.String("templatePath", null)));

            PartGeometry.SelectPlane(model, "front");
            // The base and the boss are both centred on the sketch origin, so every later feature
            // position is symmetric about x=0 and y=0.
            CreateRectangles(model, new[] { new RectangleProfile(0, 0, p.Length, p.Width) });
            Feature baseBoss = PartGeometry.ExtrudeBoss(model, Mm(p.Thickness), false);
            baseBoss.Name = "Base";
            Feature topPlane = PartGeometry.CreateOffsetPlane(model, "front", Mm(p.Thickness), "Plane_Base_Top");

            CreateRectangles(model, new[] { new RectangleProfile(0, 0, p.BossLength, p.BossWidth) });
            Feature boss = PartGeometry.ExtrudeBoss(model, Mm(p.BossHeight), false);
            boss.Name = "Boss";
            RequireOneBody(model, "base and boss");

            // Picks the four vertical base corner edges; with defaults, |x|≈60 and |y|≈40 within
            // 1.5 mm, which excludes the boss corners at |x|≈29, |y|≈17.
            IList<Edge> vertical = SelectLineEdges(model, line => line.Axis == 2 && NearAbs(line.Midpoint[0], Mm(p.Length/2), Mm(1.5)) && NearAbs(line.Midpoint[1], Mm(p.Width/2), Mm(1.5)));
            RequireEdgeCount(vertical, 4, "base vertical fillet");
            // The direction of the extrusion along z is found from the geometry: the sign of the
            // mean corner-edge midpoint z decides whether the tops lie at +z or −z, and a zero
            // mean falls back to +1.
            double zSign = Math.Sign(vertical.Average(edge => EdgeLine.From(edge).Midpoint[2]));
            if (zSign == 0) zSign = 1;
            CreateFillet(model, vertical, p.BaseCornerRadius, "Fillet_Base_Corners");
            // Edges are rescanned here, after the base fillet, because each helper reads the
            // model's current edges.
            IList<Edge> bossVertical = SelectLineEdges(model, line => line.Axis == 2 && NearAbs(line.Midpoint[0], Mm(p.BossLength/2), Mm(1.5)) && NearAbs(line.Midpoint[1], Mm(p.BossWidth/2), Mm(1.5)));
            RequireEdgeCount(bossVertical, 4, "boss vertical fillet");
            CreateFillet(model, bossVertical, p.BossCornerRadius, "Fillet_Boss_Corners");

            // With defaults and zSign=1, the base top is at Mm(18) and the boss top at Mm(28); the
            // bottom stays at z=0 on the front plane.
            double baseTopZ = zSign * Mm(p.Thickness);
            double bossTopZ = zSign * Mm(p.Thickness + p.BossHeight);
            // Non-vertical lines at the base top whose |x| is near half the length or whose |y| is
            // near half the width. Boss bottom edges also sit at this height but at |x|≈29 or
            // |y|≈17, so they are excluded. The fillet arcs are not lines, so at least four
            // straight sides are expected.
            IList<Edge> topOuter = SelectLineEdges(model, line => line.Axis != 2 && Near(line.Midpoint[2], baseTopZ, Mm(.8)) && (NearAbs(line.Midpoint[0], Mm(p.Length/2), Mm(2.5)) || NearAbs(line.Midpoint[1], Mm(p.Width/2), Mm(2.5))));
            RequireMinimumEdges(topOuter, 4, "base top chamfer");
            CreateChamfer(model, topOuter, p.TopChamfer, "Chamfer_Top_Outer");
            // The same outer-edge test at z=0 for the bottom face.
            IList<Edge> bottomOuter = SelectLineEdges(model, line => line.Axis != 2 && Near(line.Midpoint[2], 0, Mm(.8)) && (NearAbs(line.Midpoint[0], Mm(p.Length/2), Mm(2.5)) || NearAbs(line.Midpoint[1], Mm(p.Width/2), Mm(2.5))));
            RequireMinimumEdges(bottomOuter, 4, "base bottom chamfer");
            CreateChamfer(model, bottomOuter, p.BottomChamfer, "Chamfer_Bottom_Outer");
            // The same test at the boss top, using the boss half sizes.
            IList<Edge> bossTopOuter = SelectLineEdges(model, line => line.Axis != 2 && Near(line.Midpoint[2], bossTopZ, Mm(.8)) && (NearAbs(line.Midpoint[0], Mm(p.BossLength/2), Mm(2.5)) || NearAbs(line.Midpoint[1], Mm(p.BossWidth/2), Mm(2.5))));
            RequireMinimumEdges(bossTopOuter, 4, "boss top chamfer");
            CreateChamfer(model, bossTopOuter, p.BossTopChamfer, "Chamfer_Boss_Top");

            // The pockets are sketched on the base-top plane at ±PocketCenterX. With defaults,
            // each spans x 31–55 mm, which lies outside the boss (±29) and inside the base (±60).
            SelectFeature(model, topPlane);
            CreateRectangles(model, new[] {
                new RectangleProfile(-p.PocketCenterX, 0, p.PocketLength, p.PocketWidth),
                new RectangleProfile( p.PocketCenterX, 0, p.PocketLength, p.PocketWidth)
            });
            Feature pockets = PartGeometry.Cut(model, Mm(p.PocketDepth), false, false, 0, false);
            pockets.Name = "Lightening_Pockets";
            RequireOneBody(model, "lightening pockets");

            // All four sign combinations give the mount points (±46, ±28) with defaults.
            List<Point2> mountPoints = new List<Point2>();
            foreach (double x in new[] { -p.MountHoleX, p.MountHoleX })
                foreach (double y in new[] { -p.MountHoleY, p.MountHoleY })
                    mountPoints.Add(new Point2(x, y));

            SelectFeature(model, topPlane);
            CreateCircles(model, mountPoints, p.MountHoleDiameter / 2);
            // The cut depth exceeds the base thickness by 4 mm; the counterbores then reuse the
            // same points with the larger diameter and only CounterboreDepth.
            Feature mountHoles = PartGeometry.Cut(model, Mm(p.Thickness + 4), true, false, 0, false);
            mountHoles.Name = "Mount_Holes";
            SelectFeature(model, topPlane);
            CreateCircles(model, mountPoints, p.CounterboreDiameter / 2);
            Feature counterbores = PartGeometry.Cut(model, Mm(p.CounterboreDepth), false, false, 0, false);
            counterbores.Name = "Counterbores";

            // The dowel holes sit on the x axis at ±32 mm by default, just outside the boss half
            // length of 29.
            IList<Point2> dowelPoints = new List<Point2> { new Point2(-p.DowelHoleX, 0), new Point2(p.DowelHoleX, 0) };
            SelectFeature(model, topPlane);
            CreateCircles(model, dowelPoints, p.DowelHoleDiameter / 2);
            Feature dowelHoles = PartGeometry.Cut(model, Mm(p.Thickness + 4), true, false, 0, false);
            dowelHoles.Name = "Dowel_Holes";

            // The slot cut depth, thickness plus boss height plus 4 (32 mm with defaults), exceeds
            // the full part height.
            Feature bossTopPlane = PartGeometry.CreateOffsetPlane(model, "front", Mm(p.Thickness + p.BossHeight), "Plane_Boss_Top");
            CreateSlot(model, p.SlotLength, p.SlotWidth);
            Feature slot = PartGeometry.Cut(model, Mm(p.Thickness + p.BossHeight + 4), true, false, 0, false);
            slot.Name = "Center_Slot";
            RequireOneBody(model, "holes and center slot");

            // Circles at the base top whose radius is near either the counterbore radius (6.5) or
            // the dowel radius (2.5) and whose centre is near any mount or dowel point. The
            // smaller mount-hole radius of 3.5 does not match, so the four counterbore mouths and
            // two dowel mouths give the minimum of six. Radius and point set are not paired.
            IList<Edge> holeEdges = SelectCircularEdges(model, circle =>
                (Near(circle.Radius, Mm(p.CounterboreDiameter/2), Mm(.3)) || Near(circle.Radius, Mm(p.DowelHoleDiameter/2), Mm(.3))) &&
                (mountPoints.Any(point => Near(circle.Center[0], Mm(point.X), Mm(1)) && Near(circle.Center[1], Mm(point.Y), Mm(1))) ||
                 dowelPoints.Any(point => Near(circle.Center[0], Mm(point.X), Mm(1)) && Near(circle.Center[1], Mm(point.Y), Mm(1)))) &&
                Near(circle.Center[2], baseTopZ, Mm(1)));
            RequireMinimumEdges(holeEdges, 6, "hole mouth chamfer");
            CreateChamfer(model, holeEdges, p.HoleChamfer, "Chamfer_Hole_Mouths");

            RequireOneBody(model, "final CNC mount");
            AppearanceCommands.ApplyDocumentColor(model, args.String("color", "metallic-silver"), "");
            PartGeometry.HideReferenceGeometry(model, topPlane);
            PartGeometry.HideReferenceGeometry(model, bossTopPlane);
            // A final rebuild after colouring and hiding the planes.
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Final CNC rebuild failed.");

            // Snake-case argument names take precedence over the camelCase ones.
            string outputPath = args.String("output_path", args.String("outputPath", null));
            string parametersPath = args.String("parameters_path", args.String("parametersPath", null));
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // Environment variables are expanded and the path is made absolute before the
                // extension check, which ignores case.
                outputPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
                if (!string.Equals(Path.GetExtension(outputPath), ".sldprt", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("output_path must end in .SLDPRT.");
                // Save returns the document to use from here on, so model is reassigned.
                model = DocumentCommands.Save(session, model, outputPath);
                // Without an explicit report path, mount.SLDPRT gets mount_parameters.json in the
                // same folder.
                if (string.IsNullOrWhiteSpace(parametersPath)) parametersPath = Path.Combine(Path.GetDirectoryName(outputPath), Path.GetFileNameWithoutExtension(outputPath) + "_parameters.json");
            }
            // With neither an output path nor a parameters path, nothing is written and
            // parameters_path comes back empty.
            if (!string.IsNullOrWhiteSpace(parametersPath))
            {
                parametersPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(parametersPath));
                p.Write(parametersPath);
            }
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
            return new
            {
                action = "create-cnc-mount",
                solid_bodies = PartGeometry.SolidBodyCount(model),
                features = new[] { baseBoss.Name, boss.Name, "Fillet_Base_Corners", "Fillet_Boss_Corners", "Chamfer_Top_Outer", "Chamfer_Bottom_Outer", "Chamfer_Boss_Top", pockets.Name, mountHoles.Name, counterbores.Name, dowelHoles.Name, slot.Name, "Chamfer_Hole_Mouths" },
                path_name = model.GetPathName(),
                parameters_path = parametersPath ?? string.Empty
            };
        }

        /// <summary>
        /// InsertSketch(true) opens a sketch here and FinishSketch's call closes it. Only the first
        /// segment of the first rectangle is kept, which is enough to select the whole sketch. An
        /// empty profile list leaves first null, so FinishSketch throws.
        /// </summary>
        private static void CreateRectangles(ModelDoc2 model, IEnumerable<RectangleProfile> profiles)
        {
            model.SketchManager.InsertSketch(true);
            SketchSegment first = null;
            foreach (RectangleProfile profile in profiles)
            {
                object[] segments = model.SketchManager.CreateCenterRectangle(Mm(profile.X), Mm(profile.Y), 0, Mm(profile.X + profile.Width/2), Mm(profile.Y + profile.Height/2), 0) as object[];
                if (segments == null || segments.Length == 0) throw new InvalidOperationException("CNC rectangle sketch creation failed.");
                if (first == null) first = segments[0] as SketchSegment;
            }
            FinishSketch(model, first);
        }

        /// <summary>
        /// Same pattern as CreateRectangles, with one circle of the given millimetre radius per
        /// point.
        /// </summary>
        private static void CreateCircles(ModelDoc2 model, IEnumerable<Point2> points, double radiusMm)
        {
            model.SketchManager.InsertSketch(true);
            SketchSegment first = null;
            foreach (Point2 point in points)
            {
                object segment = model.SketchManager.CreateCircleByRadius(Mm(point.X), Mm(point.Y), 0, Mm(radiusMm));
                if (segment == null) throw new InvalidOperationException("CNC circle sketch creation failed.");
                if (first == null) first = segment as SketchSegment;
            }
            FinishSketch(model, first);
        }

        /// <summary>
        /// The centre-to-centre straight slot lies along x, centred on the origin. Its arc centres
        /// are straight/2 either side, so with defaults straight = 62 − 16 = 46, the centres are at
        /// ±23 and the ends reach ±31. CreateSketchSlot returns a SketchSlot rather than a segment,
        /// so a segment is taken from the active sketch before it closes.
        /// </summary>
        private static void CreateSlot(ModelDoc2 model, double lengthMm, double widthMm)
        {
            model.SketchManager.InsertSketch(true);
            double straight = lengthMm - widthMm;
            SketchSlot slot = model.SketchManager.CreateSketchSlot((int)swSketchSlotCreationTypes_e.swSketchSlotCreationTypes_line, (int)swSketchSlotLengthType_e.swSketchSlotLengthType_CenterCenter, Mm(widthMm), Mm(-straight/2), 0, 0, Mm(straight/2), 0, 0, 0, 0, 0, 1, false);
            if (slot == null) throw new InvalidOperationException("CNC slot sketch creation failed.");
            Sketch sketch = model.SketchManager.ActiveSketch;
            object[] segments = sketch == null ? null : sketch.GetSketchSegments() as object[];
            SketchSegment first = segments == null || segments.Length == 0 ? null : segments[0] as SketchSegment;
            FinishSketch(model, first);
        }

        /// <summary>
        /// The segment is checked before the sketch is closed. It then becomes the only selection,
        /// so the following feature call takes this sketch.
        /// </summary>
        private static void FinishSketch(ModelDoc2 model, SketchSegment segment)
        {
            if (segment == null) throw new InvalidOperationException("CNC sketch profile was not captured.");
            model.SketchManager.InsertSketch(true);
            model.ClearSelection2(true);
            if (!segment.Select2(false, 0)) throw new InvalidOperationException("CNC sketch selection failed.");
        }

        /// <summary>
        /// Leaves the plane as the only selection, so the next InsertSketch opens on it.
        /// </summary>
        private static void SelectFeature(ModelDoc2 model, Feature feature)
        {
            model.ClearSelection2(true);
            if (feature == null || !feature.Select2(false, 0)) throw new InvalidOperationException("CNC support plane selection failed.");
        }

        /// <summary>
        /// Scans every edge on each call and keeps enumeration order; edges that are not lines are
        /// skipped.
        /// </summary>
        private static IList<Edge> SelectLineEdges(ModelDoc2 model, Func<EdgeLine, bool> predicate)
        {
            List<Edge> selected = new List<Edge>();
            foreach (Edge edge in PartGeometry.GetEdges(model)) { EdgeLine line = EdgeLine.TryFrom(edge); if (line != null && predicate(line)) selected.Add(edge); }
            return selected;
        }

        /// <summary>
        /// Same scan as SelectLineEdges, for circular edges.
        /// </summary>
        private static IList<Edge> SelectCircularEdges(ModelDoc2 model, Func<CircleEdgeData, bool> predicate)
        {
            List<Edge> selected = new List<Edge>();
            foreach (Edge edge in PartGeometry.GetEdges(model)) { CircleEdgeData data = CircleEdgeData.TryFrom(edge); if (data != null && predicate(data)) selected.Add(edge); }
            return selected;
        }

        /// <summary>
        /// The radius is converted with Mm; the feature is named, the selection is cleared and the
        /// part must still be one body.
        /// </summary>
        private static void CreateFillet(ModelDoc2 model, IList<Edge> edges, double radiusMm, string name)
        {
            SelectEdges(model, edges);
            Feature f = model.FeatureManager.FeatureFillet(195, Mm(radiusMm), 0, 0, null, null, null) as Feature;
            if (f == null) throw new InvalidOperationException("Fillet failed: " + name);
            f.Name = name; model.ClearSelection2(true); RequireOneBody(model, name);
        }

        private static void CreateChamfer(ModelDoc2 model, IList<Edge> edges, double distanceMm, string name)
        {
            SelectEdges(model, edges);
            // Angle-distance chamfer at 45°, given in radians (45π/180 ≈ 0.785).
            Feature f = model.FeatureManager.InsertFeatureChamfer((int)swFeatureChamferOption_e.swFeatureChamferKeepFeature, (int)swChamferType_e.swChamferAngleDistance, Mm(distanceMm), 45 * Math.PI / 180.0, 0, 0, 0, 0);
            if (f == null) throw new InvalidOperationException("Chamfer failed: " + name);
            f.Name = name; model.ClearSelection2(true); RequireOneBody(model, name);
        }

        /// <summary>
        /// The first edge replaces the selection and later ones are appended. A failure reports its
        /// index, and an empty list throws instead of selecting nothing.
        /// </summary>
        private static void SelectEdges(ModelDoc2 model, IEnumerable<Edge> edges)
        {
            model.ClearSelection2(true);
            int index = 0;
            foreach (Edge edge in edges)
            {
                IEntity entity = edge as IEntity;
                if (entity == null || !entity.Select4(index > 0, null)) throw new InvalidOperationException("CNC edge selection failed at index " + index + ".");
                index++;
            }
            if (index == 0) throw new InvalidOperationException("CNC edge selection was empty.");
        }

        /// <summary>
        /// An exact count, used where exactly four corner edges must be found.
        /// </summary>
        private static void RequireEdgeCount(IList<Edge> edges, int expected, string stage) { if (edges.Count != expected) throw new InvalidOperationException(stage + " expected " + expected + " edges; actual=" + edges.Count + "."); }
        private static void RequireMinimumEdges(IList<Edge> edges, int minimum, string stage) { if (edges.Count < minimum) throw new InvalidOperationException(stage + " expected at least " + minimum + " edges; actual=" + edges.Count + "."); }
        /// <summary>
        /// The rebuild must succeed and the body count must be exactly one.
        /// </summary>
        private static void RequireOneBody(ModelDoc2 model, string stage) { if (!model.ForceRebuild3(false) || PartGeometry.SolidBodyCount(model) != 1) throw new InvalidOperationException(stage + " did not rebuild as one solid body."); }
        private static bool Near(double value, double target, double tolerance) { return Math.Abs(value-target) <= tolerance; }
        /// <summary>
        /// Compares magnitudes, so mirrored positions both match; for example, −59.2 against 60
        /// with tolerance 1.5 gives |59.2 − 60| = 0.8, a match.
        /// </summary>
        private static bool NearAbs(double value, double targetMagnitude, double tolerance) { return Math.Abs(Math.Abs(value) - targetMagnitude) <= tolerance; }
        private static double Mm(double value) { return PartGeometry.Mm(value); }
    }
}
