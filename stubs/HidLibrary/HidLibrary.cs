// Stand-in for the HidLibrary package and the USB raw-HID device together: the package is not
// served here, and it drives Windows' HID driver and a real device, which these machines lack.
// It holds the members that USB_PCLink_Manager calls, plus a device side (new HidDevice(vendorId,
// productId), Insert, Remove, SendReport, WrittenReports, IsOpen) by which a program plugs a
// device in, makes it send reports and reads what was written to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HidLibrary {
    /// <summary>
    /// The devices plugged in, in the order they were plugged in.
    /// </summary>
    public static class HidDevices {
        internal static readonly List<HidDevice> Plugged = new List<HidDevice>();

        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId) {
            lock (Plugged) {
                return Plugged.Where(d => d.VendorId == vendorId && d.ProductId == productId).ToList();
            }
        }
    }

    /// <summary>
    /// A raw-HID device: the host side the manager calls and the device side that plays it.
    /// </summary>
    public class HidDevice {
        // The interrupt endpoint holds one input report at a time.
        private readonly BlockingCollection<HidReport> inputReports = new BlockingCollection<HidReport>(1);
        private bool monitorDeviceEvents;

        public HidDevice(int vendorId, int productId) {
            VendorId = vendorId;
            ProductId = productId;
            WrittenReports = new BlockingCollection<HidReport>();
        }

        public event Action Inserted;
        public event Action Removed;

        internal int VendorId { get; private set; }
        internal int ProductId { get; private set; }
        public bool IsOpen { get; private set; }

        /// <summary>
        /// The reports written to the device, in order.
        /// </summary>
        public BlockingCollection<HidReport> WrittenReports { get; private set; }

        /// <summary>
        /// Turning monitoring on while the device is plugged in raises Inserted at once, as a
        /// monitor's first look sees it there.
        /// </summary>
        public bool MonitorDeviceEvents {
            get { return monitorDeviceEvents; }
            set {
                monitorDeviceEvents = value;
                bool plugged;
                lock (HidDevices.Plugged) {
                    plugged = HidDevices.Plugged.Contains(this);
                }
                if (value && plugged && Inserted != null) {
                    Inserted();
                }
            }
        }

        public void Insert() {
            lock (HidDevices.Plugged) {
                HidDevices.Plugged.Add(this);
            }
            if (monitorDeviceEvents && Inserted != null) {
                Inserted();
            }
        }

        public void Remove() {
            bool removed;
            lock (HidDevices.Plugged) {
                removed = HidDevices.Plugged.Remove(this);
            }
            if (removed && monitorDeviceEvents && Removed != null) {
                Removed();
            }
        }

        public void OpenDevice() {
            IsOpen = true;
        }

        public void CloseDevice() {
            IsOpen = false;
        }

        /// <summary>
        /// Blocks until the device has sent a report, and takes it.
        /// </summary>
        public HidReport ReadReport() {
            return inputReports.Take();
        }

        /// <summary>
        /// Reads in the background, then calls back with the report.
        /// </summary>
        public void ReadReport(Action<HidReport> callback) {
            Task.Run(() => callback(ReadReport()));
        }

        public Task<bool> WriteReportAsync(HidReport report, int timeout) {
            WrittenReports.Add(report);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Makes the device send one input report whose Data is these bytes, with report id 0.
        /// Waits, as an interrupt endpoint does, until a read has taken the report before.
        /// </summary>
        public void SendReport(params byte[] data) {
            byte[] total = new byte[data.Length + 1];
            data.CopyTo(total, 1);
            var report = new HidReport(total.Length, new HidDeviceData(total, HidDeviceData.ReadStatus.Success));
            if (!inputReports.TryAdd(report, 5000)) {
                throw new TimeoutException("No read took the device's report before this one.");
            }
        }
    }

    /// <summary>
    /// One report: byte 0 of the device data is the report id, Data the next reportSize - 1 bytes.
    /// </summary>
    public class HidReport {
        public HidReport(int reportSize, HidDeviceData deviceData) {
            ReportId = deviceData.Data[0];
            Data = deviceData.Data.Skip(1).Take(reportSize - 1).ToArray();
        }

        public byte ReportId { get; private set; }
        public byte[] Data { get; private set; }
    }

    public class HidDeviceData {
        public enum ReadStatus { Success }

        public HidDeviceData(byte[] data, ReadStatus status) {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
