using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NuiBlue.Bluetooth;
using Xunit;

namespace NuiBlue.Tests
{
    /// <summary>
    /// Part 002's controller, joined as the example joins it, against the stand-in phone.
    /// </summary>
    public sealed class NuiBlueControllerTests : IDisposable
    {
        private const string Address = "00:11:22:33:44:55";

        private readonly TestPhone phone = new TestPhone(Address);

        private readonly List<string> status = new List<string>();

        private readonly List<BluetoothEventArgs> navigated = new List<BluetoothEventArgs>();

        private readonly List<BluetoothEventArgs> downloaded = new List<BluetoothEventArgs>();

        private readonly List<string> uploaded = new List<string>();

        private readonly ManualResetEventSlim uploadedSignal = new ManualResetEventSlim();

        public void Dispose()
        {
            phone.Dispose();
        }

        private BluetoothController Controller(string address, string pin)
        {
            BluetoothController controller = new BluetoothController();
            if (address != null)
                controller.setAddress(address);
            controller.setPin(pin);
            controller.StatusUpdate += (sender, s) => status.Add(s);
            controller.navigated += (sender, e) => navigated.Add(e);
            controller.dataDownloaded += (sender, e) => downloaded.Add(e);
            controller.dataUploaded += (sender, device) => { uploaded.Add(device); uploadedSignal.Set(); };
            return controller;
        }

        private static void AssertListing(BluetoothEventArgs e, string[] folders, string[] files)
        {
            Assert.Equal(folders, e.folders);
            Assert.Equal(files, e.files);
        }

        [Fact]
        public void GetFoldersListsThePhonesFolder()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            phone.Add("Music/song.mp3", 10);
            phone.Add("notes.txt", 10);

            Controller(Address, TestPhone.Pin).getFolders(false);

            AssertListing(navigated.Single(), new[] { "DCIM", "Music" }, new[] { "notes.txt" });
            Assert.Equal("001122334455", navigated.Single().UserId);
        }

        [Fact]
        public void ConnectionAndFolderErrorsAreReported()
        {
            phone.Add("DCIM/a.jpg", 10);
            Controller(Address, TestPhone.Pin).selectFolder(false, "MISSING");
            const string unpaired = "A1:00:00:00:00:01";
            using (new TestPhone(unpaired))
            {
                Controller(unpaired, "9999").getFolders(false);
            }
            Controller(unpaired, TestPhone.Pin).getFolders(false);

            Assert.Equal(new[] { "Error occured while selecting folder", "Error connecting", "Error connecting" }, status);
            Assert.Empty(navigated);
        }
    }
}
