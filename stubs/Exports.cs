// Stand-in for the CAD application's exchange files (SolidWorks.Interop.sldworks): exports by
// extension (PDF and DXF of the edges in view; STL, STEP, IGES and a Parasolid-named text file
// of the bodies' faces as triangles), the flat pattern of a part as a DXF, and imports of the
// STEP and IGES files it writes and of OBJ and STL meshes, as one faceted body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorks
    {
        /// <summary>The data a neutral import reads: the file itself; null for a missing file.</summary>
        public object GetImportFileData(string fileName) { return File.Exists(fileName) ? new ImportFileData { FileName = Path.GetFullPath(fileName) } : null; }

        /// <summary>
        /// Reads a STEP or IGES file as the stand-in's exports write them, or an OBJ or STL mesh in
        /// the units that preference 210 names (0 mm, 1 cm, 2 m, 3 inch, 4 feet), into a new unsaved
        /// part titled by the file's stem: one faceted body. Null with errors 2 for a missing file,
        /// 1 for one it cannot read or that holds no face.
        /// </summary>
        public ModelDoc2 LoadFile4(string fileName, string argumentString, object importData, ref int errors)
        {
            if (!File.Exists(fileName)) { errors = 2; return null; }
            int units = GetUserPreferenceIntegerValue(210);
            Body2 body;
            try { body = Exchange.Faceted(Exchange.Read(fileName, units >= 0 && units < 5 ? new[] { 0.001, 0.01, 1, 0.0254, 0.3048 }[units] : 0.001)); }
            catch (Exception exception) when (exception is FormatException || exception is IOException || exception is ArgumentException || exception is IndexOutOfRangeException || exception is KeyNotFoundException) { errors = 1; return null; }
            if (body.Faces.Count == 0) { errors = 1; return null; }
            var part = (PartDoc)ModelDoc2.Create(this, 1);
            part.Load(Record.Read(GetUserPreferenceStringValue(8)));
            part.Title = Path.GetFileNameWithoutExtension(fileName);
            FeatureManager.AddBody(part, body, false);
            part.AddFeature(part.NextName("Imported"), "BaseBody", null);
            return Show(part);
        }

        private sealed class ImportFileData { public string FileName; }
    }

    public partial class ModelDocExtension
    {
        /// <summary>Writes the document to a file of the kind its extension names.</summary>
        partial void Export(string fileName, string extension, object exportData, ref bool exported)
        {
            exported = true;
            if (extension == ".pdf") Exchange.WritePdf(Doc, fileName);
            else if (extension == ".dxf") Exchange.WriteDxf(Doc, fileName);
            // STL quality (preference 78): 0 coarse, which keeps every fourth point of a curve, 1 fine (also when unset).
            else if (extension == ".stl") Exchange.WriteStl(Doc, fileName, Doc.IntegerPreference(78, 1) == 0 ? 4 : 1);
            else if (extension == ".step" || extension == ".stp") Exchange.WriteStep(Doc, fileName);
            else if (extension == ".iges" || extension == ".igs") Exchange.WriteIges(Doc, fileName);
            else if (extension == ".x_t") Exchange.WriteParasolid(Doc, fileName);
            else exported = false;
        }
    }

    /// <summary>
    /// The plainest valid exchange files: drawings (PDF, DXF) of the document's edges as seen from
    /// its current view, and models (STL, STEP, IGES, Parasolid text) of its bodies' faces as
    /// triangles, in millimetres; and the faceted bodies read back from them.
    /// </summary>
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

        /// <summary>A DXF of the document's lines.</summary>
        public static void WriteDxf(ModelDoc2 doc, string path) { WriteDxf(Lines(doc), path); }

        /// <summary>A DXF of LINE entities along the polylines, given in millimetres.</summary>
        public static void WriteDxf(IEnumerable<List<double[]>> lines, string path)
        {
            var dxf = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (var line in lines)
                for (int i = 1; i < line.Count; i++)
                    dxf.AppendFormat(CultureInfo.InvariantCulture, "0\nLINE\n8\n0\n10\n{0}\n20\n{1}\n30\n0\n11\n{2}\n21\n{3}\n31\n0\n", line[i - 1][0], line[i - 1][1], line[i][0], line[i][1]);
            File.WriteAllText(path, dxf.Append("0\nENDSEC\n0\nEOF\n").ToString(), Encoding.ASCII);
        }

        private static string Name(ModelDoc2 doc) { return Path.GetFileNameWithoutExtension(doc.GetTitle() ?? string.Empty); }

        /// <summary>The point's coordinates in millimetres, in the format (by default the shortest that reads back exactly).</summary>
        private static string Mm(double[] point, string separator, string format = "R") { return string.Join(separator, point.Select(value => (value * 1000).ToString(format, CultureInfo.InvariantCulture))); }

        /// <summary>An ASCII STL of the facets, each with the normal of its winding.</summary>
        public static void WriteStl(ModelDoc2 doc, string path, int step)
        {
            var stl = new StringBuilder("solid " + Name(doc) + "\n");
            foreach (var facet in Facets(doc, step))
            {
                var normal = Geometry.Unit(Geometry.Cross(Geometry.Subtract(facet[1], facet[0]), Geometry.Subtract(facet[2], facet[0])));
                stl.Append("  facet normal ").Append(string.Join(" ", normal.Select(value => value.ToString("R", CultureInfo.InvariantCulture)))).Append("\n    outer loop\n");
                foreach (var point in facet) stl.Append("      vertex ").Append(Mm(point, " ")).Append("\n");
                stl.Append("    endloop\n  endfacet\n");
            }
            File.WriteAllText(path, stl.Append("endsolid ").Append(Name(doc)).Append("\n").ToString(), Encoding.ASCII);
        }

        /// <summary>A real number as STEP and IGES write it: always with its decimal point.</summary>
        private const string Real = "0.0##############";

        /// <summary>A STEP file (ISO 10303-21) holding the facets as one faceted B-rep of the document's product, in millimetres.</summary>
        public static void WriteStep(ModelDoc2 doc, string path)
        {
            var data = new List<string>();
            Func<string, string> add = entity => { data.Add("#" + (data.Count + 1) + "=" + entity + ";"); return "#" + data.Count; };
            var faces = Facets(doc, 1).Select(facet => add("FACE('',(" + add("FACE_OUTER_BOUND('',"
                + add("POLY_LOOP('',(" + string.Join(",", facet.Select(point => add("CARTESIAN_POINT('',(" + Mm(point, ",", Real) + "))"))) + "))") + ",.T.)") + "))")).ToList();
            var brep = add("FACETED_BREP(''," + add("CLOSED_SHELL('',(" + string.Join(",", faces) + "))") + ")");
            var context = add("(GEOMETRIC_REPRESENTATION_CONTEXT(3) GLOBAL_UNIT_ASSIGNED_CONTEXT((" + add("(LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.))") + ","
                + add("(NAMED_UNIT(*) PLANE_ANGLE_UNIT() SI_UNIT($,.RADIAN.))") + "," + add("(NAMED_UNIT(*) SI_UNIT($,.STERADIAN.) SOLID_ANGLE_UNIT())") + ")) REPRESENTATION_CONTEXT('',''))");
            var representation = add("FACETED_BREP_SHAPE_REPRESENTATION('',(" + brep + ")," + context + ")");
            var name = Name(doc).Replace("'", "''");
            var application = add("APPLICATION_CONTEXT('automotive design')");
            var product = add("PRODUCT('" + name + "','" + name + "','',(" + add("PRODUCT_CONTEXT(''," + application + ",'mechanical')") + "))");
            var definition = add("PRODUCT_DEFINITION('design',''," + add("PRODUCT_DEFINITION_FORMATION('',''," + product + ")") + "," + add("PRODUCT_DEFINITION_CONTEXT('part definition'," + application + ",'design')") + ")");
            add("SHAPE_DEFINITION_REPRESENTATION(" + add("PRODUCT_DEFINITION_SHAPE('',''," + definition + ")") + "," + representation + ")");
            var step = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('faceted model of " + name + "'),'2;1');\n");
            step.Append("FILE_NAME('" + Path.GetFileName(path).Replace("'", "''") + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "',(''),(''),'CAD stand-in','CAD stand-in','');\n");
            step.Append("FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n").Append(string.Join("\n", data)).Append("\nENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(path, step.ToString(), Encoding.ASCII);
        }

        /// <summary>An IGES file (fixed 80-column sections) holding each facet as a closed 3D polyline (entity 106, form 12), in millimetres.</summary>
        public static void WriteIges(ModelDoc2 doc, string path)
        {
            Func<string, string> text = value => value.Length + "H" + value;
            var stamp = text(DateTime.Now.ToString("yyyyMMdd.HHmmss", CultureInfo.InvariantCulture));
            var facets = Facets(doc, 1);
            var largest = (facets.SelectMany(facet => facet).SelectMany(point => point).Select(Math.Abs).DefaultIfEmpty(0).Max() * 1000).ToString(Real, CultureInfo.InvariantCulture);
            var global = Wrap(new[] { "1H,", "1H;", text(Name(doc)), text(Path.GetFileName(path)), text("CAD stand-in"), text("1.0"), "32", "38", "6", "308", "15", text(Name(doc)),
                "1.0", "2", "2HMM", "1", "1.0", stamp, "1.0E-6", largest, "", "", "11", "0", stamp }, 72);
            var entries = new List<string>();
            var parameters = new List<string>();
            foreach (var facet in facets)
            {
                int first = parameters.Count + 1;
                var pointer = (entries.Count + 1).ToString().PadLeft(8);
                var values = facet.Concat(new[] { facet[0] }).SelectMany(point => point.Select(value => (value * 1000).ToString(Real, CultureInfo.InvariantCulture)));
                parameters.AddRange(Wrap(new[] { "106", "2", "4" }.Concat(values).ToList(), 64).Select(line => line.PadRight(64) + pointer));
                entries.Add(string.Format("{0,8}{1,8}{2,8}{3,8}{4,8}{5,8}{6,8}{7,8}{8,8}", 106, first, 0, 0, 0, 0, 0, 0, "00000000"));
                entries.Add(string.Format("{0,8}{1,8}{2,8}{3,8}{4,8}{5,8}{6,8}{7,8}{8,8}", 106, 0, 0, parameters.Count - first + 1, 12, "", "", "", 0));
            }
            Func<IEnumerable<string>, char, IEnumerable<string>> section = (lines, letter) => lines.Select((line, i) => line.PadRight(72) + letter + (i + 1).ToString().PadLeft(7));
            var terminate = string.Format("S{0,7}G{1,7}D{2,7}P{3,7}", 1, global.Count, entries.Count, parameters.Count);
            File.WriteAllLines(path, section(new[] { "Faceted model of " + Name(doc) + " from the CAD stand-in" }, 'S').Concat(section(global, 'G'))
                .Concat(section(entries, 'D')).Concat(section(parameters, 'P')).Concat(section(new[] { terminate }, 'T')), Encoding.ASCII);
        }

        /// <summary>Parameters joined by commas and ended by a semicolon, in lines of at most the width.</summary>
        private static List<string> Wrap(IList<string> values, int width)
        {
            var lines = new List<string> { string.Empty };
            for (int i = 0; i < values.Count; i++)
            {
                var value = values[i] + (i == values.Count - 1 ? ";" : ",");
                if (lines[lines.Count - 1].Length + value.Length > width) lines.Add(string.Empty);
                lines[lines.Count - 1] += value;
            }
            return lines;
        }

        /// <summary>
        /// A Parasolid-named text file: the transmit file's header lines, then one FACET line of
        /// three points per facet. The modeller's body schema is not the stand-in's to write, so no
        /// Parasolid reader takes it as a body.
        /// </summary>
        public static void WriteParasolid(ModelDoc2 doc, string path)
        {
            var text = new StringBuilder("**PARASOLID TEXT FILE OF THE CAD STAND-IN**************************************\n");
            text.Append("**PART1;APPL=CAD stand-in;FORMAT=text;GUISE=transmit;FILE=").Append(Path.GetFileName(path)).Append(";\n");
            text.Append("**END_OF_HEADER*****************************************************************\n");
            foreach (var facet in Facets(doc, 1)) text.Append("FACET ").Append(string.Join(" ", facet.Select(point => Mm(point, " ")))).Append("\n");
            File.WriteAllText(path, text.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// The faces of the part's bodies as triangles, in metres: a planar face cut into slabs
        /// along its frame's y axis (so that its holes stay open), a curved face as a strip between
        /// two of its edges; each curve keeps every step-th of its points.
        /// </summary>
        internal static List<double[][]> Facets(ModelDoc2 doc, int step)
        {
            var part = doc as PartDoc;
            if (part == null) return new List<double[][]>();
            return part.Bodies.SelectMany(body => body.Faces).SelectMany(face => face.Surface.IsPlane() ? Slabs(face, step) : Strip(face, step))
                .Where(facet => Geometry.Length(Geometry.Cross(Geometry.Subtract(facet[1], facet[0]), Geometry.Subtract(facet[2], facet[0]))) > 1e-14).ToList();
        }

        private static List<double[]> Points(Edge edge, int step)
        {
            var points = edge.Samples().ToList();
            return points.Where((point, i) => i % step == 0 || i == points.Count - 1).ToList();
        }

        /// <summary>
        /// Between each two successive heights of the face's edge points, the edges that cross the
        /// slab bound its inside pairwise (even-odd), and each pair gives a trapezoid of two triangles.
        /// </summary>
        private static IEnumerable<double[][]> Slabs(Face2 face, int step)
        {
            var frame = face.Surface.Frame;
            var segments = new List<double[][]>();
            foreach (var edge in face.AllEdges())
            {
                var points = Points(edge, step).Select(point => Geometry.Subtract(point, frame.Origin)).Select(d => new[] { Geometry.Dot(d, frame.X), Geometry.Dot(d, frame.Y) }).ToList();
                for (int i = 1; i < points.Count; i++) segments.Add(new[] { points[i - 1], points[i] });
            }
            Func<double[][], double, double> x = (segment, y) => segment[0][0] + (segment[1][0] - segment[0][0]) * (y - segment[0][1]) / (segment[1][1] - segment[0][1]);
            var levels = segments.SelectMany(segment => new[] { segment[0][1], segment[1][1] }).OrderBy(y => y).ToList();
            for (int k = 1; k < levels.Count; k++)
            {
                double y0 = levels[k - 1], y1 = levels[k], middle = (y0 + y1) / 2;
                if (y1 - y0 < 1e-10) continue;
                var crossing = segments.Where(segment => Math.Min(segment[0][1], segment[1][1]) < middle && Math.Max(segment[0][1], segment[1][1]) > middle).OrderBy(segment => x(segment, middle)).ToList();
                for (int i = 0; i + 1 < crossing.Count; i += 2)
                {
                    double[] a = frame.At(x(crossing[i], y0), y0, 0), b = frame.At(x(crossing[i + 1], y0), y0, 0), c = frame.At(x(crossing[i + 1], y1), y1, 0), d = frame.At(x(crossing[i], y1), y1, 0);
                    yield return new[] { a, b, c };
                    yield return new[] { a, c, d };
                }
            }
        }

        /// <summary>Triangles between two edges of the face walked alike: its two loops' first edges, or the first and the opposite edge of its one loop.</summary>
        private static IEnumerable<double[][]> Strip(Face2 face, int step)
        {
            var edges = face.Loops.Count > 1 ? face.Loops.Where(loop => loop.Edges.Count > 0).Select(loop => loop.Edges[0]).ToList() : face.Loops.SelectMany(loop => loop.Edges).ToList();
            if (edges.Count < 2) yield break;
            var a = Points(edges[0], step);
            var b = Points(edges[edges.Count == 4 ? 2 : 1], step);
            int count = Math.Max(a.Count, b.Count);
            a = Resample(a, count);
            b = Resample(b, count);
            Func<double[], double[], double> distance = (p, q) => Geometry.Length(Geometry.Subtract(p, q));
            if (distance(a[0], b[0]) + distance(a[count - 1], b[count - 1]) > distance(a[0], b[count - 1]) + distance(a[count - 1], b[0])) b.Reverse();
            for (int i = 1; i < count; i++)
            {
                yield return new[] { a[i - 1], a[i], b[i] };
                yield return new[] { a[i - 1], b[i], b[i - 1] };
            }
        }

        /// <summary>The count points evenly spaced along the polyline.</summary>
        private static List<double[]> Resample(List<double[]> points, int count)
        {
            if (points.Count < 2) return Enumerable.Repeat(points[0], count).ToList();
            var lengths = new List<double> { 0 };
            for (int i = 1; i < points.Count; i++) lengths.Add(lengths[i - 1] + Geometry.Length(Geometry.Subtract(points[i], points[i - 1])));
            var result = new List<double[]>();
            for (int k = 0; k < count; k++)
            {
                double target = count == 1 ? 0 : lengths[lengths.Count - 1] * k / (count - 1);
                int i = 1;
                while (i < points.Count - 1 && lengths[i] < target) i++;
                double span = lengths[i] - lengths[i - 1];
                result.Add(Geometry.Add(points[i - 1], Geometry.Scale(Geometry.Subtract(points[i], points[i - 1]), span <= 0 ? 0 : (target - lengths[i - 1]) / span)));
            }
            return result;
        }

        /// <summary>The polygons of a file by its extension, in metres; a mesh's coordinates are multiplied by the scale.</summary>
        internal static List<List<double[]>> Read(string path, double meshScale)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".step" || extension == ".stp") return ReadStep(File.ReadAllText(path));
            if (extension == ".iges" || extension == ".igs") return ReadIges(File.ReadAllLines(path));
            if (extension == ".stl") return ReadStl(File.ReadAllBytes(path), meshScale);
            if (extension == ".obj") return ReadObj(File.ReadAllLines(path), meshScale);
            throw new ArgumentException("Not a file the stand-in imports: " + path);
        }

        private static double Number(string text) { return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>Each POLY_LOOP of the file's points, in its length unit (millimetres or metres).</summary>
        private static List<List<double[]>> ReadStep(string text)
        {
            double scale = Regex.IsMatch(text, @"SI_UNIT\s*\(\s*\.MILLI\.\s*,\s*\.METRE\.") ? 0.001 : 1;
            var points = Regex.Matches(text, @"#(\d+)\s*=\s*CARTESIAN_POINT\s*\(\s*'[^']*'\s*,\s*\(([^)]*)\)").Cast<Match>()
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value.Split(',').Select(value => Number(value) * scale).ToArray());
            return Regex.Matches(text, @"POLY_LOOP\s*\(\s*'[^']*'\s*,\s*\(([^)]*)\)").Cast<Match>()
                .Select(match => match.Groups[1].Value.Split(',').Select(id => points[id.Trim().TrimStart('#')]).ToList()).ToList();
        }

        /// <summary>Each polyline (entity 106 of x, y, z triples) of the parameter section, in the millimetres the export writes.</summary>
        private static List<List<double[]>> ReadIges(string[] lines)
        {
            var records = lines.Where(line => line.Length >= 73 && line[72] == 'P').GroupBy(line => line.Substring(64, 8).Trim()).Select(group => string.Concat(group.Select(line => line.Substring(0, 64))));
            var polygons = new List<List<double[]>>();
            foreach (var values in records.Select(record => record.Split(';')[0].Split(',').Select(value => value.Trim()).ToList()).Where(values => values[0] == "106" && values[1] == "2"))
            {
                var points = Enumerable.Range(0, int.Parse(values[2], CultureInfo.InvariantCulture)).Select(i => new[] { Number(values[3 + 3 * i]), Number(values[4 + 3 * i]), Number(values[5 + 3 * i]) }.Select(value => value / 1000).ToArray()).ToList();
                if (points.Count > 1 && Geometry.Length(Geometry.Subtract(points[0], points[points.Count - 1])) < 1e-12) points.RemoveAt(points.Count - 1);
                polygons.Add(points);
            }
            return polygons;
        }

        /// <summary>The triangles of a binary STL (an 80-byte header, the count, 50 bytes a facet) or of an ASCII one.</summary>
        private static List<List<double[]>> ReadStl(byte[] bytes, double scale)
        {
            long count = bytes.Length >= 84 ? BitConverter.ToUInt32(bytes, 80) : -1;
            if (bytes.Length == 84 + 50 * count)
                return Enumerable.Range(0, (int)count).Select(i => Enumerable.Range(0, 3).Select(v => Enumerable.Range(0, 3).Select(c => BitConverter.ToSingle(bytes, 84 + 50 * i + 12 + 12 * v + 4 * c) * scale).ToArray()).ToList()).ToList();
            var vertices = Regex.Matches(Encoding.ASCII.GetString(bytes), @"vertex\s+(\S+)\s+(\S+)\s+(\S+)").Cast<Match>().Select(match => Enumerable.Range(1, 3).Select(i => Number(match.Groups[i].Value) * scale).ToArray()).ToList();
            return Enumerable.Range(0, vertices.Count / 3).Select(i => vertices.Skip(3 * i).Take(3).ToList()).ToList();
        }

        /// <summary>The faces (f) of an OBJ over its vertices (v); indices count from 1, or back from the last vertex when negative.</summary>
        private static List<List<double[]>> ReadObj(string[] lines, double scale)
        {
            var vertices = new List<double[]>();
            var polygons = new List<List<double[]>>();
            foreach (var parts in lines.Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length >= 4))
            {
                if (parts[0] == "v") vertices.Add(parts.Skip(1).Take(3).Select(value => Number(value) * scale).ToArray());
                else if (parts[0] == "f") polygons.Add(parts.Skip(1).Select(item => int.Parse(item.Split('/')[0], CultureInfo.InvariantCulture)).Select(index => vertices[index > 0 ? index - 1 : vertices.Count + index]).ToList());
            }
            return polygons;
        }

        /// <summary>One body of a planar face for each polygon that encloses an area, its corners joined by lines.</summary>
        internal static Body2 Faceted(IEnumerable<List<double[]>> polygons)
        {
            var body = new Body2();
            foreach (var polygon in polygons)
            {
                var points = polygon.Where((point, i) => Geometry.Length(Geometry.Subtract(point, polygon[(i + 1) % polygon.Count])) > 1e-12).ToList();
                if (points.Count < 3) continue;
                var normal = new double[3];
                for (int i = 0; i < points.Count; i++) normal = Geometry.Add(normal, Geometry.Cross(points[i], points[(i + 1) % points.Count]));
                if (Geometry.Length(normal) < 1e-14) continue;
                var z = Geometry.Unit(normal);
                var x = Geometry.Subtract(points[1], points[0]);
                x = Geometry.Unit(Geometry.Subtract(x, Geometry.Scale(z, Geometry.Dot(x, z))));
                var vertices = points.Select(point => new Vertex(point)).ToList();
                var face = new Face2 { Surface = new Surface("plane", new Frame(points[0], x, Geometry.Cross(z, x), z).Save()), Area = Geometry.Length(normal) / 2 };
                face.Loops.Add(new Loop2(true, vertices.Select((vertex, i) => Geometry.Line(vertex, vertices[(i + 1) % vertices.Count]))));
                body.Add(face);
            }
            return body;
        }
    }

    public partial class PartDoc
    {
        /// <summary>
        /// The flat pattern (action 1) of the plainest sheet, a body with no bends: the edges of its
        /// largest planar face in that face's plane, flipped as asked, as a DXF in millimetres.
        /// False for another action, a DWG (whose binary format the stand-in does not write) or a
        /// part with no planar face.
        /// </summary>
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, double[] alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views)
        {
            var face = Bodies.SelectMany(body => body.Faces).Where(item => item.Surface.IsPlane()).OrderByDescending(item => item.Area).FirstOrDefault();
            if (action != 1 || face == null || !string.Equals(Path.GetExtension(filePath), ".dxf", StringComparison.OrdinalIgnoreCase)) return false;
            var frame = face.Surface.Frame;
            Exchange.WriteDxf(face.AllEdges().Select(edge => edge.Samples().Select(point => Geometry.Subtract(point, frame.Origin))
                .Select(d => new[] { (isXDirFlipped ? -1000 : 1000) * Geometry.Dot(d, frame.X), (isYDirFlipped ? -1000 : 1000) * Geometry.Dot(d, frame.Y) }).ToList()), filePath);
            return true;
        }
    }
}
