/*
 * Wraps a map of loosely typed named parameters and reads entries back as strings, booleans,
 * doubles, lists or nested maps. Optional readers fall back to a default when a key is absent or
 * its value is null. Required readers throw InvalidDataException naming the parameter. Conversion
 * goes through Convert, so a value of the wrong shape can also throw from there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CymeNia.SolidWorks.Tool {
  internal sealed class Arguments {
    private readonly IDictionary<string, object> values;

    public Arguments(IDictionary<string, object> values) {
      // A null argument yields an empty case-insensitive map; a supplied map keeps its own key
      // comparer, so whether lookups ignore case depends on the caller.
      this.values = values ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public string String(string name, string defaultValue) {
      object value;
      return values.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : defaultValue;
    }

    public string String(string name) { return String(name, null); }

    public string RequiredString(string name) {
      var value = String(name, null);
      // A whitespace-only value such as "  " counts as missing and throws like an absent key.
      if (string.IsNullOrWhiteSpace(value)) throw new System.IO.InvalidDataException("Missing required parameter: " + name);
      return value;
    }

    public bool Boolean(string name, bool defaultValue) {
      object value;
      return values.TryGetValue(name, out value) && value != null ? Convert.ToBoolean(value) : defaultValue;
    }

    public bool Boolean(string name) { return Boolean(name, false); }

    public double Double(string name, double defaultValue) {
      object value;
      return values.TryGetValue(name, out value) && value != null ? Convert.ToDouble(value) : defaultValue;
    }

    public bool Contains(string name) { return values.ContainsKey(name); }
    public object Value(string name) { object value; return values.TryGetValue(name, out value) ? value : null; }

    public IList<string> Strings(string name) {
      var value = Value(name) as IEnumerable;
      // A string is itself an IEnumerable of chars, so it is rejected here rather than split into
      // characters.
      if (value == null || value is string) throw new System.IO.InvalidDataException(name + " must be an array of strings.");
      // Blank items are dropped, so ["a", null, " "] yields only ["a"].
      return value.Cast<object>().Select(item => Convert.ToString(item)).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
    }

    public IList<int> Integers(string name) {
      var value = Value(name) as IEnumerable;
      if (value == null || value is string) throw new System.IO.InvalidDataException(name + " must be an array of integers.");
      // A null item converts to 0, and "7" converts to 7.
      return value.Cast<object>().Select(Convert.ToInt32).ToList();
    }

    public IDictionary<string, object> ObjectMap(string name) {
      var value = Value(name) as IDictionary<string, object>;
      // An empty object is rejected just like an absent or non-map value.
      if (value == null || value.Count == 0) throw new System.IO.InvalidDataException(name + " must be a nonempty object.");
      return value;
    }

    public IList<IDictionary<string, object>> ObjectList(string name) {
      var value = Value(name) as IEnumerable;
      if (value == null || value is string) throw new System.IO.InvalidDataException(name + " must be an array of objects.");
      var result = new List<IDictionary<string, object>>();
      foreach (var item in value) {
        var map = item as IDictionary<string, object>;
        if (map == null) throw new System.IO.InvalidDataException(name + " contains a non-object item.");
        result.Add(map);
      }
      return result;
    }

    public Dictionary<string, object> CopyValues() {
      // The copy always ignores case, even if the wrapped map did not; keys differing only in case
      // make this constructor throw.
      return new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
    }
  }
}
