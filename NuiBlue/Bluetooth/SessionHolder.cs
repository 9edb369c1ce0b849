using System;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Brecham.Obex;
using System.Net.Sockets;

namespace NuiBlue.Bluetooth
{
    /// <summary>
    /// Opens one OBEX folder-browsing session to the file-transfer service on the device.
    /// </summary>
    public class SessionHolder
    {
        private ObexClientSession _session;
        private BluetoothClient _client;


        public ObexClientSession session {get {return _session;} private set{ _session = value;}}
        public BluetoothClient client { get { return _client; } private set { _client = value; }}

        public SessionHolder(BluetoothAddress address, String pin)
        {
            client = new BluetoothClient();
           


            BluetoothWin32Authentication auth = new BluetoothWin32Authentication(address, pin);
            BluetoothEndPoint ep = new BluetoothEndPoint(address, BluetoothService.ObexFileTransfer);



            client.SetPin(pin);
            try
            {
                client.Connect(ep);
                // 65535 is the largest packet size a 16-bit OBEX length field can express.
                session = new ObexClientSession(client.GetStream(), 65535);
                session.Connect(ObexConstant.Target.FolderBrowsing);
            }
            catch (Exception e)
            {               
                // A session that did not connect is dropped, so callers report "Error connecting",
                // and the client is closed here, since they return without closing it.
                session = null;
                client.Close();
            }
        }

        /// <summary>
        /// A session is disconnected before its stream's client is closed. Safe to call when the
        /// connection failed, since session is null then, or when the link dropped.
        /// </summary>
        public void closeConnection()
        {
            if(session != null)
            {
                try
                {
                    session.Disconnect();
                }
                catch (Exception)
                {
                    // A dropped link cannot be disconnected; the session and client still close.
                }
                session.Dispose();               
            }
            if (client != null)
            {
                client.Close();
            }
        }
    }
}
