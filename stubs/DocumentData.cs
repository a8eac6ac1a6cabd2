// Stand-in for the CAD application's document data (SolidWorks.Interop.sldworks):
// configurations, custom properties, dimensions and per-configuration appearance.
// A document has the configurations its record names (a new one has "Default"); dimensions are
// the display dimensions of its sketches, named "D<n>@<sketch>", whose values (metres) are kept
// per configuration and read the measured segment until one is set; geometry does not follow a
// changed value. All of it is saved in the document's record and read back on opening.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelDoc2
    {
        internal readonly List<string> Configurations = new List<string> { "Default" };
        internal string ActiveConfiguration = "Default";
        /// <summary>Property managers by configuration name; the empty name holds the document's own.</summary>
        internal readonly Dictionary<string, CustomPropertyManager> Properties = new Dictionary<string, CustomPropertyManager>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<DisplayDimension, Dictionary<string, double>> DimensionValues = new Dictionary<DisplayDimension, Dictionary<string, double>>();
        internal readonly Dictionary<string, double[]> ConfigurationMaterial = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        public ConfigurationManager ConfigurationManager { get { return new ConfigurationManager(this); } }
        public object GetConfigurationNames() { return Configurations.Cast<object>().ToArray(); }

        /// <summary>The dimension named "D&lt;n&gt;@&lt;feature&gt;" (the feature's n-th display dimension) or by its selection name; null when there is none.</summary>
        public object Parameter(string name)
        {
            var display = AllFeatures().SelectMany(feature => feature.DisplayDimensions.Select((item, index) => new { item, name = "D" + (index + 1) + "@" + feature.Name }))
                .FirstOrDefault(entry => string.Equals(entry.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.item.Name, name, StringComparison.OrdinalIgnoreCase));
            return display == null ? null : new Dimension(this, display.item);
        }

        internal bool HasConfiguration(string name) { return Configurations.Contains(name, StringComparer.OrdinalIgnoreCase); }

        /// <summary>The configurations an option names: 1 the active one, 2 all, 3 those listed.</summary>
        internal IList<string> Targets(int option, object configurations)
        {
            if (option == 2) return Configurations.ToList();
            if (option == 3) return (configurations as System.Collections.IEnumerable ?? new object[0]).Cast<object>().Select(Convert.ToString).ToList();
            return new[] { ActiveConfiguration };
        }

        /// <summary>The document's own manager for the empty name, a configuration's for its name, null for an unknown name.</summary>
        internal CustomPropertyManager PropertyManager(string configuration)
        {
            configuration = configuration ?? string.Empty;
            if (configuration.Length > 0 && !HasConfiguration(configuration)) return null;
            CustomPropertyManager manager;
            if (!Properties.TryGetValue(configuration, out manager)) Properties[configuration] = manager = new CustomPropertyManager();
            return manager;
        }

        partial void SaveData(IDictionary<string, object> record)
        {
            record["configurations"] = Configurations.ToList();
            record["activeConfiguration"] = ActiveConfiguration;
            record["properties"] = Properties.SelectMany(pair => pair.Value.Items.Select(item => new Dictionary<string, object> { { "configuration", pair.Key }, { "name", item.Name }, { "type", item.Type }, { "value", item.Value } })).ToList();
            record["dimensions"] = AllFeatures().SelectMany(feature => feature.DisplayDimensions).Select(item => new Dictionary<string, object>
            {
                { "feature", item.Owner.Name },
                { "segment", item.Segment.Sketch.Segments.IndexOf(item.Segment) },
                { "values", DimensionValues.ContainsKey(item) ? DimensionValues[item].Select(pair => new object[] { pair.Key, pair.Value }).ToList() : new List<object[]>() }
            }).ToList();
            record["configurationMaterial"] = ConfigurationMaterial.Select(pair => new object[] { pair.Key, pair.Value }).ToList();
        }

        partial void LoadData(IDictionary<string, object> record)
        {
            var names = Record.List(record, "configurations").Select(Convert.ToString).ToList();
            if (names.Count > 0) { Configurations.Clear(); Configurations.AddRange(names); }
            ActiveConfiguration = Record.String(record, "activeConfiguration") ?? Configurations[0];
            foreach (IDictionary<string, object> item in Record.List(record, "properties"))
            {
                var manager = PropertyManager(Record.String(item, "configuration"));
                if (manager != null) manager.Add3(Record.String(item, "name"), Record.Int(item, "type"), Record.String(item, "value"), 2);
            }
            foreach (IDictionary<string, object> item in Record.List(record, "dimensions"))
            {
                var feature = AllFeatures().FirstOrDefault(candidate => candidate.Name == Record.String(item, "feature"));
                var sketch = feature == null ? null : feature.Specific as Sketch;
                int index = Record.Int(item, "segment");
                if (sketch == null || index < 0 || index >= sketch.Segments.Count) continue;
                // The sketch's record brings its display dimensions back; their values are matched up here.
                var display = feature.DisplayDimensions.FirstOrDefault(candidate => candidate.Segment == sketch.Segments[index] && !DimensionValues.ContainsKey(candidate));
                if (display == null) continue;
                DimensionValues[display] = Record.List(item, "values").Cast<object[]>().ToDictionary(pair => Convert.ToString(pair[0]), pair => Convert.ToDouble(pair[1]), StringComparer.OrdinalIgnoreCase);
            }
            foreach (object[] pair in Record.List(record, "configurationMaterial")) ConfigurationMaterial[Convert.ToString(pair[0])] = ((object[])pair[1]).Select(Convert.ToDouble).ToArray();
        }
    }

    public partial class ConfigurationManager
    {
        private readonly ModelDoc2 doc;
        internal ConfigurationManager(ModelDoc2 doc) { this.doc = doc; }
        public Configuration ActiveConfiguration { get { return new Configuration { Name = doc.ActiveConfiguration }; } }
    }

    public partial class Configuration { public string Name { get; set; } }

    /// <summary>A display dimension's value per configuration, in metres.</summary>
    public partial class Dimension
    {
        private readonly ModelDoc2 doc;
        private readonly DisplayDimension display;
        internal Dimension(ModelDoc2 doc, DisplayDimension display) { this.doc = doc; this.display = display; }

        /// <summary>The value set in the configuration (the active one for an empty name), else the segment's measure: a circle's diameter, an arc's radius, another segment's length.</summary>
        public double GetSystemValue2(string configuration)
        {
            Dictionary<string, double> values;
            double value;
            if (doc.DimensionValues.TryGetValue(display, out values) && values.TryGetValue(string.IsNullOrEmpty(configuration) ? doc.ActiveConfiguration : configuration, out value)) return value;
            var segment = display.Segment;
            return segment.Kind == "circle" ? 2 * segment.Data[2] : segment.Kind == "arc" ? segment.Data[2] : segment.Length;
        }

        /// <summary>Sets the value in the configurations the option names; 0 on success, 1 for a value that is not positive or a configuration the document lacks.</summary>
        public int SetSystemValue3(double value, int option, object configurations)
        {
            var targets = doc.Targets(option, configurations);
            if (!(value > 0) || targets.Count == 0 || !targets.All(doc.HasConfiguration)) return 1;
            Dictionary<string, double> values;
            if (!doc.DimensionValues.TryGetValue(display, out values)) doc.DimensionValues[display] = values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in targets) values[target] = value;
            return 0;
        }
    }

    /// <summary>The custom properties of a document or of one of its configurations, in the order they were added.</summary>
    public partial class CustomPropertyManager
    {
        internal sealed class Property { public string Name; public int Type; public string Value; }
        internal readonly List<Property> Items = new List<Property>();

        /// <summary>Adds or, with option 2, replaces a property; 0 on success, 1 for an empty name, an existing name without replace, or a value its type cannot hold.</summary>
        public int Add3(string name, int type, string value, int option)
        {
            double number;
            DateTime date;
            value = value ?? string.Empty;
            bool valid = type == 3 || type == 5 ? double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                : type == 11 ? value.Equals("Yes", StringComparison.OrdinalIgnoreCase) || value.Equals("No", StringComparison.OrdinalIgnoreCase)
                : type == 64 ? DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) : true;
            var existing = Find(name);
            if (string.IsNullOrWhiteSpace(name) || !valid || (existing != null && option != 2)) return 1;
            if (existing == null) Items.Add(existing = new Property { Name = name });
            existing.Type = type;
            existing.Value = value;
            return 0;
        }

        /// <summary>The value (no expressions are evaluated, so the resolved value is the same text); 1 when the property is not present, else 0.</summary>
        public int Get5(string name, bool useCached, out string value, out string resolvedValue, out bool wasResolved)
        {
            var item = Find(name);
            value = resolvedValue = item == null ? string.Empty : item.Value;
            wasResolved = false;
            return item == null ? 1 : 0;
        }

        public object GetNames() { return Items.Select(item => (object)item.Name).ToArray(); }

        private Property Find(string name) { return Items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>The indexed CustomPropertyManager property of the interop, which C# cannot declare: indexed by configuration name.</summary>
    public partial class CustomPropertyManagerIndexer
    {
        private readonly ModelDoc2 doc;
        internal CustomPropertyManagerIndexer(ModelDoc2 doc) { this.doc = doc; }
        public CustomPropertyManager this[string configuration] { get { return doc.PropertyManager(configuration); } }
    }

    public partial class ModelDocExtension
    {
        public CustomPropertyManagerIndexer CustomPropertyManager { get { return new CustomPropertyManagerIndexer(Doc); } }
        public CustomPropertyManager get_CustomPropertyManager(string configuration) { return Doc.PropertyManager(configuration); }

        /// <summary>The appearance of the first configuration the option names; null when it has none.</summary>
        public object GetMaterialPropertyValues(int option, object configurations)
        {
            double[] values;
            return Doc.Targets(option, configurations).Select(name => Doc.ConfigurationMaterial.TryGetValue(name, out values) ? values : null).FirstOrDefault();
        }

        /// <summary>Sets the appearance of each configuration the option names that the document has.</summary>
        public void SetMaterialPropertyValues(double[] values, int option, object configurations)
        {
            foreach (var name in Doc.Targets(option, configurations).Where(Doc.HasConfiguration)) Doc.ConfigurationMaterial[name] = values;
        }
    }
}
