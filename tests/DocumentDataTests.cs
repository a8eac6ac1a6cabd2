/*
 * Tests configuration inspection, dimension updates and custom properties per configuration on a
 * block that Block builds. Block saves the part, rewrites its saved file to add a second
 * configuration and reopens it, so every test starts with Default active and Long available. The
 * session closes its own documents on request, which lets tests reopen from disk to prove a save.
 * ValueMm reads a dimension in one named configuration, and EditRecord rewrites a saved file's
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L15: configurations, dimensions in each configuration mode, and custom properties per configuration.</summary>
    public sealed class DocumentDataTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("data");
        private readonly SolidWorksSession session = SwConnect.Connect(closeOwnedDocuments: true);

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpdateDimensionMmWritesReadsBackAndSaves()
        {
            var path = Block();
            dynamic configurations = SwDocumentData.InspectConfigurations(session);
            Assert.Equal(new[] { "Default", "Long" }, configurations.configurationNames);
            Assert.Equal("Default", configurations.activeConfiguration);
            dynamic update = SwDocumentData.UpdateDimensionMm(session, "D1@Base", 42, save: true);
            // Both reply maps are keyed by configuration name; with no mode given, only the active
            // Default is written.
            Assert.Equal(40.0, update.readValuesBeforeMm["Default"], 6);
            Assert.Equal(42.0, update.readValuesAfterMm["Default"], 6);
            session.CloseOwnedDocuments();
            // Reopening from disk shows the 42 mm value was saved, not just held in memory.
            Assert.Equal(42.0, ValueMm(SwDocument.OpenDocument(session, path), "D1@Base", "Default"), 6);
            var missing = Assert.Throws<InvalidOperationException>(() => SwDocumentData.UpdateDimensionMm(session, "D9@Base", 42));
            Assert.Equal("Named dimension was not found: D9@Base", missing.Message);
        }

        [Fact]
        public void ConfigurationModesWriteTheConfigurationsTheyName()
        {
            var model = SwDocument.OpenDocument(session, Block());
            SwDocumentData.UpdateDimensionMm(session, "D1@Base", 42);
            // The default mode changed Default only, and Long keeps 40.
            Assert.Equal(new[] { 42.0, 40.0 }, new[] { ValueMm(model, "D1@Base", "Default"), ValueMm(model, "D1@Base", "Long") });
            // "specific" writes just the configurations listed, here Long.
            SwDocumentData.UpdateDimensionMm(session, "D1@Base", 45, "specific", new[] { "Long" });
            Assert.Equal(new[] { 42.0, 45.0 }, new[] { ValueMm(model, "D1@Base", "Default"), ValueMm(model, "D1@Base", "Long") });
            dynamic all = SwDocumentData.UpdateDimensionMm(session, "D2@Base", 35, "all");
            Assert.Equal(new[] { "Default", "Long" }, all.readValuesAfterMm.Keys);
            Assert.Equal(new[] { 35.0, 35.0 }, new[] { ValueMm(model, "D2@Base", "Default"), ValueMm(model, "D2@Base", "Long") });
            var unknown = Assert.Throws<InvalidOperationException>(() => SwDocumentData.UpdateDimensionMm(session, "D1@Base", 50, "specific", new[] { "Short" }));
            // An unknown configuration makes the write report status 1, and the call throws.
            Assert.Equal("SetSystemValue3 failed; status=1.", unknown.Message);
            // "specific" without a list of configurations is rejected.
            Assert.Throws<ArgumentException>(() => SwDocumentData.UpdateDimensionMm(session, "D1@Base", 50, "specific"));
            Assert.Throws<ArgumentException>(() => SwDocumentData.UpdateDimensionMm(session, "D1@Base", 50, "every"));
        }

        [Fact]
        public void CustomPropertiesAreKeptPerConfiguration()
        {
            var path = Block();
            // With no configuration given, the property goes on the document.
            SwDocumentData.SetCustomProperties(session, new Dictionary<string, object> { { "Material", "Steel" } });
            SwDocumentData.SetCustomProperties(session, new Dictionary<string, object> { { "Mass", 1.5 } }, "Long", "number", save: true);
            session.CloseOwnedDocuments();
            SwDocument.OpenDocument(session, path);
            dynamic document = SwDocumentData.ReadCustomProperties(session, new[] { "Material", "Mass" });
            // Mass was set only on Long, so at document level it is not verified.
            Assert.True(document.properties[0].verified);
            Assert.False(document.properties[1].verified);
            Assert.Equal("Steel", document.properties[0].resolved);
            dynamic configuration = SwDocumentData.ReadCustomProperties(session, new[] { "Mass" }, "Long");
            // The number comes back as its text "1.5".
            Assert.Equal("1.5", configuration.properties[0].resolved);
            var unknown = Assert.Throws<InvalidOperationException>(() => SwDocumentData.SetCustomProperties(session, new Dictionary<string, object> { { "Mass", 2 } }, "Short", "number"));
            Assert.Equal("Custom property manager is unavailable for: Short", unknown.Message);
            var text = Assert.Throws<InvalidOperationException>(() => SwDocumentData.SetCustomProperties(session, new Dictionary<string, object> { { "Mass", "heavy" } }, "Long", "number"));
            // Text in a number property fails the read-back, and the message starts with
            // addStatus=1.
            Assert.StartsWith("Custom property readback failed for Mass; addStatus=1", text.Message);
        }

        /// <summary>
        /// A 10 mm thick 40 x 30 mm block on the sketch "Base", dimensioned D1 40 mm and D2 30 mm, saved with
        /// a second configuration "Long" (which the code cannot add: it goes into the stand-in's record) and
        /// opened again.
        /// </summary>
        private string Block()
        {
            var path = Path.Combine(folder, "block.SLDPRT");
            // AutoDimension adds D1 (40 mm) and D2 (30 mm) to the sketch "Base"; the part is saved
            // to path.
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { CreateNewPart = true, ProfileType = "corner-rectangle", WidthMm = 40, HeightMm = 30, AutoDimension = true, SketchName = "Base", OutputPath = path });
            // Closed before its file is edited, so the reopen below reads the edited record.
            session.CloseOwnedDocuments();
            EditRecord(path, record => record["configurations"] = new[] { "Default", "Long" });
            SwDocument.OpenDocument(session, path);
            return path;
        }

        private static double ValueMm(ModelDoc2 model, string dimension, string configuration)
        {
            // GetSystemValue2 gives metres in the named configuration: 0.04 times 1000 is 40 mm,
            // rounded to 6 places.
            return Math.Round(((Dimension)model.Parameter(dimension)).GetSystemValue2(configuration) * 1000, 6);
        }

        /// <summary>Changes a saved document's record, the stand-in's native file, for input that the code cannot make.</summary>
        internal static void EditRecord(string path, Action<Dictionary<string, object>> edit)
        {
            var serializer = new JavaScriptSerializer();
            var record = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            edit(record);
            // The whole record is written back, so the edit must leave it serializable.
            File.WriteAllText(path, serializer.Serialize(record));
        }
    }
}
