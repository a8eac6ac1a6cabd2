/*
 * Builds a SolidWorks spur-gear part from a rack-cutter generating model: the outline is computed
 * with plain 2D math and then extruded as one polyline boss. EnvelopeContext rolls a
 * straight-flanked rack with a rounded tip on the pitch circle and traces the envelopes of its
 * flank and tip circle. FindFlankJoin stitches the two traces, and the result is rotated, mirrored
 * and closed with arcs into one tooth, which is repeated around the circle. CreateSpurGear
 * validates the request, builds the outline, optionally cuts a bore, rebuilds, checks for a single
 * body and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Automation
{
    public static class SwGear
    {
        /// <summary>
        /// Forwards to the spec overload; a bore of 0 means no bore, and every other spec member
        /// keeps its initializer value.
        /// </summary>
        public static ModelDoc2 CreateSpurGear(
            SolidWorksSession session,
            int toothCount,
            double moduleMm,
            double faceWidthMm,
            string outputPath,
            double boreDiameterMm = 0,
            double chordToleranceMm = 0.005)
        {
            return CreateSpurGear(session, new SpurGearPartSpec
            {
                ToothCount = toothCount,
                ModuleMm = moduleMm,
                FaceWidthMm = faceWidthMm,
                OutputPath = outputPath,
                BoreDiameterMm = boreDiameterMm,
                ChordToleranceMm = chordToleranceMm
            });
        }

        /// <summary>
        /// The outline is computed and checked before any SolidWorks feature call, so bad gear
        /// geometry throws before a part is created. Each feature call that returns null becomes an
        /// exception, and nothing is saved unless every step passes.
        /// </summary>
        public static ModelDoc2 CreateSpurGear(SolidWorksSession session, SpurGearPartSpec spec)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (spec == null) throw new ArgumentNullException("spec");
            // Face width is the extrusion depth and must lie in (0, 1000] mm; the tooth count,
            // module and other outline inputs are checked later by Validate.
            if (spec.FaceWidthMm <= 0 || spec.FaceWidthMm > 1000) throw new ArgumentOutOfRangeException("spec.FaceWidthMm");
            // The path must be rooted and end in .sldprt in any letter case, so a bare name like
            // gear.sldprt is refused rather than resolved against the current directory.
            if (string.IsNullOrWhiteSpace(spec.OutputPath) || !Path.IsPathRooted(spec.OutputPath))
                throw new ArgumentException("OutputPath must be an absolute SLDPRT path.", "spec.OutputPath");
            if (!string.Equals(Path.GetExtension(spec.OutputPath), ".sldprt", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("OutputPath must end with .SLDPRT.", "spec.OutputPath");
            if (spec.BoreDiameterMm < 0) throw new ArgumentOutOfRangeException("spec.BoreDiameterMm");
            // The parent folder is created up front so the final save does not meet a missing
            // directory; CreateDirectory does nothing when the folder exists.
            string finalPath = Path.GetFullPath(spec.OutputPath);
            string directory = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            var profile = CreateRackGeneratedSpurProfile(spec);
            // The bore can only be checked once the root diameter is known. With 20 teeth, module
            // 2, no shift and DedendumCoefficient 1.25, the root radius is 20 − 2.5 = 17.5 mm, so
            // a bore of 35 mm or more is refused.
            if (spec.BoreDiameterMm >= profile.RootDiameterMm)
                throw new ArgumentException("BoreDiameterMm must be smaller than the generated root diameter.", "spec.BoreDiameterMm");
            // One closed polyline sketch, extruded by the face width into a new part, carries
            // every tooth at once.
            object created = SwPart.CreateProfileFeature(session, new ProfileFeatureSpec
            {
                CreateNewPart = true,
                FeatureType = "boss",
                ProfileType = "polyline",
                PointsMm = profile.PointsMm,
                DepthMm = spec.FaceWidthMm,
                Direction = false,
                FeatureName = "RackGenerated_Spur_Gear",
                SketchName = "RackCutter_Envelope",
                ExpectedBodyCount = 1
            });
            if (created == null) throw new InvalidOperationException("Rack-generated spur-gear boss creation failed.");

            object boreCreated = null;
            // With a bore of 0 no hole is cut and boreCreated stays null.
            if (spec.BoreDiameterMm > 0)
            {
                boreCreated = SwPart.CreateHole(session, new HoleFeatureSpec
                {
                    HoleType = "through", Plane = "front",
                    FeatureName = "Gear_Center_Bore",
                    CenterXMm = 0, CenterYMm = 0,
                    DiameterMm = spec.BoreDiameterMm,
                    Direction = true, ExpectedBodyCount = 1
                });
                if (boreCreated == null) throw new InvalidOperationException("Spur-gear center-bore creation failed.");
            }
            // The forced rebuild and the one-body count catch an outline that failed to regenerate
            // or split into several bodies.
            ModelDoc2 doc = session.ActiveDocumentRequired();
            if (!doc.ForceRebuild3(false)) throw new InvalidOperationException("Rack-generated spur-gear rebuild failed.");
            int bodyCount = SwPart.SolidBodyCount(doc);
            if (bodyCount != 1) throw new InvalidOperationException("Rack-generated spur gear must contain one solid body.");
            // The document is returned after saving; this method does not close it.
            SwDocument.SaveDocument(session, doc, finalPath);
            return doc;
        }

        /// <summary>
        /// Produces the closed outline in millimetres around the origin. One lower flank runs from
        /// the root along the fillet envelope to the join, then along the flank envelope to the
        /// tip. BuildOneTooth closes it with arcs and the mirrored flank, and the tooth is copied
        /// ToothCount times. acceptedDeviation collects the largest chord error from every sampling
        /// step.
        /// </summary>
        public static RackGeneratedSpurGearProfile CreateRackGeneratedSpurProfile(RackGeneratedSpurGearSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            Validate(spec);
            var context = new EnvelopeContext(spec);
            Join join = context.FindFlankJoin();
            double acceptedDeviation = 0;
            var flanks = new List<V2>();
            // The fillet envelope is sampled from RootParameter to the join, and its last sample
            // is replaced by the exact join point so both pieces meet at one coordinate.
            AppendAdaptive(flanks, context.FilletTrace, context.RootParameter, join.FilletParameter,
                spec.ChordToleranceMm, 0, ref acceptedDeviation);
            flanks[flanks.Count - 1] = join.Point;
            var rack = new List<V2>();
            // The flank envelope uses a fresh list so its first sample can also become the join
            // point. That point is skipped when merging, so no vertex is duplicated.
            AppendAdaptive(rack, context.RackTrace, join.RackParameter, context.TipParameter,
                spec.ChordToleranceMm, 0, ref acceptedDeviation);
            rack[0] = join.Point;
            for (int i = 1; i < rack.Count; i++) flanks.Add(rack[i]);

            // Turns the flank clockwise by a quarter of the angular pitch, π/(2N), which is 4.5°
            // for 20 teeth, before the tooth is built by mirroring across the X axis.
            double rotation = Math.PI / (2 * spec.ToothCount);
            for (int i = 0; i < flanks.Count; i++) flanks[i] = flanks[i].Rotate(-rotation);
            // BuildOneTooth expects the lower flank, ending below the X axis. If the tip landed
            // above it, the whole flank is reflected.
            if (flanks[flanks.Count - 1].Y > 0)
                for (int i = 0; i < flanks.Count; i++) flanks[i] = flanks[i].MirrorY();
            // Snapping the end points onto the exact root and outside radii lets both arcs start
            // precisely on their circles, whatever error sampling or the join left.
            ForceRadius(flanks, 0, context.RootRadius);
            ForceRadius(flanks, flanks.Count - 1, context.OutsideRadius);

            var tooth = BuildOneTooth(flanks, context.OutsideRadius, context.RootRadius,
                2 * Math.PI / spec.ToothCount, spec.ChordToleranceMm, ref acceptedDeviation);
            var points = new List<Point2Mm>(tooth.Count * spec.ToothCount);
            // Teeth are spaced one pitch, 2π/N, apart; that is 18° for 20 teeth.
            double pitch = 2 * Math.PI / spec.ToothCount;
            for (int toothIndex = 0; toothIndex < spec.ToothCount; toothIndex++)
            {
                double angle = toothIndex * pitch;
                // Tooth 0 keeps all its points. Later teeth skip index 0 because the previous
                // tooth's root arc already ended on that point, one pitch on.
                for (int pointIndex = toothIndex == 0 ? 0 : 1; pointIndex < tooth.Count; pointIndex++)
                {
                    V2 point = tooth[pointIndex].Rotate(angle);
                    points.Add(new Point2Mm(point.X, point.Y));
                }
            }
            // After a full turn the last root arc ends on the very first point, so that closing
            // duplicate is dropped and each vertex appears once.
            if (points.Count > 1 && Distance(points[0], points[points.Count - 1]) < 1e-8)
                points.RemoveAt(points.Count - 1);
            // Fewer than 8 points per tooth or more than 20000 in total is refused; at 300 teeth
            // that allows about 66 points each.
            if (points.Count < spec.ToothCount * 8 || points.Count > 20000)
                throw new InvalidOperationException("Rack-generated gear perimeter has an unsafe point count: " + points.Count + ".");
            EnsureFiniteAndDistinct(points, spec.ChordToleranceMm);
            // Radii are doubled into diameters, but the cutter tip radius stays a radius.
            // acceptedDeviation can exceed ChordToleranceMm where bisection stopped at its depth
            // limit.
            return new RackGeneratedSpurGearProfile(points, context.PitchRadius * 2, context.BaseRadius * 2,
                context.OutsideRadius * 2, context.RootRadius * 2, context.CutterTipRadius, acceptedDeviation);
        }

        /// <summary>
        /// From a lower flank running root to tip, builds one tooth plus the root gap after it: the
        /// flank, the tip arc to the mirrored tip, the mirrored flank back down, then the root arc
        /// to where the next tooth's flank begins. The last point equals the next tooth's first
        /// point.
        /// </summary>
        private static List<V2> BuildOneTooth(IList<V2> lower, double outsideRadius, double rootRadius,
            double toothPitch, double tolerance, ref double acceptedDeviation)
        {
            var tooth = new List<V2>();
            for (int i = 0; i < lower.Count; i++) tooth.Add(lower[i]);
            V2 topRight = lower[lower.Count - 1];
            // The tip lies below the X axis, so this angle is negative and the tip arc sweeps
            // through zero to its mirror, for example from −0.1 to +0.1 rad.
            double halfThickness = topRight.Angle;
            AppendArc(tooth, outsideRadius, halfThickness, -halfThickness, tolerance, ref acceptedDeviation);
            // Starts at Count − 2 because the mirrored tip was already added as the tip arc's end
            // point.
            for (int i = lower.Count - 2; i >= 0; i--) tooth.Add(lower[i].MirrorY());
            V2 rootStart = tooth[tooth.Count - 1];
            // The next flank starts one pitch on; with an 18° pitch and lower[0] at −6°, the root
            // arc runs from +6° to 12°.
            double nextTooth = toothPitch + lower[0].Angle;
            AppendArc(tooth, rootRadius, rootStart.Angle, nextTooth, tolerance, ref acceptedDeviation);
            return tooth;
        }

        /// <summary>
        /// Samples the curve by recursive bisection in parameter space. The start point is added
        /// only to an empty list so calls can chain, and each accepted piece appends its end point
        /// in order.
        /// </summary>
        private static void AppendAdaptive(IList<V2> result, Func<double, V2> curve, double start,
            double end, double tolerance, int depth, ref double maximumDeviation)
        {
            V2 first = curve(start), last = curve(end);
            if (result.Count == 0) result.Add(first);
            AppendAdaptiveSegment(result, curve, start, first, end, last, tolerance, depth, ref maximumDeviation);
        }

        private static void AppendAdaptiveSegment(IList<V2> result, Func<double, V2> curve,
            double start, V2 first, double end, V2 last, double tolerance, int depth, ref double maximumDeviation)
        {
            double middle = (start + end) / 2;
            V2 mid = curve(middle);
            // Chord error is judged only at the curve point for the parameter midpoint.
            double deviation = DistanceToSegment(mid, first, last);
            // Depth is capped at 20, so one call makes at most 2^20 pieces; a piece accepted at
            // the cap records its larger deviation.
            if (deviation > tolerance && depth < 20)
            {
                AppendAdaptiveSegment(result, curve, start, first, middle, mid, tolerance, depth + 1, ref maximumDeviation);
                AppendAdaptiveSegment(result, curve, middle, mid, end, last, tolerance, depth + 1, ref maximumDeviation);
            }
            else
            {
                maximumDeviation = Math.Max(maximumDeviation, deviation);
                result.Add(last);
            }
        }

        /// <summary>
        /// Appends counter-clockwise arc points after startAngle, up to and including endAngle. The
        /// step follows from the sagitta r(1 − cos(θ/2)) ≤ tolerance. With r = 22 and tolerance
        /// 0.005, the cosine is 0.999773 and the step limit is about 0.0426 rad, so a 0.2 rad sweep
        /// needs 5 segments.
        /// </summary>
        private static void AppendArc(IList<V2> result, double radius, double startAngle, double endAngle,
            double tolerance, ref double maximumDeviation)
        {
            double sweep = endAngle - startAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            // Clamping keeps Acos defined when the tolerance exceeds twice the radius.
            double cosine = Math.Max(-1, Math.Min(1, 1 - tolerance / radius));
            double maximumStep = 2 * Math.Acos(cosine);
            // A zero step (tolerance 0) or NaN (0/0) falls back to one-degree steps.
            if (maximumStep <= 0 || double.IsNaN(maximumStep)) maximumStep = Math.PI / 180;
            int segments = Math.Max(1, Convert.ToInt32(Math.Ceiling(sweep / maximumStep)));
            double step = sweep / segments;
            // Records the sagitta of the actual step, which may be smaller than the limit.
            maximumDeviation = Math.Max(maximumDeviation, radius * (1 - Math.Cos(step / 2)));
            for (int i = 1; i <= segments; i++) result.Add(V2.Polar(radius, startAngle + step * i));
        }

        private static void ForceRadius(IList<V2> points, int index, double radius)
        {
            points[index] = points[index].Normalize(radius);
        }

        private static void EnsureFiniteAndDistinct(IList<Point2Mm> points, double tolerance)
        {
            // Duplicates are judged relative to the tolerance with a 1e-9 mm floor: 0.005 gives
            // 5e-8 mm and 0.0005 gives 5e-9 mm.
            double duplicateTolerance = Math.Max(1e-9, tolerance * 1e-5);
            for (int i = 0; i < points.Count; i++)
            {
                Point2Mm p = points[i];
                if (double.IsNaN(p.X) || double.IsInfinity(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                    throw new InvalidOperationException("Rack-generated gear contains a non-finite point.");
                // The modulo also compares the last point with the first, treating the outline as
                // closed.
                Point2Mm next = points[(i + 1) % points.Count];
                if (Distance(p, next) <= duplicateTolerance)
                    throw new InvalidOperationException("Rack-generated gear contains an adjacent duplicate or zero-length segment.");
            }
        }

        private static double Distance(Point2Mm left, Point2Mm right)
        {
            double x = left.X - right.X, y = left.Y - right.Y;
            return Math.Sqrt(x * x + y * y);
        }

        private static double DistanceToSegment(V2 point, V2 start, V2 end)
        {
            V2 d = end - start;
            double length2 = d.Dot(d);
            // A segment with squared length ≤ 1e-24 falls back to the distance from its start.
            if (length2 <= 1e-24) return (point - start).Norm;
            // Clamping to [0, 1] measures to the nearer end point when the projection falls
            // outside the segment.
            double fraction = Math.Max(0, Math.Min(1, (point - start).Dot(d) / length2));
            return (point - (start + d * fraction)).Norm;
        }

        /// <summary>
        /// Bounds are inclusive, and RequireRange also rejects NaN and infinities. ToothCount is
        /// checked separately in 6..300.
        /// </summary>
        private static void Validate(RackGeneratedSpurGearSpec spec)
        {
            if (spec.ToothCount < 6 || spec.ToothCount > 300) throw new ArgumentOutOfRangeException("ToothCount", "ToothCount must be between 6 and 300.");
            RequireRange(spec.ModuleMm, 0.1, 50, "ModuleMm");
            RequireRange(spec.PressureAngleDeg, 5, 45, "PressureAngleDeg");
            RequireRange(spec.AddendumCoefficient, 0.2, 2.0, "AddendumCoefficient");
            RequireRange(spec.DedendumCoefficient, 0.2, 2.5, "DedendumCoefficient");
            RequireRange(spec.ClearanceCoefficient, 0, 1.0, "ClearanceCoefficient");
            RequireRange(spec.CutterTipRadiusCoefficient, 0, 1.0, "CutterTipRadiusCoefficient");
            RequireRange(spec.ProfileShiftCoefficient, -1, 1, "ProfileShiftCoefficient");
            // Backlash may be at most half the circular pitch, πm/2, which is about 3.14 mm for
            // module 2.
            RequireRange(spec.BacklashMm, 0, Math.PI * spec.ModuleMm / 2, "BacklashMm");
            RequireRange(spec.ChordToleranceMm, 0.0005, 0.05, "ChordToleranceMm");
            // Keeps dedendum − clearance positive; EnvelopeContext uses that depth for the rack's
            // lower flank point.
            if (spec.DedendumCoefficient <= spec.ClearanceCoefficient)
                throw new ArgumentException("DedendumCoefficient must exceed ClearanceCoefficient.");
            // Uses the same root radius formula as EnvelopeContext. For 6 teeth, module 1, shift
            // −1 and dedendum 2.5, it gives 3 − 3.5 = −0.5 mm, which is refused.
            double root = spec.ModuleMm * spec.ToothCount / 2 + spec.ModuleMm * (spec.ProfileShiftCoefficient - spec.DedendumCoefficient);
            if (root <= 0) throw new ArgumentException("The selected rack and profile shift produce a non-positive root radius.");
        }

        private static void RequireRange(double value, double minimum, double maximum, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
                throw new ArgumentOutOfRangeException(name);
        }

        /// <summary>
        /// Rolling model: the rack shifts along Y by PitchRadius·t while the frame turns by t,
        /// sweeping the flank line and tip circle. The constructor fixes the radii, rack reference
        /// points and parameter ranges that the traces and FindFlankJoin use.
        /// </summary>
        private sealed class EnvelopeContext
        {
            private readonly RackGeneratedSpurGearSpec spec;
            private readonly double alpha;
            private readonly V2 rackUpper, rackLower, filletCenter;

            public EnvelopeContext(RackGeneratedSpurGearSpec spec)
            {
                this.spec = spec;
                alpha = spec.PressureAngleDeg * Math.PI / 180;
                PitchRadius = spec.ModuleMm * spec.ToothCount / 2;
                BaseRadius = PitchRadius * Math.Cos(alpha);
                OutsideRadius = PitchRadius + spec.ModuleMm * (spec.ProfileShiftCoefficient + spec.AddendumCoefficient);
                RootRadius = PitchRadius + spec.ModuleMm * (spec.ProfileShiftCoefficient - spec.DedendumCoefficient);
                // The tip radius is the coefficient times the module, capped at m·c/(1 − sin α).
                // With module 2, clearance 0.25 and α = 20°, the cap is 0.5/0.658 ≈ 0.76 mm.
                CutterTipRadius = Math.Min(spec.CutterTipRadiusCoefficient * spec.ModuleMm,
                    spec.ModuleMm * spec.ClearanceCoefficient / (1.0 - Math.Sin(alpha)));
                // In this frame X is radial. The reference point sits at pitch radius plus shift,
                // offset in Y by half the backlash.
                V2 pitchLine = new V2(PitchRadius + spec.ModuleMm * spec.ProfileShiftCoefficient, spec.BacklashMm / 2);
                // Direction (1, tan α) tilts by the pressure angle. rackUpper and rackLower lie
                // along it, at addendum and at dedendum − clearance from the reference point.
                V2 direction = new V2(1, Math.Tan(alpha));
                rackUpper = pitchLine + direction * (spec.ModuleMm * spec.AddendumCoefficient);
                rackLower = pitchLine - direction * (spec.ModuleMm * (spec.DedendumCoefficient - spec.ClearanceCoefficient));
                V2 rackTip = pitchLine - direction * (spec.ModuleMm * spec.DedendumCoefficient);
                // The fillet center is offset from the rack tip point by (ρ, −ρ/tan((π/2 + α)/2));
                // with α = 20° the Y offset is about −0.70ρ.
                filletCenter = rackTip + new V2(CutterTipRadius, -CutterTipRadius / Math.Tan((Math.PI / 2 + alpha) / 2));
                // For module 2, any center below −1.571 mm in Y is refused.
                if (filletCenter.Y < -Math.PI * spec.ModuleMm / 4)
                    throw new ArgumentException("The rack tip radius reaches the tooth-space center; choose a smaller cutter tip radius.");

                // TipParameter is where the flank envelope reaches the outside radius, found by
                // minimizing |radius − OutsideRadius| over [0, π/2 − α].
                TipParameter = Minimize(0, Math.PI / 2 - alpha, t => Math.Abs(RackTrace(t).Norm - OutsideRadius), 1e-12);
                double angularPitch = -2 * alpha;
                // Minimizes the envelope radius over [−2α, 0]; Minimize swaps the reversed bounds
                // itself.
                double maximumAngle = Minimize(0, angularPitch, t => RackTrace(t).Norm, 1e-12);
                // Where the flank envelope crosses RootRadius between 0 and that minimum; FindRoot
                // returns the nearer end point if the sign never changes.
                InvoluteEndParameter = FindRoot(0, maximumAngle, t => RackTrace(t).Norm - RootRadius, 1e-12);
                double scan = 0;
                int guard = 0;
                while (ShiftRotate(scan, filletCenter).Norm < OutsideRadius && guard++ < 1000) scan -= 0.05;
                double right = 0.05;
                guard = 0;
                while (ShiftRotate(right, filletCenter).Norm < OutsideRadius && guard++ < 1000) right += 0.05;
                if (guard >= 1000) throw new InvalidOperationException("Could not bracket the rack-cutter fillet envelope.");
                FilletStartParameter = scan;
                // RootParameter is the fillet-envelope point nearest the origin within the
                // bracket.
                RootParameter = Minimize(scan, right, t => FilletTrace(t).Norm, 1e-12);
            }
            public double PitchRadius { get; private set; }
            public double BaseRadius { get; private set; }
            public double OutsideRadius { get; private set; }
            public double RootRadius { get; private set; }
            public double CutterTipRadius { get; private set; }
            public double TipParameter { get; private set; }
            public double InvoluteEndParameter { get; private set; }
            public double FilletStartParameter { get; private set; }
            public double RootParameter { get; private set; }

            /// <summary>
            /// Returns the flank-line envelope point at t: the point p1 + s·d1 whose velocity is
            /// parallel to the line, from (dp1 + s·dd1) × d1 = 0, giving s = −u. A near-zero cross
            /// product leaves s undefined and throws.
            /// </summary>
            public V2 RackTrace(double parameter)
            {
                V2 p1 = ShiftRotate(parameter, rackUpper);
                V2 d1 = ShiftRotate(parameter, rackLower) - p1;
                V2 dp1 = ShiftRotateDerivative(parameter, rackUpper);
                V2 dd1 = ShiftRotateDerivative(parameter, rackLower) - dp1;
                double cross = dd1.Cross(d1);
                if (Math.Abs(cross) < 1e-18) throw new InvalidOperationException("Rack flank envelope is singular.");
                double u = dp1.Cross(d1) / cross;
                return p1 - d1 * u;
            }

            /// <summary>
            /// Returns the cutter-tip envelope point: on the tip circle, one of the two points
            /// where the radius is perpendicular to the center's velocity.
            /// </summary>
            public V2 FilletTrace(double parameter)
            {
                V2 center = ShiftRotate(parameter, filletCenter);
                V2 d = ShiftRotateDerivative(parameter, filletCenter).Normalize(CutterTipRadius);
                V2 first = center + d.Rotate(-Math.PI / 2), second = center + d.Rotate(Math.PI / 2);
                return first.X - first.Y < second.X - second.Y ? first : second;
            }

            /// <summary>
            /// Finds where the flank and fillet envelopes meet by polyline intersection: 1200 flank
            /// samples against 500 fillet samples, about 600,000 segment pairs. Among crossings
            /// inside the root-to-outside band, widened by the chord tolerance, the one farthest
            /// from the center wins. Its parameters are interpolated linearly within the hit
            /// segments.
            /// </summary>
            public Join FindFlankJoin()
            {
                Sample[] rack = SampleCurve(RackTrace, TipParameter, InvoluteEndParameter, 1200);
                Sample[] fillet = SampleCurve(FilletTrace, FilletStartParameter, RootParameter, 500);
                Join best = null;
                for (int a = 0; a < rack.Length - 1; a++)
                    for (int b = 0; b < fillet.Length - 1; b++)
                    {
                        double u, v;
                        V2 point;
                        if (!SegmentIntersection(rack[a].Point, rack[a + 1].Point,
                                fillet[b].Point, fillet[b + 1].Point, out u, out v, out point)) continue;
                        double radius = point.Norm;
                        if (radius < RootRadius - spec.ChordToleranceMm || radius > OutsideRadius + spec.ChordToleranceMm) continue;
                        if (best != null && radius <= best.Point.Norm) continue;
                        double rp = Lerp(rack[a].Parameter, rack[a + 1].Parameter, u);
                        double fp = Lerp(fillet[b].Parameter, fillet[b + 1].Parameter, v);
                        best = new Join(rp, fp, point);
                    }
                // With no crossing, a nested golden-section search finds the closest approach. For
                // each flank parameter the inner search finds the nearest fillet parameter, and
                // the outer search minimizes that squared distance.
                if (best == null)
                {
                    double rackParameter = Minimize(InvoluteEndParameter, TipParameter,
                        rackValue =>
                        {
                            double inner = Minimize(FilletStartParameter, RootParameter,
                                value => (RackTrace(rackValue) - FilletTrace(value)).Dot(RackTrace(rackValue) - FilletTrace(value)), 1e-11);
                            V2 difference = RackTrace(rackValue) - FilletTrace(inner);
                            return difference.Dot(difference);
                        }, 1e-11);
                    double filletParameter = Minimize(FilletStartParameter, RootParameter,
                        value => { V2 d = RackTrace(rackParameter) - FilletTrace(value); return d.Dot(d); }, 1e-12);
                    V2 rackPoint = RackTrace(rackParameter), filletPoint = FilletTrace(filletParameter);
                    double joinDistance = (rackPoint - filletPoint).Norm;
                    // The gap may be at most max(1e-6, tolerance/10), which is 0.0005 mm for
                    // tolerance 0.005; the join is then the midpoint of the two points.
                    if (joinDistance > Math.Max(1e-6, spec.ChordToleranceMm * 0.1))
                        throw new InvalidOperationException("The rack flank and cutter-tip envelope join gap exceeds tolerance: " + joinDistance + " mm.");
                    best = new Join(rackParameter, filletParameter, (rackPoint + filletPoint) * 0.5);
                }
                return best;
            }

            /// <summary>
            /// Places a rack point in the gear frame: it is shifted along Y by −PitchRadius·t,
            /// matching the pitch-circle arc length, then rotated by t.
            /// </summary>
            private V2 ShiftRotate(double parameter, V2 point)
            {
                return (point + new V2(0, -PitchRadius * parameter)).Rotate(parameter);
            }

            /// <summary>
            /// Analytic t-derivative of ShiftRotate: the point rotated a further quarter turn, plus
            /// R(sin t + t cos t, −cos t + t sin t) from the rotated shift.
            /// </summary>
            private V2 ShiftRotateDerivative(double parameter, V2 point)
            {
                return point.Rotate(parameter + Math.PI / 2) + new V2(
                    PitchRadius * (Math.Sin(parameter) + parameter * Math.Cos(parameter)),
                    PitchRadius * (-Math.Cos(parameter) + parameter * Math.Sin(parameter)));
            }
        }

        private sealed class Join
        {
            public Join(double rackParameter, double filletParameter, V2 point)
            {
                RackParameter = rackParameter; FilletParameter = filletParameter; Point = point;
            }
            public double RackParameter { get; private set; }
            public double FilletParameter { get; private set; }
            public V2 Point { get; private set; }
        }

        private sealed class Sample
        {
            public Sample(double parameter, V2 point) { Parameter = parameter; Point = point; }
            public double Parameter { get; private set; }
            public V2 Point { get; private set; }
        }

        /// <summary>
        /// Takes count samples with both end points included, spaced (end − start)/(count − 1);
        /// count must be at least 2.
        /// </summary>
        private static Sample[] SampleCurve(Func<double, V2> curve, double start, double end, int count)
        {
            Sample[] samples = new Sample[count];
            for (int i = 0; i < count; i++)
            {
                double t = start + (end - start) * i / (count - 1.0);
                samples[i] = new Sample(t, curve(t));
            }
            return samples;
        }

        /// <summary>
        /// Solves firstStart + u·a = secondStart + v·b with 2D cross products. Pairs with |a × b|
        /// &lt; 1e-15 are treated as parallel and report no hit.
        /// </summary>
        private static bool SegmentIntersection(V2 firstStart, V2 firstEnd, V2 secondStart, V2 secondEnd,
            out double firstFraction, out double secondFraction, out V2 point)
        {
            V2 firstDirection = firstEnd - firstStart, secondDirection = secondEnd - secondStart;
            double cross = firstDirection.Cross(secondDirection);
            firstFraction = 0; secondFraction = 0; point = default(V2);
            if (Math.Abs(cross) < 1e-15) return false;
            V2 offset = secondStart - firstStart;
            firstFraction = offset.Cross(secondDirection) / cross;
            secondFraction = offset.Cross(firstDirection) / cross;
            // The bounds are inclusive, so a crossing exactly on a shared sample can be reported
            // by neighbouring pairs too.
            if (firstFraction < 0 || firstFraction > 1 || secondFraction < 0 || secondFraction > 1) return false;
            point = firstStart + firstDirection * firstFraction;
            return true;
        }

        /// <summary>
        /// Golden-section search assuming one valley between the bounds. Each pass shrinks the
        /// bracket by 0.618 and reuses one earlier value, so a width of 1 reaches 1e-12 in about 58
        /// passes. Returns the final midpoint.
        /// </summary>
        private static double Minimize(double left, double right, Func<double, double> function, double tolerance)
        {
            if (right < left) { double t = left; left = right; right = t; }
            double ratio = (1 + Math.Sqrt(5)) / 2;
            double c = right - (right - left) / ratio, d = left + (right - left) / ratio;
            double fc = function(c), fd = function(d);
            while (Math.Abs(right - left) > tolerance)
            {
                if (fc < fd) { right = d; d = c; fd = fc; c = right - (right - left) / ratio; fc = function(c); }
                else { left = c; c = d; fc = fd; d = left + (right - left) / ratio; fd = function(d); }
            }
            return (left + right) / 2;
        }

        /// <summary>
        /// Bisection for a sign change. The bounds are swapped so the function is not positive at
        /// left; with no sign change, the end point with the smaller |f| is returned instead.
        /// </summary>
        private static double FindRoot(double left, double right, Func<double, double> function, double tolerance)
        {
            double fl = function(left), fr = function(right);
            if (fl * fr > 0) return Math.Abs(fl) < Math.Abs(fr) ? left : right;
            if (fl > fr) { double t = left; left = right; right = t; }
            while (Math.Abs(right - left) > tolerance)
            {
                double middle = (left + right) / 2;
                if (function(middle) < 0) left = middle; else right = middle;
            }
            return (left + right) / 2;
        }

        private static double Lerp(double start, double end, double fraction)
        {
            return start + (end - start) * fraction;
        }

        /// <summary>
        /// 2D millimetre vector. Rotate turns counter-clockwise, MirrorY reflects across the X
        /// axis, and Cross returns the scalar z-component.
        /// </summary>
        private struct V2
        {
            public double X, Y;
            public V2(double x, double y) { X = x; Y = y; }
            public double Norm { get { return Math.Sqrt(X * X + Y * Y); } }
            /// <summary>
            /// Atan2 yields (−π, π], so a point below the X axis has a negative angle.
            /// </summary>
            public double Angle { get { return Math.Atan2(Y, X); } }
            public V2 Rotate(double angle)
            {
                double c = Math.Cos(angle), s = Math.Sin(angle);
                return new V2(X * c - Y * s, X * s + Y * c);
            }
            public V2 MirrorY() { return new V2(X, -Y); }
            public V2 Normalize(double length)
            {
                double n = Norm;
                if (n <= 1e-18) throw new InvalidOperationException("Cannot normalize a zero vector.");
                return this * (length / n);
            }
            public double Dot(V2 other) { return X * other.X + Y * other.Y; }
            public double Cross(V2 other) { return X * other.Y - Y * other.X; }
            public static V2 Polar(double radius, double angle)
            {
                return new V2(radius * Math.Cos(angle), radius * Math.Sin(angle));
            }
            public static V2 operator +(V2 left, V2 right) { return new V2(left.X + right.X, left.Y + right.Y); }
            public static V2 operator -(V2 left, V2 right) { return new V2(left.X - right.X, left.Y - right.Y); }
            public static V2 operator *(V2 value, double scale) { return new V2(value.X * scale, value.Y * scale); }
        }
    }
}
