// Stand-in for 32feet.NET 3.x (namespace InTheHand.Net.Sockets), which cannot be had here:
// only the members this library calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// One connection to a service on a device, reached through the radio (see Radio).
    /// </summary>
    public class BluetoothClient
    {
        private readonly TcpClient tcp = new TcpClient();

        private string pin;

        public void SetPin(string pin)
        {
            this.pin = pin;
        }

        /// <summary>
        /// Sends the pairing line: the address, and the PIN when the device is not paired yet.
        /// Anything but OK in answer is a refused connection.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            string phone = Environment.GetEnvironmentVariable(Radio.PhoneVariable);
            if (string.IsNullOrEmpty(phone))
            {
                throw new SocketException((int)SocketError.HostUnreachable);
            }
            int colon = phone.LastIndexOf(':');
            tcp.Connect(phone.Substring(0, colon), int.Parse(phone.Substring(colon + 1)));

            string address = remoteEP.Address.ToString();
            string line = address;
            if (!Radio.Paired.ContainsKey(address))
            {
                string pairingPin = pin;
                if (pairingPin == null)
                {
                    Radio.Pins.TryGetValue(address, out pairingPin);
                }
                line += " " + pairingPin;
            }
            NetworkStream stream = tcp.GetStream();
            byte[] request = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(request, 0, request.Length);
            if (ReadLine(stream) != "OK")
            {
                tcp.Close();
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            Radio.Paired[address] = true;
        }

        public NetworkStream GetStream()
        {
            return tcp.GetStream();
        }

        public void Close()
        {
            tcp.Close();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            try
            {
                for (int b = stream.ReadByte(); b != -1 && b != '\n'; b = stream.ReadByte())
                {
                    line.Append((char)b);
                }
            }
            catch (IOException)
            {
                return null;
            }
            return line.ToString();
        }
    }
}
