// Stand-in for 32feet.NET 3.x (namespace InTheHand.Net), which cannot be had here: only the
// members this library calls.
using System;
using System.Text.RegularExpressions;

namespace InTheHand.Net
{
    /// <summary>
    /// A device address: 12 hex digits, written with or without ':' between pairs.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly string digits;

        private BluetoothAddress(string digits)
        {
            this.digits = digits;
        }

        public static BluetoothAddress Parse(string address)
        {
            if (!Regex.IsMatch(address, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$|^[0-9A-Fa-f]{12}$"))
            {
                throw new FormatException("Not a Bluetooth address: " + address);
            }
            return new BluetoothAddress(address.Replace(":", "").ToUpperInvariant());
        }

        public override string ToString()
        {
            return digits;
        }
    }

    /// <summary>
    /// A service on a device. The stand-in phone offers only file transfer, so the service is
    /// not kept.
    /// </summary>
    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}
