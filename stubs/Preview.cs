// Stand-in for the CAD application's preview images (SolidWorks.Interop.sldworks SaveBMP):
// nothing is shaded; the document's edges are drawn as seen from its current view into a plain
// 24-bit BMP file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    internal static class Preview
    {
        /// <summary>Screen x and y of a model point for a standard view: front, top, right or isometric.</summary>
        internal static double[] Project(double[] p, int view)
        {
            if (view == 1) return new[] { p[0], p[1] };
            if (view == 5) return new[] { p[0], -p[2] };
            if (view == 4) return new[] { -p[2], p[1] };
            // Any view number other than the three above is drawn isometric here, whereas the
            // application's SaveBMP saves whatever orientation the view shows, such as back or
            // bottom.
            return new[] { (p[0] - p[2]) * 0.7071, p[1] * 0.8165 - (p[0] + p[2]) * 0.4082 };
        }

        public static void Write(ModelDoc2 doc, string path, int width, int height)
        {
            if (width <= 0) width = 640;
            if (height <= 0) height = 480;
            var wires = doc.Wires().Select(wire => wire.Select(p => Project(p, doc.ViewOrientation)).ToList()).Where(wire => wire.Count > 1).ToList();
            var pixels = Enumerable.Repeat((byte)255, width * height * 3).ToArray();
            Action<double[], double[]> draw = (a, b) =>
            {
                int steps = (int)Math.Max(1, Math.Max(Math.Abs(b[0] - a[0]), Math.Abs(b[1] - a[1])));
                for (int s = 0; s <= steps; s++)
                {
                    int x = (int)(a[0] + (b[0] - a[0]) * s / steps), y = (int)(a[1] + (b[1] - a[1]) * s / steps);
                    if (x >= 0 && x < width && y >= 0 && y < height) Array.Clear(pixels, (y * width + x) * 3, 3);
                }
            };
            var points = wires.SelectMany(wire => wire).ToList();
            if (points.Count > 0)
            {
                double minX = points.Min(p => p[0]), maxX = points.Max(p => p[0]), minY = points.Min(p => p[1]), maxY = points.Max(p => p[1]);
                // The edges are always refitted to 80 percent of the image and centred, so the
                // view's own zoom and pan are lost; the application's SaveBMP saves the view as it
                // is currently displayed.
                double scale = 0.8 * Math.Min(width / Math.Max(maxX - minX, 1e-9), height / Math.Max(maxY - minY, 1e-9));
                Func<double[], double[]> pixel = p => new[] { width / 2.0 + (p[0] - (minX + maxX) / 2) * scale, height / 2.0 + (p[1] - (minY + maxY) / 2) * scale };
                foreach (var wire in wires)
                    for (int i = 1; i < wire.Count; i++) draw(pixel(wire[i - 1]), pixel(wire[i]));
            }
            // The view's axis triad in the lower left corner, as the application shows it.
            foreach (var axis in new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } })
            {
                var tip = Project(axis, doc.ViewOrientation);
                draw(new double[] { 20, 20 }, new[] { 20 + 15 * tip[0], 20 + 15 * tip[1] });
            }
            int stride = (width * 3 + 3) & ~3;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + stride * height); writer.Write(0); writer.Write(54);
                writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
                writer.Write(0); writer.Write(stride * height); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
                for (int y = 0; y < height; y++)
                {
                    writer.Write(pixels, y * width * 3, width * 3);
                    writer.Write(new byte[stride - width * 3]);
                }
            }
        }
    }

    public partial class ModelDoc2
    {
        /// <summary>The polylines a preview draws, in model space.</summary>
        internal virtual IEnumerable<IList<double[]>> Wires() { yield break; }
    }

    public partial class PartDoc
    {
        internal override IEnumerable<IList<double[]>> Wires() { return Bodies.SelectMany(body => body.Edges).Select(edge => (IList<double[]>)edge.Samples().ToList()); }
    }
}
