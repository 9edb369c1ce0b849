// Stand-in for Brecham.Obex, which cannot be had here: a real OBEX client over the stream it
// is given, with only the members this library calls.
using System;
using System.IO;
using System.Text;
using Brecham.Obex.Objects;

namespace Brecham.Obex
{
    public static class ObexConstant
    {
        public static class Target
        {
            public static readonly byte[] FolderBrowsing = ObexPacket.FolderBrowsing;
        }
    }

    /// <summary>
    /// One OBEX session. An error response makes a call throw InvalidOperationException; a
    /// stream that ends or fails throws IOException.
    /// </summary>
    public class ObexClientSession : IDisposable
    {
        private readonly Stream stream;

        private int maxPacketLength;

        private byte[] connectionId;

        public ObexClientSession(Stream stream, int maxPacketLength)
        {
            this.stream = stream;
            this.maxPacketLength = maxPacketLength;
        }

        public void Connect(byte[] target)
        {
            ObexPacket request = new ObexPacket(ObexPacket.Connect, 0x10, 0x00, (byte)(maxPacketLength >> 8), (byte)maxPacketLength);
            request.Add(ObexPacket.Target, target);
            ObexPacket response = Send(request, 4);
            maxPacketLength = Math.Min(maxPacketLength, (response.Fields[2] << 8) | response.Fields[3]);
            connectionId = response.Get(ObexPacket.ConnectionId);
        }

        public ObexFolderListing GetFolderListing()
        {
            MemoryStream body = new MemoryStream();
            GetTo(body, null, "x-obex/folder-listing");
            return new ObexFolderListing(body.ToArray());
        }

        public void GetTo(Stream destination, string name, string type)
        {
            ObexPacket request = NewRequest(ObexPacket.GetFinal);
            if (name != null)
                request.AddText(ObexPacket.Name, name);
            if (type != null)
                request.Add(ObexPacket.Type, Encoding.ASCII.GetBytes(type + "\0"));
            ObexPacket response = Send(request, 0);
            while (true)
            {
                response.WriteBody(destination);
                if (response.Code != ObexPacket.Continue)
                    break;
                response = Send(NewRequest(ObexPacket.GetFinal), 0);
            }
        }

        /// <summary>
        /// Sends the file under its own name, in as many PUT packets as its body needs.
        /// </summary>
        public void PutFile(string localPath)
        {
            byte[] data = File.ReadAllBytes(localPath);
            ObexPacket request = NewRequest(ObexPacket.Put);
            request.AddText(ObexPacket.Name, Path.GetFileName(localPath));
            request.Add(ObexPacket.Length, new byte[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            int sent = 0;
            while (true)
            {
                int count = Math.Min(maxPacketLength - request.Size - 3, data.Length - sent);
                bool last = sent + count == data.Length;
                request.Add(last ? ObexPacket.EndOfBody : ObexPacket.Body, data[sent..(sent + count)]);
                if (last)
                    request.Code = ObexPacket.PutFinal;
                Send(request, 0);
                if (last)
                    break;
                sent += count;
                request = NewRequest(ObexPacket.Put);
            }
        }

        public void SetPath(string name)
        {
            ObexPacket request = NewRequest(ObexPacket.SetPath, 0x02, 0x00);
            request.AddText(ObexPacket.Name, name);
            Send(request, 0);
        }

        /// <summary>
        /// An empty Name takes the session to the root folder.
        /// </summary>
        public void SetPathReset()
        {
            SetPath("");
        }

        public void Disconnect()
        {
            Send(NewRequest(ObexPacket.Disconnect), 0);
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        /// <summary>
        /// After CONNECT, every request carries first the ConnectionId the server answered with.
        /// </summary>
        private ObexPacket NewRequest(byte code, params byte[] fields)
        {
            ObexPacket request = new ObexPacket(code, fields);
            if (connectionId != null)
                request.Add(ObexPacket.ConnectionId, connectionId);
            return request;
        }

        private ObexPacket Send(ObexPacket request, int fieldLength)
        {
            request.Write(stream);
            ObexPacket response = ObexPacket.Read(stream, fieldLength);
            if (response.Code >= 0xC0)
            {
                throw new InvalidOperationException("The device answered 0x" + response.Code.ToString("X2"));
            }
            return response;
        }
    }
}
