/*
 * Tests how a loaded device answers feature queries from catalogue entries. A feature matches only
 * on both its id and its extension value, and a null extension matches only entries registered
 * without one. Features excluded from the loading profile are absent, an unmatched script lookup
 * throws IOException, and features without parameters return null.
 */
using System.IO;
using System.Linq;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class FeatureQueryTests : Bench
    {
        [Fact]
        public void A_loaded_device_answers_feature_queries_from_the_catalogue()
        {
            // Aoc is registered twice, with values 3 and 5. Clo has no value, and Alo is excluded
            // from the expert profile under which the device loads.
            Catalogue.Product(1, "Driver 40", "1.0")
                .Feature(1, "Aoc", value: 3, script: "aoc.js").Feature(1, "Aoc", value: 5, script: "aoc5.js")
                .Feature(1, "Clo", script: "clo.js")
                .Feature(1, "Alo", script: "alo.js", expert: false)
                .FeatureParameter(1, "Aoc", "Min", "100");
            var root = new NetworkNode(ProtocolType.Dali);
            var node = Node(root, "Driver 40", "1.0", 0);
            DeviceLayer.GetInstance.LoadDevices(root, ApplicationProfile.Expert);
            var device = DeviceAt(node);

            Assert.True(device.HasFeature("Aoc", 3));
            // Aoc exists only with values, so null finds nothing; Clo has no value, so 0 finds
            // nothing.
            Assert.False(device.HasFeature("Aoc", null));
            Assert.True(device.HasFeature("Clo", null));
            Assert.False(device.HasFeature("Clo", 0));
            Assert.Equal("clo.js", device.GetFeatureScriptId("Clo", null));
            Assert.Equal("aoc5.js", device.GetFeatureScriptId("Aoc", 5));
            // Value 4 was never registered, and Alo is not loaded under the expert profile; both
            // lookups throw.
            Assert.Throws<IOException>(() => device.GetFeatureScriptId("Aoc", 4));
            Assert.Throws<IOException>(() => device.GetFeatureScriptId("Alo", null));

            Assert.Equal("100", device.GetFeatureParameters("Aoc")["Min"]);
            Assert.True(device.HasFeatureParameters("Aoc"));
            Assert.Null(device.GetFeatureParameters("Clo"));
            Assert.False(device.HasFeatureParameters("Clo"));

            // Features come out in catalogue order, and a missing extension prints as empty, which
            // gives "Clo " with a trailing space.
            Assert.Equal(new[] { "Aoc 3", "Aoc 5", "Clo " },
                device.Features.Select(f => f.FeatureId + " " + f.FeatureIdExtension));
            Assert.Equal(new[] { "Aoc 3 aoc.js", "Aoc 5 aoc5.js", "Clo  clo.js" }, device.GetFeaturesFromDatabase()
                .Select(f => f.FeatureSettings.FeatureId + " " + f.FeatureSettings.FeatureIdExtension + " " + f.FeatureScript));
        }
    }
}
