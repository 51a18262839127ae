/*
 * Tracks connected Pro-Gauge boards by HID device path. It opens a ProGaugeDevice for each new
 * path and disposes those whose path disappears. HID list change notifications, the initial Start
 * call and device faults all restart one one-shot timer, whose callback rescans under rescanLock.
 * The devices dictionary is guarded by sync, while opening, disposing and raising DeviceConnected
 * or DeviceDisconnected happen outside that lock. No board is found until Start is called, and
 * Dispose stops further rescans and disposes every tracked device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubProGauge
{
    /// <summary>
    /// Keeps track of connected Pro-Gauge boards and raises events when one
    /// is plugged in or removed. Rescans are serialized.
    /// </summary>
    internal sealed class ProGaugeDeviceManager : IDisposable
    {
        private readonly object sync = new object();
        private readonly object rescanLock = new object();
        private readonly Dictionary<string, ProGaugeDevice> devices =
            new Dictionary<string, ProGaugeDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer rescanTimer;
        private volatile bool disposed;

        public event Action<ProGaugeDevice> DeviceConnected;
        public event Action<ProGaugeDevice> DeviceDisconnected;

        public ProGaugeDeviceManager()
        {
            // Created stopped; each Change re-arms it as a one-shot and replaces any pending due
            // time, so a burst of requests yields a single rescan after the last one.
            rescanTimer = new Timer(_ => Rescan(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            DeviceList.Local.Changed += OnDeviceListChanged;
            ScheduleRescan(0);
        }

        public ProGaugeDevice[] Devices
        {
            get
            {
                lock (sync) return devices.Values.ToArray();
            }
        }

        /// <summary>
        /// More than one board can report the same serial, so every case-insensitive match is
        /// returned; no match gives an empty array.
        /// </summary>
        public ProGaugeDevice[] FindAll(string serialNumber)
        {
            lock (sync) return devices.Values.Where(d => string.Equals(d.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            // Debounce bursts of add/remove notifications.
            ScheduleRescan(300);
        }

        private void ScheduleRescan(int delayMs)
        {
            if (disposed) return;
            try
            {
                rescanTimer.Change(delayMs, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Rescan()
        {
            // A one-shot timer can fire again while a previous callback is still running, so this
            // lock keeps two rescans from overlapping.
            lock (rescanLock) RescanCore();
        }

        private void RescanCore()
        {
            if (disposed) return;

            List<HidDevice> found;
            try
            {
                found = DeviceList.Local.GetHidDevices(ProGaugeProtocol.VendorId, ProGaugeProtocol.ProductId).ToList();
            }
            catch (Exception e)
            {
                Current.Error("Pro-Gauge: device enumeration failed", e);
                // The tracked set stays as it was until a later notification triggers another
                // attempt.
                return;
            }

            var presentPaths = new HashSet<string>(found.Select(d => d.DevicePath), StringComparer.OrdinalIgnoreCase);
            List<ProGaugeDevice> removed;
            List<HidDevice> added;

            lock (sync)
            {
                removed = devices.Values.Where(d => !presentPaths.Contains(d.DevicePath)).ToList();
                foreach (var device in removed) devices.Remove(device.DevicePath);

                added = found.Where(d => !devices.ContainsKey(d.DevicePath)).ToList();
            }

            // Disposing a device can block while its writer thread is joined, so this runs after
            // sync is released and readers of Devices are not held up.
            foreach (var device in removed)
            {
                device.Dispose();
                Current.Info("Pro-Gauge disconnected: " + device.SerialNumber);
                DeviceDisconnected?.Invoke(device);
            }

            foreach (var hidDevice in added)
            {
                var device = new ProGaugeDevice(hidDevice);
                // A board that fails to open is not recorded, so the next rescan tries its path
                // again.
                if (!device.Open())
                {
                    Current.Warn("Pro-Gauge: unable to open " + hidDevice.DevicePath);
                    device.Dispose();
                    continue;
                }
                device.Faulted += OnDeviceFaulted;

                lock (sync)
                {
                    // Checked under sync because Dispose may already have taken its snapshot of
                    // the dictionary, and a device added now would never be closed.
                    if (disposed)
                    {
                        device.Dispose();
                        return;
                    }
                    devices[device.DevicePath] = device;
                }

                Current.Info("Pro-Gauge connected: " + device.SerialNumber + ", firmware " + device.FirmwareVersion);
                DeviceConnected?.Invoke(device);
            }
        }

        private void OnDeviceFaulted(ProGaugeDevice device)
        {
            bool dropped;
            lock (sync) dropped = devices.Remove(device.DevicePath);

            // False means a rescan already removed and reported this device, so DeviceDisconnected
            // is not raised twice.
            if (dropped)
            {
                // Dispose off the faulting writer thread.
                ThreadPool.QueueUserWorkItem(_ => device.Dispose());
                DeviceDisconnected?.Invoke(device);
            }

            // If the path is still enumerated, the rescan finds it missing from the dictionary and
            // opens it again as a new device object.
            ScheduleRescan(1000);
        }

        public void Dispose()
        {
            disposed = true;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            rescanTimer.Dispose();

            ProGaugeDevice[] toClose;
            lock (sync)
            {
                toClose = devices.Values.ToArray();
                devices.Clear();
            }

            foreach (var device in toClose) device.Dispose();
        }
    }
}
