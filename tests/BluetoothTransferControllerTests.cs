/*
 * Checks BluetoothTransfer's controller end to end: each test adds files to a TestPhone, collects
 * the controller's status, download and upload events in three lists, calls its methods, then
 * compares the lists and the files on both sides. xUnit builds a new instance for every test, so
 * the lists and the phone start empty each time, and Dispose releases the phone afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BluetoothTransfer;
using Xunit;

namespace NuiBlue.Tests
{
    /// <summary>
    /// BluetoothTransfer's controller, joined as the example joins it, against the stand-in phone.
    /// </summary>
    public sealed class BluetoothTransferControllerTests : IDisposable
    {
        private const string Address = "00:11:22:33:44:55";

        private readonly TestPhone phone = new TestPhone(Address);

        private readonly List<string> status = new List<string>();

        private readonly List<BluetoothEventArgs> downloaded = new List<BluetoothEventArgs>();

        private readonly List<string> uploaded = new List<string>();

        public void Dispose()
        {
            phone.Dispose();
        }

        private BluetoothController Controller(string address, string pin)
        {
            BluetoothController controller = new BluetoothController(address, "tester", pin);
            controller.StatusUpdate += (sender, s) => status.Add(s);
            controller.imageDownloaded += (sender, e) => downloaded.Add(e);
            controller.imageUploaded += (sender, device) => uploaded.Add(device);
            return controller;
        }

        [Fact]
        public void TheStorageFolderIsMadeForTheName()
        {
            BluetoothController controller = Controller(Address, TestPhone.Pin);

            Assert.Equal(Path.Combine(phone.Home, "Pictures", "bluetoothimages", "tester"), controller.StoragePath);
            Assert.True(Directory.Exists(controller.StoragePath));
            Assert.Throws<FormatException>(() => Controller("not an address", TestPhone.Pin));
        }

        [Fact]
        public void SendPictureSendsIntoThePictureFolder()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            string small = phone.Add("~/small.jpg", 10);
            // At 5000 bytes, well over the phone's 1024-byte packet limit, this file goes up in
            // several PUT packets, while small.jpg fits in one.
            string large = phone.Add("~/large.jpg", 5000);

            Controller(Address, TestPhone.Pin).sendPicture(false, small, large);

            // The statuses name DCIM and then CAMERA before any send, then number the files in the
            // order they were passed; a single upload event covers both files.
            Assert.Equal(new[] { "DCIM", "CAMERA", "Sending...1 of 2", "Sending...2 of 2", "done" }, status);
            Assert.Equal(new[] { "001122334455" }, uploaded);
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/CAMERA/small.jpg")));
            Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/CAMERA/large.jpg")));
        }

        [Fact]
        public void DownloadPictureSendsTheSelectedFiles()
        {
            phone.Add("DCIM/a.jpg", 10);
            string selected = phone.Add("~/selected.jpg", 10);
            BluetoothController controller = Controller(Address, TestPhone.Pin);

            // This phone has DCIM but no CAMERA folder, and the selected file lands in DCIM; after
            // filesToSend with no files there is nothing to send, so no second upload follows and
            // the last status is No Images Selected.
            controller.filesToSend(selected);
            controller.downloadPicture(false);
            controller.filesToSend();
            controller.downloadPicture(false);

            Assert.Equal(new[] { "001122334455" }, uploaded);
            Assert.Equal(File.ReadAllBytes(selected), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/selected.jpg")));
            Assert.Equal("No Images Selected", status.Last());
        }

        [Fact]
        public void QuickDownloadFetchesTheLastNamesUpToTheLimit()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            // At 3000 bytes this file crosses GET packets: if the session allows the phone's full
            // 1024 bytes, each packet takes 1024 - 6 = 1018 body bytes, giving 1018, 1018 and 964.
            string b = phone.Add("DCIM/CAMERA/b.jpg", 3000);
            string c = phone.Add("DCIM/CAMERA/c.jpg", 10);
            BluetoothController controller = Controller(Address, TestPhone.Pin);
            controller.setMaxImages(2);

            // With the limit at 2, each call fetches c.jpg then b.jpg; the second call's copies
            // are stored under a numeric prefix, leaving four files.
            controller.quickDownload();
            controller.quickDownload();

            Assert.Equal(new[] { "c.jpg", "b.jpg", "c.jpg", "b.jpg" }, downloaded.Select(e => e.FileName));
            Assert.Equal(Path.Combine(controller.StoragePath, "c.jpg"), downloaded[0].FilePath);
            Assert.Equal(File.ReadAllBytes(c), File.ReadAllBytes(downloaded[0].FilePath));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(downloaded[1].FilePath));
            Assert.Matches("^[0-9]+c\\.jpg$", Path.GetFileName(downloaded[2].FilePath));
            Assert.Equal(4, Directory.GetFiles(controller.StoragePath).Length);

            // A controller with a new name gets its own folder and no limit set, and it stores all
            // three files.
            BluetoothController unheard = new BluetoothController(Address, "unheard", TestPhone.Pin);
            unheard.StatusUpdate += (sender, s) => status.Add(s);
            unheard.quickDownload();
            Assert.Equal(3, Directory.GetFiles(unheard.StoragePath).Length);

            phone.Stop();
            controller.quickDownload();
            Assert.Equal("connection error: make sure device is ready to receive request", status.Last());
        }

        [Fact]
        public void RemoveDeviceForgetsThePairing()
        {
            // A fresh address keeps this test clear of pairings from other tests, since the radio
            // keeps its paired list for the whole process.
            const string address = "C3:00:00:00:00:03";
            using (TestPhone paired = new TestPhone(address))
            {
                paired.Add("DCIM/a.jpg", 10);
                Controller(address, TestPhone.Pin).quickDownload();
                // Once paired, the connection line carries no PIN, so the wrong 0000 goes
                // unchecked and this controller still downloads.
                BluetoothController wrongPin = Controller(address, "0000");
                wrongPin.quickDownload();
                Assert.Equal(2, downloaded.Count);

                // With the pairing forgotten, the next connection must send a PIN again; 0000 is
                // refused, so no download follows.
                wrongPin.removeDevice();
                wrongPin.quickDownload();

                Assert.Equal(2, downloaded.Count);
                Assert.Equal("connection error: make sure device is ready to receive request", status.Last());
            }
        }
    }
}
