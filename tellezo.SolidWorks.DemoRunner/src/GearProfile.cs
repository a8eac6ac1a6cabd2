/*
 * Computes the outer outline of a spur gear with involute tooth flanks, as a closed list of 2D
 * points in meters. Point2 is the coordinate type shared with the bore outline. Create walks the
 * teeth counterclockwise, and for each tooth it emits the left flank up to the tip circle, a
 * straight tip, the right flank back down, and a root point at the next tooth's start. At the end
 * it drops a last point that duplicates the first, so the closing segment stays implicit.
 */
using System;
using System.Collections.Generic;

namespace _tellezo.SolidWorksDemo
{
    internal struct Point2
    {
        public Point2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X;
        public double Y;
    }

    internal static class GearProfile
    {
        public static List<Point2> Create(GearParameters parameters)
        {
            var module = Millimeters(parameters.ModuleMm);
            var pitchRadius = module * parameters.Teeth / 2.0;
            // This is the base circle for the 20° pressure angle; the defaults give 0.04 × cos 20°
            // ≈ 0.03759 m.
            var baseRadius = pitchRadius * Math.Cos(Radians(GearParameters.PressureAngleDegrees));
            var addendum = pitchRadius + module;
            var rootRadius = pitchRadius - 1.25 * module;
            // Involute flanks exist only outside the base circle. The base circle lies above the
            // root while teeth ≤ 41, since z·(1 − cos 20°)/2 < 1.25 there. In that case the flanks
            // start at the base circle and a radial segment joins them to the root.
            var startRadius = Math.Max(baseRadius, rootRadius);
            var pitchAngle = 2.0 * Math.PI / parameters.Teeth;
            var pitchInvolute = InvoluteAngle(baseRadius, pitchRadius);
            // At the pitch circle the tooth and the gap each take half the pitch angle, so the
            // tooth's half-width there is a quarter of 2π/z.
            var halfTooth = Math.PI / (2.0 * parameters.Teeth);
            var points = new List<Point2>(parameters.Teeth * 10);

            for (var tooth = 0; tooth < parameters.Teeth; tooth++)
            {
                var center = tooth * pitchAngle;
                var startInvolute = InvoluteAngle(baseRadius, startRadius);
                // The flank angle at radius r is center ∓ halfTooth ∓ inv(pitch) ± inv(r). At r =
                // pitch this equals the half-width, and the tooth narrows toward the tip as inv
                // grows.
                var leftStart = center - halfTooth - pitchInvolute + startInvolute;
                var rightStart = center + halfTooth + pitchInvolute - startInvolute;

                // Only the first tooth adds its own root start, because each later tooth's root
                // start is the previous tooth's final gap point.
                if (tooth == 0)
                {
                    points.Add(Polar(rootRadius, leftStart));
                }

                if (startRadius - rootRadius > 1e-9)
                {
                    points.Add(Polar(startRadius, leftStart));
                }

                var lastLeftAngle = leftStart;
                // Samples are taken at thirds between the start and tip radii, and the third one
                // lands on the tip circle.
                for (var step = 1; step <= 3; step++)
                {
                    var radius = startRadius + (addendum - startRadius) * step / 3.0;
                    var involute = InvoluteAngle(baseRadius, radius);
                    var angle = center - halfTooth - pitchInvolute + involute;
                    points.Add(Polar(radius, angle));
                    lastLeftAngle = angle;
                }

                var tipLeftInvolute = InvoluteAngle(baseRadius, addendum);
                var tipRightAngle = center + halfTooth + pitchInvolute - tipLeftInvolute;
                // A single step draws a straight chord across the tip to the right flank's tip
                // point.
                for (var step = 1; step <= 1; step++)
                {
                    var angle = lastLeftAngle + (tipRightAngle - lastLeftAngle) * step / 1.0;
                    points.Add(Polar(addendum, angle));
                }

                // Steps 2 down to 0 mirror the left flank going down, and step 0 ends on the start
                // radius.
                for (var step = 2; step >= 0; step--)
                {
                    var radius = startRadius + (addendum - startRadius) * step / 3.0;
                    var involute = InvoluteAngle(baseRadius, radius);
                    var angle = center + halfTooth + pitchInvolute - involute;
                    points.Add(Polar(radius, angle));
                }

                if (startRadius - rootRadius > 1e-9)
                {
                    points.Add(Polar(rootRadius, rightStart));
                }

                var nextCenter = center + pitchAngle;
                var nextLeftStart = nextCenter - halfTooth - pitchInvolute + startInvolute;
                // This point is the next tooth's root start. For the last tooth it lies 2π past
                // the first point and coincides with it, and the check below removes it.
                for (var step = 1; step <= 1; step++)
                {
                    var angle = rightStart + (nextLeftStart - rightStart) * step / 1.0;
                    points.Add(Polar(rootRadius, angle));
                }
            }

            if (points.Count > 1 && Distance(points[0], points[points.Count - 1]) < 1e-9)
            {
                points.RemoveAt(points.Count - 1);
            }

            return points;
        }

        private static double InvoluteAngle(double baseRadius, double radius)
        {
            // The clamp makes radii at or inside the base circle give angle 0 and involute 0
            // instead of NaN. At the pitch radius the cosine is cos 20°, giving tan(0.349) − 0.349
            // ≈ 0.0149 rad.
            var cosine = Math.Min(1.0, Math.Max(0.0, baseRadius / radius));
            var angle = Math.Acos(cosine);
            return Math.Tan(angle) - angle;
        }

        private static Point2 Polar(double radius, double angle)
        {
            return new Point2(radius * Math.Cos(angle), radius * Math.Sin(angle));
        }

        private static double Distance(Point2 left, Point2 right)
        {
            var dx = left.X - right.X;
            var dy = left.Y - right.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Millimeters(double value)
        {
            return value / 1000.0;
        }

        private static double Radians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
