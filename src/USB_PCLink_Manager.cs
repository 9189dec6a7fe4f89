using System;
using System.Collections.Generic;
using System.Linq;
using HidLibrary;
using System.Threading.Tasks; // Needed for Task and Factory.StartNew

namespace USB_PCLink {
    internal class USB_PCLink_EventArgs : EventArgs {
        public USB_PCLink_EventArgs(USB_PCLink_Controller controller) {
            Controller = controller;
        }

        public USB_PCLink_Controller Controller { get; private set; }
    }

    /// <summary>
    /// A manager for supporting the USB Raw HID interface.
    /// </summary>
    public class USB_PCLink_Manager {
        private HidDevice device;
        private USB_PCLink_Controller prevState;
        private bool connectedToDriver;
        private bool disposed;
        private bool attached;
        private bool reading;
        public Queue<byte[]> RecieveQueue;
        public Queue<byte[]> SendQueue;


        public event EventHandler DeviceAttached;
        public event EventHandler DeviceRemoved;

        private int vendorid = 0x0461;
        private int productid = 0x0020;
        private bool debugPrintRawMessages = true;
        private byte[] lastReport = new byte[4];

        public USB_PCLink_Manager() {
            prevState = new USB_PCLink_Controller(0, 0, 0, 0, 0);
            RecieveQueue = new Queue<byte[]>(25);
            SendQueue = new Queue<byte[]>(25);
        }

        /// <summary>
        /// Opens a connection to the USB device, provided it is attached.
        /// </summary>
        /// <returns>Whether the USB Raw HID was successfully opened.</returns>
        public bool OpenDevice() {
            device = HidDevices.Enumerate(vendorid, productid).FirstOrDefault();

            if (device != null) {
                connectedToDriver = true;
                attached = true;
                device.OpenDevice();
                device.Inserted += DeviceAttachedHandler;
                device.Removed += DeviceRemovedHandler;
                device.MonitorDeviceEvents = true;
                Task.Factory.StartNew(() => doUSB_Reader());
                return true;
            }
            return false;
        }

        private void DeviceAttachedHandler() {
            attached = true;
            if (DeviceAttached != null) {
                DeviceAttached(this, EventArgs.Empty);
            }
        }

        private void DeviceRemovedHandler() {
            attached = false;
            if (DeviceRemoved != null) {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts reading reports from the device; each received report triggers the next read.
        /// </summary>
        public void Read_Device() {
            reading = true;
            device.ReadReport(OnReport);
        }

        private void OnReport(HidReport report) {
            // Reports that arrive after a Removed event has cleared attached are dropped and the
            // next read is not queued, so reading stops until Read_Device is called again.
            if (!attached) {
                reading = false;
                return;
            }

            //Check for proper lengths of data report
            if (report.Data.Length >= 4) {
                USB_PCLink_Controller state = ParseState(report.Data);
                // A zero start byte is ignored, so only reports whose first byte is non-zero reach
                // the receive queue.
                if (state.IsValid && report.Data[0] != 0) {
                    // This compares array references, not contents, so a new report with the same
                    // bytes is still queued.
                    if(lastReport != report.Data || lastReport == null) { 
                    RecieveQueue.Enqueue(report.Data);
                    lastReport = report.Data;
                    }
                }
            }

            // Each report queues the next asynchronous read, which keeps reading going for as long
            // as the device stays attached.
            device.ReadReport(OnReport);
        }

        public void addSendQueue(byte[] message) {
            SendQueue.Enqueue(message);
        }

        private void doUSB_Reader() {
            while (connectedToDriver) {
                if (SendQueue.Count > 0) {
                    byte[] data = SendQueue.Dequeue();
                    SendCommand(data);
                    // Waits until a report's first byte equals the command byte of the sent message
                    // or something arrives in RecieveQueue; data needs at least two bytes. While
                    // Read_Device's reads run, they alone take the reports.
                    while (RecieveQueue.Count == 0) {
                        if (reading) {
                            continue;
                        }
                        byte[] response = device.ReadReport().Data;
                        if(data[1] == response[0]) {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// This function determines the state of the values sent from the driver.
        /// </summary>
        private USB_PCLink_Controller ParseState(byte[] data) {
            if (data.Length >= 4) {
                byte start = data[0];
                byte command = data[1];
                byte lsb = data[2];
                byte msb = data[3];

                return new USB_PCLink_Controller(start, command, lsb, msb, 0);
            }

            // The default struct has valid false, so a short buffer gives IsValid false.
            return new USB_PCLink_Controller();
        }

        private void Dispose(bool disposing) {
            if (!disposed) {
                CloseDevice();
            }

            disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void CloseDevice() {
            device?.CloseDevice();
            connectedToDriver = false;
        }

        public void SendCommand(byte[] command) {
            if (connectedToDriver) {
                // The report is one byte longer than the command, with index 0 left at zero as the
                // report id; for example, a 4-byte command becomes the 5 bytes 0, b0, b1, b2, b3.
                byte[] total = new byte[command.Length+1];

                int iterator = 1;
                foreach(byte el in command) {
                    total[iterator] = el;
                    iterator++;
                }
                var report = new HidReport(total.Length, new HidDeviceData(total, HidDeviceData.ReadStatus.Success));
                
                // The write is not awaited, so SendCommand returns before the report is written.
                device.WriteReportAsync(report, 0);
            }
        }
    }
}
