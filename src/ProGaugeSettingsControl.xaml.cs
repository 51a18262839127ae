/*
 * Code-behind for the plugin's settings screen. It binds to the plugin, shows either a device list
 * or a no-devices message, and keeps one selected controller in the device panel. The screen
 * subscribes to the selected controller's change events so that the Forget button is enabled only
 * while that controller is disconnected. Test buttons and sliders send a calibration value
 * straight to the device through plugin.TestOutput. Reset buttons ask for confirmation before
 * restoring defaults. Leaving the screen turns calibration mode off, removes the event
 * subscriptions and saves the settings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Specialized;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;
using System;
using System.Collections.Generic;

namespace SimHubProGauge
{
    public partial class ProGaugeSettingsControl : UserControl
    {
        /// <summary>
        /// Twenty entries from 1000 to 20000 in steps of 1000.
        /// </summary>
        public static readonly List<int> MaxRpmValues = Enumerable.Range (1, 20)
            .Select (k => k * 1000)
            .ToList ();

        /// <summary>
        /// Static, so every instance of this control shares one engine.
        /// </summary>
        public static readonly NCalcEngineBase PreviewEngine = new NCalcEngineBase ();

        private readonly ProGaugePlugin plugin;
        /// <summary>
        /// The controller shown in DevicePanel. While it is selected, this control holds a
        /// PropertyChanged subscription on it.
        /// </summary>
        private ProGaugeControllerSettings selected;

        public ProGaugeSettingsControl ()
        {
            InitializeComponent ();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the named XAML elements exist before the
        /// handlers and the empty-state logic use them.
        /// </summary>
        public ProGaugeSettingsControl (ProGaugePlugin plugin)
            : this ()
        {
            this.plugin = plugin;
            DataContext = plugin;
            plugin.Controllers.CollectionChanged += Controllers_CollectionChanged;

            Unloaded += (s, e) =>
            {
                plugin.Controllers.CollectionChanged -= Controllers_CollectionChanged;

                // Turning calibration off here means that closing the screen does not leave the
                // device in calibration mode.
                if (selected != null)
                {
                    selected.CalibrationMode = false;
                    selected.PropertyChanged -= Selected_PropertyChanged;
                }

                plugin.SaveSettings ();
            };

            // Showing the screen again restores the handler that Unloaded dropped, once.
            Loaded += (s, e) =>
            {
                if (selected != null)
                {
                    selected.PropertyChanged -= Selected_PropertyChanged;
                    selected.PropertyChanged += Selected_PropertyChanged;
                }
            };

            UpdateEmptyState ();
            if (plugin.Controllers.Count > 0)
            {
                // Selecting the first entry on open shows a device at once, without the user
                // having to pick one.
                DeviceList.SelectedIndex = 0;
            }
        }

        private void Controllers_CollectionChanged (
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyState ();

            // After a change, such as removal of the selected controller, an empty selection falls
            // back to the first remaining controller.
            if (DeviceList.SelectedItem == null && plugin.Controllers.Count > 0)
            {
                DeviceList.SelectedIndex = 0;
            }
        }

        private void UpdateEmptyState ()
        {
            bool empty = plugin.Controllers.Count == 0;
            NoDevicesText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            DeviceList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DeviceList_SelectionChanged (
            object sender,
            SelectionChangedEventArgs e)
        {
            // The old controller is released before the new one is taken. This way at most one
            // controller is subscribed and in calibration mode.
            if (selected != null)
            {
                selected.CalibrationMode = false;
                selected.PropertyChanged -= Selected_PropertyChanged;
            }

            selected = DeviceList.SelectedItem as ProGaugeControllerSettings;
            DevicePanel.DataContext = selected;
            // A cleared selection, for example from an emptied list, hides the panel instead of
            // showing empty bindings.
            DevicePanel.Visibility = selected == null
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (selected != null)
            {
                selected.PropertyChanged += Selected_PropertyChanged;
            }

            UpdateForgetButton ();
        }

        private void Selected_PropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            // Only IsConnected matters here. The update is posted through the Dispatcher so the
            // button changes on the UI thread, whichever thread raised the event.
            if (e.PropertyName == nameof (ProGaugeControllerSettings.IsConnected))
            {
                Dispatcher.BeginInvoke (new Action (UpdateForgetButton));
            }
        }

        private void UpdateForgetButton ()
        {
            ForgetButton.IsEnabled = selected != null && !selected.IsConnected;
        }

        private void Forget_Click (object sender, RoutedEventArgs e)
        {
            // The button's enabled state already limits this to a selected controller that is
            // disconnected.
            plugin.Forget (selected);
        }

        private void Test_Click (object sender, RoutedEventArgs e)
        {
            // Make sure a value being edited is already applied before testing.
            if (Keyboard.FocusedElement is TextBox box)
            {
                box.GetBindingExpression (TextBox.TextProperty)?.UpdateSource ();
            }

            // The clicked button's DataContext is the row's point object, which TestPoint tells
            // apart by type.
            TestPoint (((FrameworkElement)sender).DataContext);
        }

        private void TestPoint (object point)
        {
            // A calibration point sends its Ppm on the output that matches its kind. A Speed point
            // uses SpeedOutput, and any other kind uses RpmOutput. A small gauge point sends its
            // Dac on its own Output.
            if (point is ProGaugeCalibrationPoint calibration)
            {
                plugin.TestOutput (
                    selected,
                    calibration.Kind == ProGaugeKind.Speed ? ProGaugeProtocol.SpeedOutput : ProGaugeProtocol.RpmOutput,
                    calibration.Ppm);
            }
            else if (point is ProGaugeSmallGaugePoint smallGauge)
            {
                plugin.TestOutput (selected, smallGauge.Output, smallGauge.Dac);
            }
        }

        private void Slider_ValueChanged (
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Only direct interaction with the slider leads to a live output.
            var slider = (Slider)sender;
            // ValueChanged also fires when a binding sets Value. This check keeps those changes
            // from reaching the device.
            if (slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin)
            {
                TestPoint (slider.DataContext);
            }
        }

        private void ValueBox_KeyDown (object sender, KeyEventArgs e)
        {
            // Enter commits the typed value at once instead of waiting for the box to lose focus.
            if (e.Key == Key.Return)
            {
                ((TextBox)sender).GetBindingExpression (TextBox.TextProperty)
                    ?.UpdateSource ();
            }
        }

        private void ResetSmallGauge_Click (object sender, RoutedEventArgs e)
        {
            // Any other DataContext is ignored. Nothing is reset or saved after a No answer.
            var smallGauge = ((FrameworkElement)sender).DataContext as ProGaugeSmallGaugeSettings;
            if (smallGauge == null)
            {
                return;
            }

            var result = MessageBox.Show (
                "Replace the value range and calibration of small gauge " +
                    smallGauge.Channel + " with the default values?",
                "Pro-Gauge",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                smallGauge.ResetToDefaults ();
                plugin.SaveSettings ();
            }
        }

        private void Reset_Click (object sender, RoutedEventArgs e)
        {
            var gauge = ((FrameworkElement)sender).DataContext as ProGaugeGaugeSettings;
            if (gauge == null)
            {
                return;
            }

            // The wording depends on IsSpeed. After a Yes, the defaults are applied and then saved
            // immediately.
            string name = gauge.IsSpeed ? "speedometer" : "rev counter";
            var result = MessageBox.Show (
                "Replace the " + name + " calibration with the default values?",
                "Pro-Gauge",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                gauge.ResetToDefaults ();
                plugin.SaveSettings ();
            }
        }
    }
}
