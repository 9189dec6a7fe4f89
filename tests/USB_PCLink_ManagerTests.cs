/*
 * Tests USB_PCLink_Manager against a device 0x0461/0x0020 that each test plugs in and drives from
 * the device side. Each test checks what the manager wrote by taking reports from WrittenReports,
 * and checks what it received through RecieveQueue. Dispose closes the manager and unplugs the
 * device, so the shared plugged list is clear for the next test.
 */
using System;
using System.Threading;
using HidLibrary;
using Xunit;

namespace USB_PCLink {
    /// <summary>
    /// The manager's jobs, each against a stand-in device 0x0461/0x0020. The tests share the
    /// stand-in's device list, so they stay in one class and run one after another.
    /// </summary>
    public class USB_PCLink_ManagerTests : IDisposable {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with its own
        /// device and manager.
        /// </summary>
        private readonly HidDevice device = new HidDevice(0x0461, 0x0020);
        private readonly USB_PCLink_Manager manager = new USB_PCLink_Manager();

        /// <summary>
        /// Remove does nothing for a test that never plugged the device in, because List.Remove
        /// then returns false.
        /// </summary>
        public void Dispose() {
            manager.CloseDevice();
            device.Remove();
        }

        private void AssertWritten(params byte[] command) {
            HidReport report;
            // Fails if nothing is written within five seconds. Every command is expected as report
            // id 0 with the command bytes as Data.
            Assert.True(device.WrittenReports.TryTake(out report, 5000));
            Assert.Equal(0, report.ReportId);
            Assert.Equal(command, report.Data);
        }

        [Fact]
        public void OpenDevice_OpensOnlyThisProduct() {
            // This device differs only by product id, so an enumeration for 0x0020 skips it.
            var other = new HidDevice(0x0461, 0x0021);
            other.Insert();
            bool openedOther = manager.OpenDevice();
            // It is unplugged before the asserts, so a failing assert cannot leave it in the
            // shared list.
            other.Remove();
            Assert.False(openedOther);
            Assert.False(other.IsOpen);

            device.Insert();
            Assert.True(manager.OpenDevice());
            Assert.True(device.IsOpen);
        }

        [Fact]
        public void DeviceEvents_AttachOnOpenAndRemoveOnRemoval() {
            int attached = 0, removed = 0;
            manager.DeviceAttached += (sender, e) => attached++;
            manager.DeviceRemoved += (sender, e) => removed++;
            device.Insert();
            manager.OpenDevice();
            // The count is one because turning monitoring on while the device is plugged raises
            // Inserted at once.
            Assert.Equal(1, attached);
            Assert.Equal(0, removed);

            device.Remove();
            Assert.Equal(1, removed);
        }

        [Fact]
        public void SendQueue_SendsNextCommandOnlyAfterItsAnswer() {
            device.Insert();
            manager.OpenDevice();
            manager.addSendQueue(new byte[] { 1, 0x10, 2, 3 });
            manager.addSendQueue(new byte[] { 1, 0x20, 4, 5 });
            AssertWritten(1, 0x10, 2, 3);

            HidReport early;
            device.SendReport(0x20, 0, 0, 0);
            // An answer starting with 0x20 does not match the pending 0x10 command, so nothing is
            // written within 300 ms.
            Assert.False(device.WrittenReports.TryTake(out early, 300));
            device.SendReport(0x10, 0, 0, 0);
            AssertWritten(1, 0x20, 4, 5);

            // Once the answer is taken and SendQueue is empty, a command queued later is still sent.
            device.SendReport(0x20, 0, 0, 0);
            // The pause lets the manager take the answer before the next command is queued.
            Thread.Sleep(300);
            manager.addSendQueue(new byte[] { 1, 0x30, 6, 7 });
            AssertWritten(1, 0x30, 6, 7);
        }

        [Fact]
        public void SendCommand_WritesOnlyWhenOpen() {
            device.Insert();
            manager.SendCommand(new byte[] { 1, 2, 3, 4 });
            Assert.Empty(device.WrittenReports);

            manager.OpenDevice();
            manager.SendCommand(new byte[] { 1, 2, 3, 4 });
            AssertWritten(1, 2, 3, 4);
        }

        [Fact]
        public void Read_Device_QueuesOnlyFullReportsWithNonZeroStart() {
            device.Insert();
            manager.OpenDevice();
            manager.Read_Device();
            device.SendReport(1, 2, 3, 4);
            // This report has only three data bytes and the next one starts with zero. Both are
            // expected to be dropped.
            device.SendReport(1, 2, 3);
            device.SendReport(0, 2, 3, 4);
            device.SendReport(5, 6, 7, 8);

            Assert.True(SpinWait.SpinUntil(() => manager.RecieveQueue.Count == 2, 5000));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, manager.RecieveQueue.Dequeue());
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, manager.RecieveQueue.Dequeue());

            // While these reads run, a queued command's answer reaches RecieveQueue and releases the next.
            manager.addSendQueue(new byte[] { 1, 0x10, 2, 3 });
            manager.addSendQueue(new byte[] { 1, 0x20, 4, 5 });
            AssertWritten(1, 0x10, 2, 3);
            device.SendReport(0x10, 0, 0, 0);
            AssertWritten(1, 0x20, 4, 5);
            // The answer also reaches RecieveQueue.
            Assert.Equal(new byte[] { 0x10, 0, 0, 0 }, manager.RecieveQueue.Dequeue());
        }

        [Fact]
        public void CloseDevice_ClosesAndStopsSending() {
            var unopened = new USB_PCLink_Manager();
            // No device is plugged in here, so OpenDevice returns false.
            Assert.False(unopened.OpenDevice());
            unopened.Dispose();

            device.Insert();
            manager.OpenDevice();
            manager.CloseDevice();
            Assert.False(device.IsOpen);

            manager.SendCommand(new byte[] { 1, 2, 3, 4 });
            // Nothing is written after CloseDevice.
            Assert.Empty(device.WrittenReports);
        }
    }
}
