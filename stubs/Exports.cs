// Stand-in for the CAD application's exchange files (SolidWorks.Interop.sldworks): exports by
// extension and imports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorks
    {
        public object GetImportFileData(string fileName) { throw StandIn.Todo("SldWorks.GetImportFileData"); }
        public ModelDoc2 LoadFile4(string fileName, string argumentString, object importData, ref int errors) { throw StandIn.Todo("SldWorks.LoadFile4"); }
    }

    public partial class ModelDocExtension
    {
        /// <summary>Writes the document to a file of the kind its extension names.</summary>
        partial void Export(string fileName, string extension, object exportData, ref bool exported)
        {
            if (extension == ".pdf") { Exchange.WritePdf(Doc, fileName); exported = true; }
            else if (extension == ".dxf") { Exchange.WriteDxf(Doc, fileName); exported = true; }
        }
    }

    /// <summary>The plainest valid exchange files, made from the document's edges as seen from its current view.</summary>
    internal static class Exchange
    {
        /// <summary>The document's edges as screen polylines in millimetres.</summary>
        private static List<List<double[]>> Lines(ModelDoc2 doc)
        {
            return doc.Wires().Select(wire => wire.Select(p => Preview.Project(p, doc.ViewOrientation)).Select(p => new[] { p[0] * 1000, p[1] * 1000 }).ToList()).ToList();
        }

        /// <summary>A one-page PDF: the lines scaled onto an A4 landscape page.</summary>
        public static void WritePdf(ModelDoc2 doc, string path)
        {
            var lines = Lines(doc);
            var points = lines.SelectMany(line => line).ToList();
            double minX = points.Count == 0 ? 0 : points.Min(p => p[0]), minY = points.Count == 0 ? 0 : points.Min(p => p[1]);
            double size = points.Count == 0 ? 1 : Math.Max(points.Max(p => p[0]) - minX, points.Max(p => p[1]) - minY);
            double scale = 500 / Math.Max(size, 1e-9);
            var content = new StringBuilder("0.5 w\n");
            foreach (var line in lines.Where(line => line.Count > 1))
                content.Append(string.Join(" ", line.Select((p, i) => string.Format(CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2}", 40 + (p[0] - minX) * scale, 40 + (p[1] - minY) * scale, i == 0 ? "m" : "l")))).Append(" S\n");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        /// <summary>A DXF of LINE entities, in millimetres.</summary>
        public static void WriteDxf(ModelDoc2 doc, string path)
        {
            var dxf = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (var line in Lines(doc))
                for (int i = 1; i < line.Count; i++)
                    dxf.AppendFormat(CultureInfo.InvariantCulture, "0\nLINE\n8\n0\n10\n{0}\n20\n{1}\n30\n0\n11\n{2}\n21\n{3}\n31\n0\n", line[i - 1][0], line[i - 1][1], line[i][0], line[i][1]);
            File.WriteAllText(path, dxf.Append("0\nENDSEC\n0\nEOF\n").ToString(), Encoding.ASCII);
        }
    }

    public partial class PartDoc
    {
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, double[] alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views) { throw StandIn.Todo("PartDoc.ExportToDWG2"); }
    }
}
