// Example: Example <address> <pin> [files to send...], run where folders.xml is.
using System;
using NuiBlue.Bluetooth;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Every argument after the address and the PIN names a file to upload; with just those
            // two the array is empty, and with fewer the range throws ArgumentOutOfRangeException.
            string[] files = args[2..];

            BluetoothController phone = new BluetoothController();
            phone.setAddress(args[0]);
            phone.setPin(args[1]);
            // Handlers are attached before the first call, so events raised while the calls below
            // run are printed.
            phone.navigated += (sender, e) => Console.WriteLine("folders: " + string.Join(", ", e.folders) + "; files: " + string.Join(", ", e.files));
            phone.dataDownloaded += (sender, e) => Console.WriteLine("downloaded " + e.FileName + " from " + e.UserId + " to " + e.FilePath);
            phone.dataUploaded += (sender, device) => Console.WriteLine("uploaded to " + device);
            phone.StatusUpdate += (sender, status) => Console.WriteLine("status: " + status);
            phone.getFolders(false);
            phone.downloadData(false, BluetoothController.Type.image, null, null);
            phone.uploadData(false, BluetoothController.Type.image, null, files);

            // The middle argument names the storage folder, which the tests show under
            // Pictures/bluetoothimages.
            BluetoothTransfer.BluetoothController first = new BluetoothTransfer.BluetoothController(args[0], "example", args[1]);
            first.imageDownloaded += (sender, e) => Console.WriteLine("image " + e.FileName + " from " + e.UserId + " to " + e.FilePath);
            first.imageUploaded += (sender, device) => Console.WriteLine("image uploaded to " + device);
            first.StatusUpdate += (sender, status) => Console.WriteLine("status: " + status);
            // No limit is set here, so the controller's own applies; the tests show quickDownload
            // taking file names from the last one backwards.
            first.quickDownload();
        }
    }
}
