// Stand-in for the CAD application's native files (SolidWorks.Interop.sldworks): a saved part,
// assembly or drawing, and each template, is the stand-in's own plain-text (JSON) record of the
// document, which opening reads back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SolidWorks.Interop.sldworks
{
    internal static class Record
    {
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 }; }

        public static void Write(string path, IDictionary<string, object> record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, Serializer().Serialize(record));
        }

        public static IDictionary<string, object> Read(string path)
        {
            return (IDictionary<string, object>)Serializer().DeserializeObject(File.ReadAllText(path));
        }

        public static string String(IDictionary<string, object> record, string key) { object value; return record.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null; }
        public static int Int(IDictionary<string, object> record, string key) { object value; return record.TryGetValue(key, out value) ? Convert.ToInt32(value) : 0; }
        public static IEnumerable<object> List(IDictionary<string, object> record, string key) { object value; return record.TryGetValue(key, out value) && value is IEnumerable ? ((IEnumerable)value).Cast<object>() : new object[0]; }
        public static double[] Doubles(IDictionary<string, object> record, string key) { return record.ContainsKey(key) ? List(record, key).Select(Convert.ToDouble).ToArray() : null; }
    }
}
