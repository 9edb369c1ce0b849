// Stand-in for the phone, a device that is not here: it checks the radio's pairing line, then
// serves OBEX folder browsing over one local folder, one connection after another.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Brecham.Obex;

namespace Phone
{
    public class StandInPhone
    {
        /// <summary>
        /// Well under 65535, so bodies cross packets.
        /// </summary>
        public const int MaxPacketLength = 1024;

        private readonly string root;

        private readonly string address;

        private readonly string pin;

        private readonly TcpListener listener;

        private int connections;

        public StandInPhone(string root, IPEndPoint at, string address, string pin)
        {
            this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            this.address = address.Replace(":", "").ToUpperInvariant();
            this.pin = pin;
            listener = new TcpListener(at);
        }

        /// <summary>
        /// Starts listening and returns the port, which the endpoint may leave to the system.
        /// </summary>
        public int Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        if (Pair(client.GetStream()))
                            Talk(client.GetStream());
                    }
                    catch (Exception)
                    {
                        // A connection that breaks or sends nonsense ends; the next one is served.
                    }
                }
            }
        }

        /// <summary>
        /// The line holds the address asked for and, when the computer has not paired yet, a PIN.
        /// </summary>
        private bool Pair(NetworkStream stream)
        {
            string line = new StreamReader(stream, Encoding.UTF8, false, 128, true).ReadLine();
            string[] parts = (line ?? "").Split(' ', 2);
            if (parts[0] != address || (parts.Length > 1 && parts[1] != pin))
                return false;
            stream.Write(Encoding.UTF8.GetBytes("OK\n"));
            return true;
        }

        private void Talk(NetworkStream stream)
        {
            string current = root;
            int max = MaxPacketLength;
            byte[] connectionId = BitConverter.GetBytes(Interlocked.Increment(ref connections));
            string putName = null;
            MemoryStream putBody = new MemoryStream();
            while (true)
            {
                ObexPacket request = ObexPacket.Read(stream, -1);
                ObexPacket response = new ObexPacket(ObexPacket.Success);
                if (request.Code == ObexPacket.Connect)
                {
                    max = Math.Min(max, (request.Fields[2] << 8) | request.Fields[3]);
                    byte[] target = request.Get(ObexPacket.Target);
                    if (target == null || !target.SequenceEqual(ObexPacket.FolderBrowsing))
                    {
                        response.Code = ObexPacket.Forbidden;
                    }
                    response.Fields = new byte[] { 0x10, 0x00, MaxPacketLength >> 8, MaxPacketLength & 0xFF };
                    response.Add(ObexPacket.ConnectionId, connectionId);
                    response.Add(ObexPacket.Who, ObexPacket.FolderBrowsing);
                }
                else if (request.Headers.Count == 0 || request.Headers[0].Key != ObexPacket.ConnectionId
                    || !request.Headers[0].Value.SequenceEqual(connectionId))
                {
                    response.Code = ObexPacket.Forbidden;
                }
                else if (request.Code == ObexPacket.Disconnect)
                {
                    response.Write(stream);
                    return;
                }
                else if (request.Code == ObexPacket.SetPath)
                {
                    string name = request.GetText(ObexPacket.Name);
                    // Only the back-up flag is read here and flag 0x02 is ignored, so a missing
                    // folder always gives NotFound and is never made, whereas OBEX has the server
                    // create the folder when that bit is clear.
                    if ((request.Fields[0] & 0x01) != 0)
                    {
                        if (current == root)
                            response.Code = ObexPacket.NotFound;
                        else
                            current = Path.GetDirectoryName(current);
                    }
                    else if (string.IsNullOrEmpty(name))
                    {
                        current = root;
                    }
                    else if (Names(Directory.GetDirectories(current)).Contains(name))
                    {
                        current = Path.Combine(current, name);
                    }
                    else
                    {
                        response.Code = ObexPacket.NotFound;
                    }
                }
                else if (request.Code == ObexPacket.GetFinal)
                {
                    string name = request.GetText(ObexPacket.Name);
                    if (name == null)
                        response = SendBody(stream, Listing(current), max);
                    else if (Names(Directory.GetFiles(current)).Contains(name))
                        response = SendBody(stream, File.ReadAllBytes(Path.Combine(current, name)), max);
                    else
                        response.Code = ObexPacket.NotFound;
                }
                else if (request.Code == ObexPacket.Put || request.Code == ObexPacket.PutFinal)
                {
                    // A PUT with no Body or End-of-Body header leaves the body empty, so its final
                    // packet writes an empty file here, whereas in OBEX such a PUT deletes the
                    // named object.
                    putName = request.GetText(ObexPacket.Name) ?? putName;
                    request.WriteBody(putBody);
                    if (request.Code == ObexPacket.Put)
                    {
                        response.Code = ObexPacket.Continue;
                    }
                    else
                    {
                        File.WriteAllBytes(Path.Combine(current, Path.GetFileName(putName)), putBody.ToArray());
                        putName = null;
                        putBody.SetLength(0);
                    }
                }
                else
                {
                    response.Code = ObexPacket.Forbidden;
                }
                response.Write(stream);
            }
        }

        /// <summary>
        /// Writes every packet of the body but the last, each after the client's GET asks for
        /// more, and returns the last for the caller to write.
        /// </summary>
        private static ObexPacket SendBody(Stream stream, byte[] body, int max)
        {
            int sent = 0;
            while (true)
            {
                int count = Math.Min(max - 6, body.Length - sent);
                bool last = sent + count == body.Length;
                ObexPacket response = new ObexPacket(last ? ObexPacket.Success : ObexPacket.Continue);
                response.Add(last ? ObexPacket.EndOfBody : ObexPacket.Body, body[sent..(sent + count)]);
                if (last)
                    return response;
                response.Write(stream);
                sent += count;
                // The request read between body packets is not checked here: any opcode, ABORT
                // included, is taken as a call for the next packet, whereas in OBEX an ABORT ends
                // the operation.
                ObexPacket.Read(stream, -1);
            }
        }

        private byte[] Listing(string folder)
        {
            XElement listing = new XElement("folder-listing", new XAttribute("version", "1.0"));
            if (folder != root)
                listing.Add(new XElement("parent-folder"));
            foreach (string name in Names(Directory.GetDirectories(folder)))
                listing.Add(new XElement("folder", new XAttribute("name", name)));
            foreach (string name in Names(Directory.GetFiles(folder)))
                listing.Add(new XElement("file", new XAttribute("name", name),
                    new XAttribute("size", new FileInfo(Path.Combine(folder, name)).Length)));
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n"
                + "<!DOCTYPE folder-listing SYSTEM \"obex-folder-listing.dtd\">\n" + listing);
        }

        private static string[] Names(string[] paths)
        {
            return paths.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }
}
