/*
 * Draws closed polygon contours into a new sketch as straight line segments. Create opens sketch
 * editing, confirms a sketch is active and switches the sketch manager to bulk insertion. It then
 * hands the contours to WriteSegments, which joins each point to the next and the last back to the
 * first while reporting progress and checking for cancellation. Whether writing succeeds or
 * throws, a finally block restores the earlier settings, leaves the sketch if it is still open,
 * redraws and releases the COM sketch manager.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace _tellezo.SolidWorksDemo
{
    internal static class SketchContourWriter
    {
        public static void Create(ModelDoc2 model, List<List<Point2>> contours,
            string contourLabel, string progressStage, int startPercent, int endPercent,
            Action throwIfCancelled)
        {
            if (contours == null || contours.Count == 0)
            {
                throw new InvalidOperationException(contourLabel + "为空。");
            }

            // Contours are counted and checked before the sketch is opened, so a malformed contour
            // fails without touching the model.
            var totalSegments = CountSegments(contours, contourLabel);
            var sketchManager = model.SketchManager;
            var previousAddToDb = false;
            var previousDisplayWhenAdded = true;
            var previousAutoSolve = true;
            var sketchOpened = false;
            var settingsCaptured = false;

            try
            {
                // The same InsertSketch(true) call is used again in RestoreSketchState to leave
                // sketch editing.
                sketchManager.InsertSketch(true);
                // Checking ActiveSketch confirms that the call opened a sketch rather than closing
                // one.
                sketchOpened = HasActiveSketch(sketchManager);
                if (!sketchOpened)
                {
                    throw new InvalidOperationException("SolidWorks 未能进入" + contourLabel + "草图编辑状态。");
                }

                // Settings are captured only once the sketch is open, and settingsCaptured tells
                // the finally block whether there is anything to restore.
                previousAddToDb = sketchManager.AddToDB;
                previousDisplayWhenAdded = sketchManager.DisplayWhenAdded;
                previousAutoSolve = sketchManager.AutoSolve;
                settingsCaptured = true;
                // Solving and per-entity display are turned off and direct database insertion is
                // turned on. Lines are then added without a solve or redraw after each one.
                sketchManager.AutoSolve = false;
                sketchManager.AddToDB = true;
                sketchManager.DisplayWhenAdded = false;
                WriteSegments(sketchManager, contours, contourLabel, progressStage,
                    startPercent, endPercent, totalSegments, throwIfCancelled);
            }
            finally
            {
                RestoreSketchState(model, sketchManager, sketchOpened, settingsCaptured,
                    previousAddToDb, previousDisplayWhenAdded, previousAutoSolve);
            }
        }

        private static int CountSegments(List<List<Point2>> contours, string contourLabel)
        {
            var total = 0;
            for (var contourIndex = 0; contourIndex < contours.Count; contourIndex++)
            {
                // A closed contour needs at least three points. Each point adds one segment, the
                // closing one from last to first included, so the 51-point keyway bore gives 51
                // segments.
                if (contours[contourIndex] == null || contours[contourIndex].Count < 3)
                {
                    throw new InvalidOperationException(contourLabel + "不是有效的闭合轮廓。");
                }

                total += contours[contourIndex].Count;
            }

            return total;
        }

        private static void WriteSegments(SketchManager sketchManager,
            List<List<Point2>> contours, string contourLabel, string progressStage,
            int startPercent, int endPercent, int totalSegments, Action throwIfCancelled)
        {
            var createdSegments = 0;
            // Progress is reported about eight times. With 51 segments the interval is 6, so
            // reports come at 6, 12, …, 48 and the final 51.
            var progressInterval = Math.Max(1, totalSegments / 8);
            for (var contourIndex = 0; contourIndex < contours.Count; contourIndex++)
            {
                var points = contours[contourIndex];
                for (var index = 0; index < points.Count; index++)
                {
                    // Cancellation is checked before every line, so a cancel stops between
                    // segments and the finally block in Create still leaves the sketch.
                    throwIfCancelled();
                    var start = points[index];
                    // The modulo wraps the last point to the first, closing the contour.
                    var end = points[(index + 1) % points.Count];
                    var segment = CreateLine(sketchManager, start, end, contourLabel,
                        createdSegments, totalSegments);
                    // The new segment is not needed, so its COM reference is released at once.
                    ReleaseCom(segment);
                    createdSegments++;

                    if (createdSegments == totalSegments || createdSegments % progressInterval == 0)
                    {
                        // Multiplying before dividing keeps the integer result accurate. For a 10
                        // to 40 range at 6 of 51 segments: 10 + 180 / 51 = 13.
                        var percent = startPercent
                            + (endPercent - startPercent) * createdSegments / totalSegments;
                        ProgressWriter.Progress(progressStage,
                            string.Format("正在写入{0} {1}/{2}", contourLabel,
                                createdSegments, totalSegments),
                            percent);
                    }
                }
            }
        }

        private static SketchSegment CreateLine(SketchManager sketchManager, Point2 start,
            Point2 end, string contourLabel, int createdSegments, int totalSegments)
        {
            SketchSegment segment;
            try
            {
                // Z is 0 because the points are 2D sketch coordinates.
                segment = sketchManager.CreateLine(start.X, start.Y, 0, end.X, end.Y, 0);
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                // The COM error is rethrown with the 1-based segment number across all contours,
                // the total count and the HRESULT in hex.
                throw new InvalidOperationException(string.Format(
                    "创建{0}失败（第 {1}/{2} 条，HRESULT 0x{3:X8}）：{4}",
                    contourLabel, createdSegments + 1, totalSegments,
                    exception.ErrorCode, exception.Message));
            }

            if (segment == null)
            {
                throw new InvalidOperationException(string.Format(
                    "创建{0}失败（第 {1}/{2} 条）。",
                    contourLabel, createdSegments + 1, totalSegments));
            }

            return segment;
        }

        private static void RestoreSketchState(ModelDoc2 model, SketchManager sketchManager,
            bool sketchOpened, bool settingsCaptured, bool previousAddToDb,
            bool previousDisplayWhenAdded, bool previousAutoSolve)
        {
            try
            {
                // Settings are restored in the reverse order they were set.
                if (settingsCaptured)
                {
                    sketchManager.DisplayWhenAdded = previousDisplayWhenAdded;
                    sketchManager.AddToDB = previousAddToDb;
                    sketchManager.AutoSolve = previousAutoSolve;
                }

                // The sketch is left only if this writer opened it and it is still active, because
                // another InsertSketch(true) would otherwise open a new sketch.
                if (sketchOpened && HasActiveSketch(sketchManager))
                {
                    sketchManager.InsertSketch(true);
                }

                // Redraws because per-entity display was turned off while writing.
                model.GraphicsRedraw2();
            }
            finally
            {
                // The sketch manager is released even if restoring settings or leaving the sketch
                // throws.
                ReleaseCom(sketchManager);
            }
        }

        private static bool HasActiveSketch(SketchManager sketchManager)
        {
            Sketch activeSketch = null;
            try
            {
                activeSketch = sketchManager.ActiveSketch;
                return activeSketch != null;
            }
            finally
            {
                // The release runs in finally, so the Sketch reference is freed even though only
                // its null test was needed.
                ReleaseCom(activeSketch);
            }
        }

        private static void ReleaseCom(object value)
        {
            // Null and non-COM values are skipped. An InvalidComObjectException from a wrapper
            // already cut off from its object is swallowed.
            if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
                }
                catch (System.Runtime.InteropServices.InvalidComObjectException)
                {
                }
            }
        }
    }
}
