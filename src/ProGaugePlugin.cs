/*
 * Connects SimHub's game telemetry to Pro-Gauge controller hardware. Init loads the saved
 * controller profiles, which are keyed by serial number, and then starts a device manager. The
 * manager's connect and disconnect callbacks run on the UI thread, where they create profiles and
 * keep each profile's count of connected units. On each DataUpdate, every connected unit with
 * supported firmware is matched by serial number against an array snapshot of the profiles, and it
 * is sent a full set of output commands, or only its relay state while its profile is in
 * calibration mode. Any change to a profile's CalibrationMode queues a gauge stop on its units,
 * and End saves the profiles before disposing the device manager.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubProGauge
{
    [PluginDescription("Drives Pro-Gauge controllers (analog rev counter, speedometer, six small gauges and relay)")]
    [PluginAuthor("Calridor.com")]
    [PluginName("Pro-Gauge")]
    public class ProGaugePlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Key under which the whole ProGaugePluginSettings object is read and saved through
        /// SimHub's common settings.
        /// </summary>
        const string SettingsKey = "ProGaugeSettings";

        ProGaugeDeviceManager deviceManager;
        ProGaugePluginSettings settings;
        /// <summary>
        /// One evaluator is shared by the relay formulas and by the custom-property formulas of the
        /// small gauges.
        /// </summary>
        NCalcEngineBase formulaEngine;

        /// <summary>
        /// Array copy of Controllers that FindSettings searches instead of the observable
        /// collection. It is reassigned with a fresh ToArray after every add or remove. Being
        /// volatile, a thread other than the one changing Controllers sees the latest array
        /// reference.
        /// </summary>
        volatile ProGaugeControllerSettings[] controllersSnapshot = new ProGaugeControllerSettings[0];

        /// <summary>
        /// Controllers with a profile: identified live devices and offline serial numbers
        /// remembered from the previous session.
        /// </summary>
        public ObservableCollection<ProGaugeControllerSettings> Controllers { get; } =
            new ObservableCollection<ProGaugeControllerSettings>();

        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Each access builds a new frozen drawing.
        /// </summary>
        public ImageSource PictureIcon => CreateIcon();

        public string LeftMenuTitle => "Pro-Gauge";

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("Pro-Gauge plugin starting");

            formulaEngine = new NCalcEngineBase();
            // A fresh settings object is used when none has been stored.
            settings = this.ReadCommonSettings(SettingsKey, () => new ProGaugePluginSettings());
            // Controllers are keyed by serial number.
            foreach (var controller in (settings.Controllers ?? Enumerable.Empty<ProGaugeControllerSettings>())
                .Where(c => c != null && !string.IsNullOrEmpty(c.SerialNumber)))
            {
                // Only non-null entries with a serial number are loaded. Because SaveSettings
                // writes out Controllers, any skipped entries are dropped at the next save.
                AddController(controller);
            }

            // Profiles are loaded before the manager starts, so connect callbacks find the
            // existing profiles instead of creating new ones for known serials.
            deviceManager = new ProGaugeDeviceManager();
            deviceManager.DeviceConnected += OnDeviceConnected;
            deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            deviceManager.Start();
        }

        public void End(PluginManager pluginManager)
        {
            // Settings are saved before disposal. Nulling the field makes DataUpdate, TestOutput
            // and OnControllerChanged return early from then on.
            SaveSettings();
            deviceManager?.Dispose();
            deviceManager = null;
        }

        /// <summary>A new settings control shares this plugin instance's live collections.</summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new ProGaugeSettingsControl(this);
        }

        /// <summary>
        /// Computes the outputs of every connected unit from its controller's profile. Units that
        /// share a serial number share one profile.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Copied to a local, so a concurrent End that nulls the field cannot cause a null
            // dereference in the middle of the loop.
            var manager = deviceManager;
            if (manager == null) return;

            // Without a running game or fresh data, rpm and speed are 0, and the gauges below are
            // driven to zero or to their rest position.
            var running = data.GameRunning && data.NewData != null;
            var rpm = running ? data.NewData.Rpms : 0;
            var speed = running ? data.NewData.SpeedKmh : 0;

            foreach (var device in manager.Devices)
            {
                // A unit with unsupported firmware gets no commands at all, not even the relay.
                if (!device.FirmwareOk) continue;
                var controller = FindSettings(device.SerialNumber);
                if (controller == null) continue;

                bool relay = IsRelayOn(ref data, controller);

                if (controller.CalibrationMode)
                {
                    // The calibration page owns the gauges; only the relay follows its setting.
                    device.Queue(ProGaugeProtocol.RelayOutput, relay ? 1 : 0);
                }
                else
                {
                    // Logical outputs: indexes 0-7 are the gauges, 8 is the relay.
                    var commands = new int[ProGaugeProtocol.OutputCount];
                    // The relay slot is filled whether or not a game is running.
                    commands[ProGaugeProtocol.RelayOutput] = relay ? 1 : 0;

                    // A disabled gauge never reads a source and is driven to zero.
                    var rpmGauge = controller.Rpm;
                    var speedGauge = controller.Speed;
                    // The running check comes first, so a stopped game gives 0 without calling
                    // PpmFor.
                    commands[ProGaugeProtocol.RpmOutput] = running && rpmGauge.Enabled ? rpmGauge.PpmFor(rpm, speed) : 0;
                    commands[ProGaugeProtocol.SpeedOutput] = running && speedGauge.Enabled ? speedGauge.PpmFor(rpm, speed) : 0;

                    foreach (var gauge in controller.SmallGauges)
                    {
                        var value = 0;
                        if (gauge.Enabled)
                        {
                            // A small gauge whose source gives no value (game stopped, unknown
                            // source, or a formula returning null) is driven to the DAC of its 0%
                            // calibration point rather than to 0.
                            var current = running ? ReadSmallGaugeValue(data.NewData, controller, gauge) : null;
                            value = current.HasValue ? gauge.DacFor(current.Value) : gauge.RestDac;
                        }
                        // The slot index comes from the gauge's channel through Output, not from
                        // the loop order.
                        commands[gauge.Output] = value;
                    }
                    // All logical outputs go in one call, and any slot not written above stays 0.
                    device.QueueAll(commands);
                }
            }
        }

        /// <summary>Persists the current plugin configuration to the SimHub profile.</summary>
        public void SaveSettings()
        {
            // Does nothing until Init has read the settings.
            if (settings == null) return;
            // The stored list is replaced with a copy of Controllers, offline profiles included,
            // so a forgotten profile disappears from the saved settings.
            settings.Controllers = Controllers.ToList();
            this.SaveCommonSettings(SettingsKey, settings);
        }

        /// <summary>Deletes the profile of an offline controller and saves the settings.</summary>
        public void Forget(ProGaugeControllerSettings controller)
        {
            if (controller == null || controller.IsConnected) return;
            // Unsubscribing stops a removed profile from still queuing gauge stops when its
            // CalibrationMode changes.
            controller.PropertyChanged -= OnControllerChanged;
            Controllers.Remove(controller);
            // Refreshing the snapshot makes DataUpdate stop matching the removed serial.
            controllersSnapshot = Controllers.ToArray();
            SaveSettings();
        }

        /// <summary>
        /// Setup action: switches the controller to calibration mode and drives one output of
        /// all connected units with its serial number.
        /// </summary>
        public void TestOutput(ProGaugeControllerSettings controller, int output, int value)
        {
            var manager = deviceManager;
            if (controller == null || manager == null) return;
            // Calibration mode keeps DataUpdate from overwriting the gauges. When this changes the
            // mode, the change notification runs OnControllerChanged, which queues a gauge stop
            // before the test value below.
            controller.CalibrationMode = true;
            // Every unit sharing the serial gets the same value, and a negative value is sent as
            // 0.
            foreach (var device in manager.FindAll(controller.SerialNumber))
                device.Queue(output, Math.Max(0, value));
        }

        bool IsRelayOn(ref GameData data, ProGaugeControllerSettings controller)
        {
            var relay = controller.Relay;
            switch (relay.Mode)
            {
                case RelayMode.WithSimHub: return true;
                case RelayMode.WhileGameRunning: return data.GameRunning;
                case RelayMode.Property:
                    // Any nonzero result switches the relay on. A missing, empty or failing
                    // formula evaluates to null, which leaves the relay off.
                    var value = ProGaugeFormula.Evaluate(formulaEngine, relay.Formula, $"Pro-Gauge {controller.SerialNumber} relay");
                    return value.HasValue && value.Value != 0;
                // Off and any undefined mode leave the relay off.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads one small gauge's value from telemetry or from its formula.
        /// </summary>
        double? ReadSmallGaugeValue(StatusDataBase d, ProGaugeControllerSettings controller, ProGaugeSmallGaugeSettings gauge)
        {
            // An unknown source returns null, and the caller then drives the gauge to its rest
            // DAC.
            switch (gauge.Source)
            {
                case SmallGaugeSource.FuelLevel: return d.Fuel;
                case SmallGaugeSource.FuelPercent: return d.FuelPercent;
                case SmallGaugeSource.WaterTemperature: return d.WaterTemperature;
                case SmallGaugeSource.OilTemperature: return d.OilTemperature;
                case SmallGaugeSource.OilPressure: return d.OilPressure;
                case SmallGaugeSource.TurboBar: return d.TurboBar;
                case SmallGaugeSource.TurboPercent: return d.TurboPercent;
                case SmallGaugeSource.Throttle: return d.Throttle;
                case SmallGaugeSource.Brake: return d.Brake;
                case SmallGaugeSource.Clutch: return d.Clutch;
                case SmallGaugeSource.CustomProperty: return ProGaugeFormula.Evaluate(formulaEngine, gauge.Formula, $"Pro-Gauge {controller.SerialNumber} gauge {gauge.Channel}");
                default: return null;
            }
        }

        /// <summary>
        /// Linear, case-insensitive search of the snapshot. If two profiles differ only in case,
        /// the first one wins.
        /// </summary>
        ProGaugeControllerSettings FindSettings(string serialNumber)
        {
            foreach (var controller in controllersSnapshot)
                if (string.Equals(controller.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase))
                    return controller;
            return null;
        }

        void AddController(ProGaugeControllerSettings controller)
        {
            // Normalization runs before the profile reaches the snapshot, so DataUpdate never sees
            // it unnormalized.
            controller.Normalize();
            controller.PropertyChanged += OnControllerChanged;
            Controllers.Add(controller);
            controllersSnapshot = Controllers.ToArray();
        }

        // Device-thread callbacks touch the settings, so they are marshalled to the UI thread.
        void OnDeviceConnected(ProGaugeDevice device)
        {
            RunOnUi(() =>
            {
                // An unknown serial gets a new profile, which is saved at once.
                var controller = FindSettings(device.SerialNumber);
                if (controller == null)
                {
                    controller = new ProGaugeControllerSettings { SerialNumber = device.SerialNumber };
                    AddController(controller);
                    SaveSettings();
                }
                // This value can be replaced by UpdateConnectedUnits with the version of another
                // unit sharing the serial.
                controller.FirmwareVersion = device.FirmwareVersion;
                UpdateConnectedUnits(controller);
                if (!device.FirmwareOk)
                    SimHub.Logging.Current.Warn($"Pro-Gauge {device.SerialNumber}: firmware v{device.FirmwareVersion} is not supported (v3 or later required).");
                if (controller.ConnectedUnits > 1)
                    SimHub.Logging.Current.Warn($"Pro-Gauge: {controller.ConnectedUnits} connected controllers share serial number {device.SerialNumber}; they will use the same settings.");
            });
        }

        void OnDeviceDisconnected(ProGaugeDevice device)
        {
            RunOnUi(() =>
            {
                var controller = FindSettings(device.SerialNumber);
                if (controller == null) return;
                // Recounts the units the manager still reports for this serial.
                UpdateConnectedUnits(controller);
                // A controller without any connected unit leaves calibration mode.
                if (!controller.IsConnected) controller.CalibrationMode = false;
            });
        }

        void UpdateConnectedUnits(ProGaugeControllerSettings controller)
        {
            // Without a device manager, the unit count drops to 0.
            var units = deviceManager?.FindAll(controller.SerialNumber) ?? new ProGaugeDevice[0];
            if (units.Length > 0)
            {
                // Report an unsupported firmware version if any unit has one.
                var unsupported = units.FirstOrDefault(d => !d.FirmwareOk);
                // With several units on one serial, any unit that is not FirmwareOk has its
                // version shown whatever its position; otherwise the first unit's version is
                // shown.
                controller.FirmwareVersion = (unsupported ?? units[0]).FirmwareVersion;
            }
            controller.ConnectedUnits = units.Length;
        }

        void OnControllerChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CalibrationMode changes matter. Both entering and leaving the mode stop the
            // gauges on every unit with that serial.
            if (e.PropertyName != nameof(ProGaugeControllerSettings.CalibrationMode)) return;
            var controller = (ProGaugeControllerSettings)sender;
            var manager = deviceManager;
            if (manager == null) return;
            foreach (var device in manager.FindAll(controller.SerialNumber))
                device.QueueStopGauges();
        }

        static void RunOnUi(Action action)
        {
            // Runs the action inline when there is no WPF application or when already on the UI
            // thread. Otherwise it is queued asynchronously, so callers cannot rely on it having
            // run when RunOnUi returns.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// The plugin-list icon: two small gauges, each drawn as an arc with a needle.
        /// </summary>
        static ImageSource CreateIcon()
        {
            var pen = new Pen(Brushes.White, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // A transparent 24 by 24 rectangle fixes the drawing's bounds, so the strokes keep
            // their position inside the icon.
            var drawing = new DrawingImage(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))),
                    // Left gauge: arc and needle.
                    new GeometryDrawing(null, pen, Geometry.Parse("M1.5,16 A5.25,5.25 0 1 1 12,16")),
                    new GeometryDrawing(null, pen, Geometry.Parse("M6.75,14.5 L9.5,10.5")),
                    // Right gauge: arc and needle.
                    new GeometryDrawing(null, pen, Geometry.Parse("M12,16 A5.25,5.25 0 1 1 22.5,16")),
                    new GeometryDrawing(null, pen, Geometry.Parse("M17.25,14.5 L14.5,11")),
                }
            });
            // Freezing makes the drawing read-only and usable from any thread.
            drawing.Freeze();
            return drawing;
        }
    }
}
