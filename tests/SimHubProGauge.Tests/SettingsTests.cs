/*
 * Round-trips plug-in settings through SimHub's ReadCommonSettings and SaveCommonSettings, which
 * write JSON under a Settings folder named by key, and reads the files directly to check their
 * contents. The tests check that enums are saved by name, that runtime-only properties are neither
 * saved nor restored, and that the legacy CustomProperty key migrates into a formula. They also
 * check how StatusText reflects connection, firmware and shared serial numbers.
 */
using System.IO;
using System.Linq;
using SimHub.Plugins;
using Xunit;

namespace SimHubProGauge.Tests
{
    public class SettingsTests
    {
        /// <summary>ReadCommonSettings and SaveCommonSettings are called on a plug-in; this one does nothing else.</summary>
        sealed class Plugin : IPlugin
        {
            public PluginManager PluginManager { get; set; }
            public void Init(PluginManager pluginManager) { }
            public void End(PluginManager pluginManager) { }
        }

        static readonly Plugin Host = new Plugin();

        /// <summary>
        /// The tests rely on the file landing at Settings/&lt;key&gt;.json, relative to the working
        /// directory.
        /// </summary>
        static string SettingsFile(string key) => Path.Combine("Settings", key + ".json");

        static ProGaugeControllerSettings ReadBack(string key)
        {
            // The factory is used only when no file exists. Single fails the test unless exactly
            // one controller was read, and that controller is normalized before the checks.
            var settings = Host.ReadCommonSettings(key, () => new ProGaugePluginSettings());
            var controller = settings.Controllers.Single();
            controller.Normalize();
            return controller;
        }

        [Fact]
        public void SavedProfileReadsBackWithItsSettings()
        {
            var controller = new ProGaugeControllerSettings { SerialNumber = "PG1", Name = "Dash" };
            // Normalize first builds the gauges and points that the next lines index into.
            controller.Normalize();
            controller.Rpm.Enabled = true;
            controller.Rpm.FullScale = 9000;
            controller.Rpm.Points[10].Ppm = 7000;
            controller.Speed.UnitMph = true;
            controller.Relay.Mode = RelayMode.WhileGameRunning;
            controller.SmallGauges[2].Source = SmallGaugeSource.OilPressure;
            controller.SmallGauges[2].MaxValue = 8;
            controller.SmallGauges[2].Points[4].Dac = 3000;
            // These three are runtime state; they are set here only to prove they are neither
            // written nor read back.
            controller.ConnectedUnits = 2;
            controller.FirmwareVersion = 4;
            controller.CalibrationMode = true;

            Host.SaveCommonSettings("SavedProfile", new ProGaugePluginSettings { Controllers = { controller } });

            var json = File.ReadAllText(SettingsFile("SavedProfile"));
            // Enums are written by name, in the indented "key": "value" form.
            Assert.Contains("\"Mode\": \"WhileGameRunning\"", json);
            Assert.Contains("\"Source\": \"OilPressure\"", json);
            // Each listed name must not appear as a JSON key.
            foreach (var ignored in new[] { "ConnectedUnits", "FirmwareVersion", "CalibrationMode", "StatusText", "Channel", "ValueLabel", "MinPpm", "IsSpeed", "CustomProperty", "ExpressionIsNullOrWhiteSpace" })
                Assert.DoesNotContain("\"" + ignored + "\"", json);

            var read = ReadBack("SavedProfile");
            Assert.Equal("PG1", read.SerialNumber);
            Assert.Equal("Dash", read.Name);
            Assert.True(read.Rpm.Enabled);
            Assert.Equal(9000, read.Rpm.FullScale);
            Assert.Equal(7000, read.Rpm.Points[10].Ppm);
            Assert.True(read.Speed.UnitMph);
            Assert.Equal(RelayMode.WhileGameRunning, read.Relay.Mode);
            Assert.Equal(SmallGaugeSource.OilPressure, read.SmallGauges[2].Source);
            Assert.Equal(8, read.SmallGauges[2].MaxValue);
            Assert.Equal(3000, read.SmallGauges[2].Points[4].Dac);
            Assert.Equal(0, read.ConnectedUnits);
            Assert.False(read.CalibrationMode);
        }

        [Fact]
        public void LegacyPropertyNameMigratesIntoAnEmptyFormulaOnly()
        {
            // Writing the file directly needs the folder, which no earlier save may have created.
            Directory.CreateDirectory("Settings");
            File.WriteAllText(SettingsFile("LegacyProfile"), @"{ ""Controllers"": [ {
                ""SerialNumber"": ""PG2"",
                ""Relay"": { ""Mode"": ""Property"", ""CustomProperty"": "" Rpm] "" },
                ""SmallGauges"": [
                    { ""Source"": ""CustomProperty"", ""CustomProperty"": ""[DataCorePlugin.GameData.Fuel"" },
                    { ""Source"": ""CustomProperty"", ""CustomProperty"": ""Old"", ""Formula"": { ""Expression"": ""[New] * 2"" } }
                ] } ] }");

            // The relay's " Rpm] " is trimmed and bracketed as "[Rpm]", and a property missing its
            // closing bracket gets one. A gauge that already has a Formula keeps it and ignores
            // the old name.
            var controller = ReadBack("LegacyProfile");
            Assert.Equal("[Rpm]", controller.Relay.Formula.Expression);
            Assert.Equal("[DataCorePlugin.GameData.Fuel]", controller.SmallGauges[0].Formula.Expression);
            Assert.Equal("[New] * 2", controller.SmallGauges[1].Formula.Expression);

            // Saved again, the legacy name is gone.
            Host.SaveCommonSettings("LegacyProfile", new ProGaugePluginSettings { Controllers = { controller } });
            // The check includes the colon because "CustomProperty" still appears as a Source
            // value; only the key must be gone.
            Assert.DoesNotContain("\"CustomProperty\":", File.ReadAllText(SettingsFile("LegacyProfile")));
        }

        [Fact]
        public void StatusTextFollowsConnectionFirmwareAndSharedSerial()
        {
            var controller = new ProGaugeControllerSettings { SerialNumber = "PG3" };
            // With no connected units the status is Disconnected, and DisplayName falls back to
            // the serial when no Name is set.
            Assert.Equal("Disconnected", controller.StatusText);
            Assert.Equal("Pro-Gauge PG3", controller.DisplayName);

            controller.ConnectedUnits = 1;
            // Being connected with no firmware version read counts as unsupported.
            Assert.Equal("Connected - firmware not responding", controller.StatusText);
            Assert.True(controller.IsUnsupported);

            controller.FirmwareVersion = 2;
            Assert.Equal("Connected - firmware v2 (not supported)", controller.StatusText);
            // Firmware 2 hides the settings and firmware 3 shows them.
            Assert.False(controller.ShowSettings);

            controller.FirmwareVersion = 3;
            Assert.Equal("Connected - firmware v3", controller.StatusText);
            Assert.True(controller.ShowSettings);

            controller.ConnectedUnits = 2;
            // More than one connected unit adds the shared-serial warning.
            Assert.Equal("Connected - firmware v3 - WARNING: 2 controllers share this serial number", controller.StatusText);
        }
    }
}
