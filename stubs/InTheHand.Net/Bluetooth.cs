// Stand-in for 32feet.NET 3.x (namespace InTheHand.Net.Bluetooth), which cannot be had here:
// only the members this library calls, and the computer's radio, which holds PINs and the
// paired list in memory for the whole process.
using System;
using System.Collections.Concurrent;
using InTheHand.Net;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid ObexFileTransfer = new Guid("00001106-0000-1000-8000-00805F9B34FB");
    }

    /// <summary>
    /// Registers a PIN for one address with the radio, used when that device must pair.
    /// </summary>
    public class BluetoothWin32Authentication
    {
        public BluetoothWin32Authentication(BluetoothAddress address, string pin)
        {
            Radio.Pins[address.ToString()] = pin;
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Forgets the pairing, so the next connection must pair with the PIN again.
        /// </summary>
        public static bool RemoveDevice(BluetoothAddress address)
        {
            bool paired;
            return Radio.Paired.TryRemove(address.ToString(), out paired);
        }
    }

    /// <summary>
    /// The radio reaches the stand-in phone over TCP at the host:port that PhoneVariable gives.
    /// </summary>
    internal static class Radio
    {
        public const string PhoneVariable = "BLUETOOTH_PHONE";

        public static readonly ConcurrentDictionary<string, string> Pins = new ConcurrentDictionary<string, string>();

        public static readonly ConcurrentDictionary<string, bool> Paired = new ConcurrentDictionary<string, bool>();
    }
}
