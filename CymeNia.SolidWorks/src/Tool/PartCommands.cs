/*
 * Creates a new part containing one extruded box or cylinder centred on the origin, then checks
 * the result. Dimensions arrive in millimetres, are range-checked, and are converted to meters
 * with Mm for SolidWorks calls. The flow is: select the front plane by one of its template names,
 * sketch a centre rectangle or circle, leave the sketch, and reselect the captured segment. It
 * then blind-extrudes and rebuilds. Finally it verifies a single solid body whose bounding box
 * matches the requested size, and optionally colours and saves the part.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Web.Script.Serialization;

namespace CymeNia.SolidWorks.Tool
{
    internal static class PartCommands
    {
        /// <summary>
        /// Names are tried in order so templates in different languages work.
        /// </summary>
        private static readonly string[] FrontPlaneAliases = { "Front Plane", "前视基准面", "前基准面" };

        /// <summary>
        /// All four dimensions are validated whatever the shape, so an out-of-range radius fails
        /// even for a box.
        /// </summary>
        public static object CreateBasicPart(SolidWorksSession session, Arguments args)
        {
            string shape = args.String("shape", "cylinder").Trim().ToLowerInvariant();
            double width = Positive(args.Double("width_mm", args.Double("widthMm", 80)), "width_mm");
            double height = Positive(args.Double("height_mm", args.Double("heightMm", 60)), "height_mm");
            double radius = Positive(args.Double("radius_mm", args.Double("radiusMm", 25)), "radius_mm");
            double depth = Positive(args.Double("depth_mm", args.Double("depthMm", 50)), "depth_mm");
            string templatePath = args.String("template_path", args.String("templatePath", null));
            string outputPath = args.String("output_path", args.String("outputPath", null));
            string color = args.String("color", null);
            bool direction = args.Boolean("direction", true);
            if (shape != "box" && shape != "cylinder")
            {
                throw new ArgumentException("shape must be box or cylinder.");
            }

            ModelDoc2 model = session.NewDocument("part", templatePath);
            SelectFrontPlane(model);
            model.SketchManager.InsertSketch(true);
            Sketch sketch = model.SketchManager.ActiveSketch;
            if (sketch == null)
            {
                throw new InvalidOperationException("SolidWorks did not enter sketch mode.");
            }
            SketchSegment profile;
            if (shape == "box")
            {
                // The corner point is half the width and height: 80 by 60 mm gives a corner at
                // (0.04, 0.03) m.
                object rectangles = model.SketchManager.CreateCenterRectangle(0, 0, 0, Mm(width) / 2.0, Mm(height) / 2.0, 0);
                if (rectangles == null)
                {
                    throw new InvalidOperationException("Box sketch creation failed.");
                }
                object[] rectangleParts = rectangles as object[];
                // The first segment of the returned rectangle is kept as a handle to reselect the
                // sketch after leaving it.
                profile = rectangleParts == null || rectangleParts.Length == 0 ? null : rectangleParts[0] as SketchSegment;
            }
            else
            {
                profile = model.SketchManager.CreateCircleByRadius(0, 0, 0, Mm(radius));
            }
            if (profile == null)
            {
                throw new InvalidOperationException("Sketch profile capture failed.");
            }
            // A second InsertSketch(true) closes the sketch. The selection is cleared so the
            // captured segment becomes the only thing selected for the extrusion.
            model.SketchManager.InsertSketch(true);
            model.ClearSelection2(true);
            if (!profile.Select2(false, 0))
            {
                throw new InvalidOperationException("The captured sketch segment could not be selected for extrusion.");
            }
            // This is a single-direction blind extrusion of Mm(depth) starting from the sketch
            // plane. The caller's direction flag is passed through unchanged and echoed in the
            // result.
            Feature feature = model.FeatureManager.FeatureExtrusion3(
                true,
                false,
                direction,
                (int)swEndConditions_e.swEndCondBlind,
                (int)swEndConditions_e.swEndCondBlind,
                Mm(depth),
                0,
                false,
                false,
                false,
                false,
                0,
                0,
                false,
                false,
                false,
                false,
                true,
                false,
                true,
                (int)swStartConditions_e.swStartSketchPlane,
                0,
                false);
            if (feature == null)
            {
                throw new InvalidOperationException("Basic part extrusion failed.");
            }
            if (!model.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Basic part rebuild failed.");
            }
            // For a cylinder the expected footprint is the diameter on two axes: radius 25 gives
            // 50, 50 and the depth.
            BoundsResult bounds = ValidateSingleBodyBounds(model, shape == "box"
                ? new[] { width, height, depth }
                : new[] { radius * 2.0, radius * 2.0, depth });
            if (!string.IsNullOrWhiteSpace(color))
            {
                AppearanceCommands.ApplyDocumentColor(model, color, "");
            }
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                model = DocumentCommands.Save(session, model, outputPath);
            }
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
            return new
            {
                operation = "create-basic-part",
                shape = shape,
                bodyCount = bounds.BodyCount,
                dimensionsMm = bounds.DimensionsMm,
                bboxMm = new { min = bounds.MinMm, max = bounds.MaxMm },
                direction = direction,
                outputPath = model.GetPathName(),
                summary = DocumentCommands.Summary(model)
            };
        }

        private static void SelectFrontPlane(ModelDoc2 model)
        {
            model.ClearSelection2(true);
            foreach (string alias in FrontPlaneAliases)
            {
                if (model.Extension.SelectByID2(alias, "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return;
                }
            }
            throw new InvalidOperationException("Front reference plane was not found in the current template.");
        }

        /// <summary>
        /// Requires exactly one solid body and compares its bounding-box extents with the expected
        /// sizes. Each size is allowed a tolerance of the larger of 0.05 mm or 0.2 percent: 80 mm
        /// allows 0.16, and 10 mm allows 0.05.
        /// </summary>
        private static BoundsResult ValidateSingleBodyBounds(ModelDoc2 model, double[] expectedMm)
        {
            var part = model as PartDoc;
            if (part == null)
            {
                throw new InvalidOperationException("Active document is not a part.");
            }
            object[] bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            if (bodies == null || bodies.Length != 1)
            {
                throw new InvalidOperationException("Basic part must contain exactly one solid body; actual=" + (bodies == null ? 0 : bodies.Length) + ".");
            }
            Body2 body = bodies[0] as Body2;
            if (body == null)
            {
                throw new InvalidOperationException("Solid body COM conversion failed.");
            }
            double[] box = ToDoubles(body.GetBodyBox());
            if (box.Length < 6)
            {
                throw new InvalidOperationException("Solid body returned an invalid bounding box.");
            }
            // The body box is in meters in min-xyz, max-xyz order, so extents are multiplied by
            // 1000 to compare in millimetres.
            double[] actualMm =
            {
                Math.Abs(box[3] - box[0]) * 1000.0,
                Math.Abs(box[4] - box[1]) * 1000.0,
                Math.Abs(box[5] - box[2]) * 1000.0
            };
            // Both lists are sorted so the check ignores which model axis carries which dimension.
            double[] sortedActual = actualMm.OrderBy(value => value).ToArray();
            double[] sortedExpected = expectedMm.OrderBy(value => value).ToArray();
            for (int i = 0; i < 3; i++)
            {
                double tolerance = Math.Max(0.05, sortedExpected[i] * 0.002);
                if (Math.Abs(sortedActual[i] - sortedExpected[i]) > tolerance)
                {
                    throw new InvalidOperationException(string.Format(
                        "Body bounds mismatch at sorted axis {0}: expected={1:F3}mm actual={2:F3}mm.",
                        i,
                        sortedExpected[i],
                        sortedActual[i]));
                }
            }
            // The body count is fixed at 1 because this point is reached only with one body.
            return new BoundsResult(
                1,
                actualMm,
                new[] { box[0] * 1000.0, box[1] * 1000.0, box[2] * 1000.0 },
                new[] { box[3] * 1000.0, box[4] * 1000.0, box[5] * 1000.0 });
        }

        /// <summary>
        /// Array results from COM arrive as either double[] or object[]. Anything else yields an
        /// empty array, which callers reject through their length checks.
        /// </summary>
        private static double[] ToDoubles(object value)
        {
            if (value is double[])
            {
                return (double[])value;
            }
            if (value is object[])
            {
                return ((object[])value).Select(item => Convert.ToDouble(item)).ToArray();
            }
            return new double[0];
        }

        private sealed class BoundsResult
        {
            public BoundsResult(int bodyCount, double[] dimensionsMm, double[] minMm, double[] maxMm)
            {
                BodyCount = bodyCount;
                DimensionsMm = dimensionsMm;
                MinMm = minMm;
                MaxMm = maxMm;
            }
            public int BodyCount { get; private set; }
            public double[] DimensionsMm { get; private set; }
            public double[] MinMm { get; private set; }
            public double[] MaxMm { get; private set; }
        }

        /// <summary>
        /// Accepts millimetre values in (0, 5000] and returns them unchanged, still in millimetres.
        /// </summary>
        private static double Positive(double value, string name)
        {
            if (value <= 0 || value > 5000)
            {
                throw new ArgumentOutOfRangeException(name, "Value must be in (0, 5000] mm.");
            }
            return value;
        }

        /// <summary>
        /// Converts millimetres to meters: 25 becomes 0.025.
        /// </summary>
        private static double Mm(double value)
        {
            return value / 1000.0;
        }
    }
}
