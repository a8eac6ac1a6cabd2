/*
 * Builds the outline of the gear's center bore as 2D points in meters. The outline is either a
 * round hole with one rectangular keyway slot at the top, or a hole with six radial spline
 * grooves, chosen from the bore feature setting. Each outline is an open list of points whose last
 * point joins back to the first when drawn. It is returned as the only contour of the result.
 */
using System;
using System.Collections.Generic;

namespace _tellezo.SolidWorksDemo
{
    internal static class BoreFeatureProfile
    {
        public static List<List<Point2>> Create(GearParameters parameters)
        {
            // The ordinal comparison works because the stored value is the canonical spelling
            // returned by the allowed choices. Any other value falls back to the keyway outline.
            var outer = string.Equals(parameters.BoreFeature, GearParameters.BoreFeatureSpline, StringComparison.Ordinal)
                ? CreateSplineContour(parameters)
                : CreateKeywayContour(parameters);
            return new List<List<Point2>> { outer };
        }

        private static List<Point2> CreateKeywayContour(GearParameters parameters)
        {
            // Dividing the diameter in millimeters by 2000 gives the radius in meters. The default
            // 16 mm bore gives 0.008.
            var baseRadius = parameters.BoreDiameterMm / 2000.0;
            // Capping at 0.8 of the radius keeps the slot narrower than the hole, so the square
            // root below stays real. The default 5 mm keyway gives 0.0025.
            var halfWidth = Math.Min(parameters.KeywayWidthMm / 2000.0, baseRadius * 0.8);
            // This is the height where the slot's side walls meet the circle. For the defaults it
            // is sqrt(0.008² − 0.0025²) ≈ 0.0076.
            var chordHeight = Math.Sqrt(baseRadius * baseRadius - halfWidth * halfWidth);
            var outerRadius = baseRadius + Millimeters(parameters.KeywayDepthMm);
            var baseStart = Math.Atan2(chordHeight, halfWidth);
            var baseEnd = Math.Atan2(chordHeight, -halfWidth);
            // The span is the angle swept counterclockwise from the left wall crossing, around the
            // bottom, to the right wall crossing. The arc therefore skips the part of the circle
            // under the slot.
            var span = baseStart + 2.0 * Math.PI - baseEnd;
            var points = new List<Point2>(52);
            points.Add(new Point2(halfWidth, chordHeight));
            points.Add(new Point2(halfWidth, outerRadius));
            points.Add(new Point2(-halfWidth, outerRadius));
            points.Add(new Point2(-halfWidth, chordHeight));

            // Indexes 1 to 47 give interior arc points only, because both end points are the wall
            // crossings already added. That makes 4 + 47 = 51 points.
            for (var index = 1; index < 48; index++)
            {
                var angle = baseEnd + span * index / 48.0;
                points.Add(Polar(baseRadius, angle));
            }

            return points;
        }

        private static List<Point2> CreateSplineContour(GearParameters parameters)
        {
            var rootRadius = parameters.BoreDiameterMm / 2000.0;
            var tipRadius = rootRadius + Millimeters(parameters.SplineDepthMm);
            // This is the half-angle one groove takes at the root radius, with its sine capped at
            // 0.42. Default: a 2.88 mm groove gives 1.44 / 8 = 0.18, about 0.18 rad.
            var rootHalfAngle = Math.Asin(Math.Min(0.42, Millimeters(parameters.SplineGrooveWidthMm / 2.0) / rootRadius));
            var points = new List<Point2>(48);

            for (var index = 0; index < 6; index++)
            {
                var spline = 2.0 * Math.PI * index / 6.0;
                var leftRoot = spline - rootHalfAngle;
                var rightRoot = spline + rootHalfAngle;
                points.Add(Polar(rootRadius, leftRoot));
                points.Add(Polar(tipRadius, leftRoot));
                points.Add(Polar(tipRadius, rightRoot));
                points.Add(Polar(rootRadius, rightRoot));

                // This is the left edge of the next groove, 60 degrees on. The four points between
                // the edges follow the root circle, so each groove adds 8 points and six grooves
                // give 48.
                var nextLeftRoot = spline + Math.PI / 3.0 - rootHalfAngle;
                for (var step = 1; step < 5; step++)
                {
                    var angle = rightRoot + (nextLeftRoot - rightRoot) * step / 5.0;
                    points.Add(Polar(rootRadius, angle));
                }
            }

            return points;
        }

        private static Point2 Polar(double radius, double angle)
        {
            return new Point2(radius * Math.Cos(angle), radius * Math.Sin(angle));
        }

        private static double Millimeters(double value)
        {
            return value / 1000.0;
        }
    }
}
