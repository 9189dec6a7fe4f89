/*
 * Plugs in device 0x0461/0x0020 through HidDevice's device side, opens it with USB_PCLink_Manager,
 * then walks through a queued command and its answer, background reads, and a direct command. Each
 * step prints what the device received or what reached RecieveQueue.
 */
using System;
using System.Linq;
using System.Threading;
using HidLibrary;
using USB_PCLink;

namespace Example {
    /// <summary>
    /// Drives a device 0x0461/0x0020, played through the stand-in's device side, with the manager.
    /// </summary>
    internal class Program {
        private static readonly HidDevice device = new HidDevice(0x0461, 0x0020);

        private static void PrintWritten() {
            HidReport report;
            // Waits up to five seconds for the next report the manager wrote, taking reports in
            // the order they were written.
            device.WrittenReports.TryTake(out report, 5000);
            Console.WriteLine("Device received: report id {0}, bytes {1}", report.ReportId, BitConverter.ToString(report.Data));
        }

        private static void Main() {
            // The device is plugged in before OpenDevice, so the manager's enumeration finds it.
            device.Insert();
            var manager = new USB_PCLink_Manager();
            manager.DeviceAttached += (sender, e) => Console.WriteLine("DeviceAttached");
            manager.DeviceRemoved += (sender, e) => Console.WriteLine("DeviceRemoved");
            Console.WriteLine("OpenDevice: {0}", manager.OpenDevice());

            Console.WriteLine("addSendQueue: 01-10-02-03");
            manager.addSendQueue(new byte[] { 1, 0x10, 2, 3 });
            PrintWritten();
            Console.WriteLine("Device answers: 10-AA-BB-CC");
            // This answer starts with 0x10, the second byte of the queued command.
            device.SendReport(0x10, 0xAA, 0xBB, 0xCC);

            // SendReport waits until the report before was read, so Read_Device starts after the answer was taken.
            Console.WriteLine("Device sends: 01-02-03-04, 00-05-06-07, 08-09-0A-0B");
            device.SendReport(1, 2, 3, 4);
            manager.Read_Device();
            device.SendReport(0, 5, 6, 7);
            device.SendReport(8, 9, 10, 11);
            // The expected two are 01-02-03-04 and 08-09-0A-0B, because the tests expect a report
            // starting with zero not to be queued. The wait ends after five seconds either way.
            SpinWait.SpinUntil(() => manager.RecieveQueue.Count == 2, 5000);
            Console.WriteLine("RecieveQueue: {0}", string.Join(", ", manager.RecieveQueue.Select(data => BitConverter.ToString(data))));

            Console.WriteLine("SendCommand: 01-20-04-05");
            manager.SendCommand(new byte[] { 1, 0x20, 4, 5 });
            PrintWritten();

            // Removing the device while the manager is still open is what raises DeviceRemoved.
            device.Remove();
            manager.CloseDevice();
        }
    }
}
