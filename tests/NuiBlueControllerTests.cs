/*
 * Runs BluetoothController against a TestPhone served on the loopback, covering browsing,
 * downloads, uploads, pairing and refused calls. Each test builds controllers through Controller,
 * which records every StatusUpdate, navigated, dataDownloaded and dataUploaded event into the
 * lists the assertions read. xUnit makes a new instance per test, so the lists start empty and the
 * phone is fresh. TestPhone points the process-wide BLUETOOTH_PHONE and HOME variables at itself,
 * so a test that starts another phone or listener redirects every later call in that test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NuiBlue.Bluetooth;
using Xunit;

namespace NuiBlue.Tests
{
    /// <summary>
    /// NuiBlue.Bluetooth's controller, joined as the example joins it, against the stand-in phone.
    /// </summary>
    public sealed class NuiBlueControllerTests : IDisposable
    {
        /// <summary>
        /// Shared by the phone and most controllers; events carry it without colons as UserId,
        /// "001122334455".
        /// </summary>
        private const string Address = "00:11:22:33:44:55";

        private readonly TestPhone phone = new TestPhone(Address);

        /// <summary>
        /// Messages are kept in the order raised, and tests compare the whole sequence, so one
        /// extra message fails them.
        /// </summary>
        private readonly List<string> status = new List<string>();

        private readonly List<BluetoothEventArgs> navigated = new List<BluetoothEventArgs>();

        private readonly List<BluetoothEventArgs> downloaded = new List<BluetoothEventArgs>();

        private readonly List<string> uploaded = new List<string>();

        /// <summary>
        /// Set by the dataUploaded handler so the asynchronous upload test can block until the
        /// background upload finishes.
        /// </summary>
        private readonly ManualResetEventSlim uploadedSignal = new ManualResetEventSlim();

        public void Dispose()
        {
            // Stops the phone and deletes its Root and Home folders; phones made inside tests are
            // disposed by their own using blocks.
            phone.Dispose();
        }

        private BluetoothController Controller(string address, string pin)
        {
            BluetoothController controller = new BluetoothController();
            // A null address skips setAddress so the refusal "address not set" can be tested.
            if (address != null)
                controller.setAddress(address);
            controller.setPin(pin);
            // Every controller in a test writes into the same lists, so counts in tests with
            // several controllers add up across them.
            controller.StatusUpdate += (sender, s) => status.Add(s);
            controller.navigated += (sender, e) => navigated.Add(e);
            controller.dataDownloaded += (sender, e) => downloaded.Add(e);
            controller.dataUploaded += (sender, device) => { uploaded.Add(device); uploadedSignal.Set(); };
            return controller;
        }

        private static void AssertListing(BluetoothEventArgs e, string[] folders, string[] files)
        {
            // Array equality also checks order, so listings must come back in the order given
            // here.
            Assert.Equal(folders, e.folders);
            Assert.Equal(files, e.files);
        }

        [Fact]
        public void GetFoldersListsThePhonesFolder()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            phone.Add("Music/song.mp3", 10);
            phone.Add("notes.txt", 10);

            // Calls with false finish before returning, which is why the assertions can follow at
            // once.
            Controller(Address, TestPhone.Pin).getFolders(false);

            // Only top-level entries are listed: the DCIM and Music folders and notes.txt, not the
            // nested files.
            AssertListing(navigated.Single(), new[] { "DCIM", "Music" }, new[] { "notes.txt" });
            Assert.Equal("001122334455", navigated.Single().UserId);
        }

        [Fact]
        public void ConnectionAndFolderErrorsAreReported()
        {
            phone.Add("DCIM/a.jpg", 10);
            // MISSING does not exist on the phone, giving the first status message.
            Controller(Address, TestPhone.Pin).selectFolder(false, "MISSING");
            const string unpaired = "A1:00:00:00:00:01";
            using (new TestPhone(unpaired))
            {
                // The phone with the unpaired address now answers, but pin 9999 is refused: the
                // first "Error connecting".
                Controller(unpaired, "9999").getFolders(false);
            }
            // That phone is stopped after its using block while BLUETOOTH_PHONE still names its
            // port, so the correct pin also ends in "Error connecting".
            Controller(unpaired, TestPhone.Pin).getFolders(false);
            // Port 0 lets the system pick a free port; LocalEndpoint then gives the real one.
            TcpListener refusing = new TcpListener(IPAddress.Loopback, 0);
            refusing.Start();
            Environment.SetEnvironmentVariable("BLUETOOTH_PHONE", refusing.LocalEndpoint.ToString());
            Task.Run(() =>
            {
                // Pairs, then drops the link instead of answering the OBEX connect.
                using (TcpClient client = refusing.AcceptTcpClient())
                {
                    // Reads the pairing line and answers OK, then closing the client drops the
                    // link, making the third "Error connecting" at the call below.
                    new StreamReader(client.GetStream()).ReadLine();
                    client.GetStream().Write(Encoding.UTF8.GetBytes("OK\n"));
                }
            });
            Controller(Address, TestPhone.Pin).getFolders(false);
            refusing.Stop();

            Assert.Equal(new[] { "Error occured while selecting folder", "Error connecting", "Error connecting", "Error connecting" }, status);
            // No failing call may raise navigated.
            Assert.Empty(navigated);
        }

        [Fact]
        public void BrowsingWalksDownAndBackUp()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            phone.Add("DCIM/index.dat", 10);
            phone.Add("root.txt", 10);
            BluetoothController controller = Controller(Address, TestPhone.Pin);

            controller.getFolders(false);
            controller.selectFolder(false, "DCIM");
            controller.selectFolder(false, "CAMERA");
            // navigatedFolders holds the path from the root, deepest folder last.
            Assert.Equal(new[] { "DCIM", "CAMERA" }, controller.navigatedFolders);
            controller.folderUp(false);
            Assert.Equal(new[] { "DCIM" }, controller.navigatedFolders);
            controller.resetFolder(false);
            Assert.Empty(controller.navigatedFolders);

            Assert.Empty(status);
            // One event per call, each with the listing of the folder reached: folderUp lands back
            // in DCIM and resetFolder at the root.
            Assert.Equal(5, navigated.Count);
            AssertListing(navigated[0], new[] { "DCIM" }, new[] { "root.txt" });
            AssertListing(navigated[1], new[] { "CAMERA" }, new[] { "index.dat" });
            // CAMERA has no subfolders, so folders must be an empty array, not null.
            AssertListing(navigated[2], new string[0], new[] { "a.jpg" });
            AssertListing(navigated[3], new[] { "CAMERA" }, new[] { "index.dat" });
            AssertListing(navigated[4], new[] { "DCIM" }, new[] { "root.txt" });
        }

        [Fact]
        public void DownloadDataFetchesTheLastPicturesUpToTheLimit()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            string b = phone.Add("DCIM/CAMERA/b.png", 3000);
            string c = phone.Add("DCIM/CAMERA/c.jpg", 10);
            phone.Add("DCIM/CAMERA/z.txt", 10);
            BluetoothController controller = Controller(Address, TestPhone.Pin);
            controller.setMaxFiles(2);

            // Pictures are a.jpg, b.png and c.jpg, not z.txt; with a limit of 2 the test expects
            // c.jpg then b.png, leaving a.jpg out.
            controller.downloadData(false, BluetoothController.Type.image, null, null);

            Assert.Equal(new[] { "c.jpg", "b.png" }, downloaded.Select(e => e.FileName));
            // Downloads go under HOME/Documents/bluetoothData in a folder named by today's
            // culture-dependent short date.
            string storage = Path.Combine(phone.Home, "Documents", "bluetoothData", DateTime.Today.ToShortDateString());
            Assert.Equal(Path.Combine(storage, "c.jpg"), downloaded[0].FilePath);
            Assert.Equal(File.ReadAllBytes(c), File.ReadAllBytes(downloaded[0].FilePath));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(downloaded[1].FilePath));
            // Exactly two files confirm a.jpg was never written.
            Assert.Equal(2, Directory.GetFiles(storage).Length);
        }

        [Fact]
        public void DownloadDataOfANamedFileKeepsTheOneAlreadyThere()
        {
            string a = phone.Add("DCIM/CAMERA/a.jpg", 10);
            phone.Add("DCIM/CAMERA/b.jpg", 10);
            BluetoothController controller = Controller(Address, TestPhone.Pin);

            controller.downloadData(false, BluetoothController.Type.image, null, "a.jpg");
            // The second copy must not overwrite the first; it is saved under a numeric prefix
            // such as "17a.jpg".
            controller.downloadData(false, BluetoothController.Type.image, null, "a.jpg");

            Assert.Equal(new[] { "a.jpg", "a.jpg" }, downloaded.Select(e => e.FileName));
            Assert.Equal("a.jpg", Path.GetFileName(downloaded[0].FilePath));
            Assert.Matches("^[0-9]+a\\.jpg$", Path.GetFileName(downloaded[1].FilePath));
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(downloaded[1].FilePath));

            // Every name the retry can pick is taken too: the file is skipped with a status.
            string storage = Path.GetDirectoryName(downloaded[0].FilePath);
            // Creates empty files 1a.jpg through 2344a.jpg.
            for (int prefix = 1; prefix < 2345; prefix++)
                File.WriteAllBytes(Path.Combine(storage, prefix + "a.jpg"), new byte[0]);
            controller.downloadData(false, BluetoothController.Type.image, null, "a.jpg");
            Assert.Equal(2, downloaded.Count);
            Assert.Equal("Error Occured", status.Last());
        }

        [Fact]
        public void ALinkThatDropsWhileSearchingIsReported()
        {
            // Stored under HOME, so it outlives the deletion of Root.
            string file = phone.Add("~/sent.jpg", 10);
            // The phone drops the link when it cannot list its folder.
            Directory.Delete(phone.Root, true);
            BluetoothController controller = Controller(Address, TestPhone.Pin);

            controller.downloadData(false, BluetoothController.Type.image, null, null);
            controller.uploadData(false, BluetoothController.Type.image, null, file);

            // Recreated so Dispose, which deletes Root, does not throw.
            Directory.CreateDirectory(phone.Root);
            // Both the download and the upload report a connection error and raise nothing.
            Assert.Equal(new[] { "Connection Error Occured", "Connection Error Occured" }, status);
            Assert.Empty(downloaded);
            Assert.Empty(uploaded);
        }

        [Fact]
        public void UploadDataSendsFilesIntoThePictureFolder()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            string small = phone.Add("~/small.jpg", 10);
            string large = phone.Add("~/large.jpg", 5000);

            // Two files give progress messages "Sending...1 of 2" and "Sending...2 of 2", then
            // "done", and a single dataUploaded carrying the UserId.
            Controller(Address, TestPhone.Pin).uploadData(false, BluetoothController.Type.image, null, small, large);

            Assert.Equal(new[] { "Sending...1 of 2", "Sending...2 of 2", "done" }, status);
            Assert.Equal(new[] { "001122334455" }, uploaded);
            // Uploads land in DCIM/CAMERA, beside the picture already there.
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/CAMERA/small.jpg")));
            Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/CAMERA/large.jpg")));
        }

        [Fact]
        public void UploadDataAsyncRaisesDataUploaded()
        {
            phone.Add("DCIM/CAMERA/a.jpg", 10);
            string file = phone.Add("~/sent.png", 2000);

            // With true the call returns before the upload ends, hence the wait on uploadedSignal.
            Controller(Address, TestPhone.Pin).uploadData(true, BluetoothController.Type.image, null, file);

            // Wait returns false after 20 seconds, failing the test.
            Assert.True(uploadedSignal.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(phone.Root, "DCIM/CAMERA/sent.png")));
        }

        [Fact]
        public void RemoveDeviceForgetsThePairing()
        {
            const string address = "B2:00:00:00:00:02";
            using (TestPhone paired = new TestPhone(address))
            {
                // The correct pin pairs this address with the phone.
                Controller(address, TestPhone.Pin).getFolders(false);
                BluetoothController wrongPin = Controller(address, "0000");
                // The wrong pin still gets a listing here, as the second navigated event shows.
                wrongPin.getFolders(false);
                Assert.Equal(2, navigated.Count);

                // After forgetting the pairing, the wrong pin is checked again and refused with
                // "Error connecting".
                wrongPin.removeDevice();
                wrongPin.getFolders(false);

                Assert.Equal(2, navigated.Count);
                Assert.Equal(new[] { "Error connecting" }, status);
            }
        }

        [Fact]
        public void CallsWithoutWhatTheyNeedAreRefused()
        {
            // Without an address both calls are refused before any connection.
            Controller(null, TestPhone.Pin).uploadData(false, BluetoothController.Type.image, null, "x.jpg");
            Controller(null, TestPhone.Pin).downloadData(false, BluetoothController.Type.image, null, null);
            // No file paths after the folder gives "No Images Selected".
            Controller(Address, TestPhone.Pin).uploadData(false, BluetoothController.Type.image, "DCIM");
            Assert.Equal(new[] { "address not set", "address not set", "No Images Selected" }, status);

            BluetoothController controller = Controller(Address, TestPhone.Pin);
            // A five-part address throws FormatException and leaves the earlier address in place,
            // as the UserId below shows.
            Assert.Throws<FormatException>(() => controller.setAddress("00:11:22:33:44"));
            controller.getFolders(false);
            Assert.Equal("001122334455", navigated.Single().UserId);
        }
    }
}
