// Part of the stand-in for Brecham.Obex: one OBEX packet, laid out as IrDA OBEX lays it out.
// The stand-in phone compiles this file too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brecham.Obex
{
    /// <summary>
    /// An opcode or response code, a 2-byte length of the whole packet, the fields that
    /// CONNECT and SETPATH carry, then headers. A header's id gives its form in its top two
    /// bits: text or bytes with a 2-byte length, one byte, or four bytes.
    /// </summary>
    internal class ObexPacket
    {
        public const byte Connect = 0x80, Disconnect = 0x81, Put = 0x02, PutFinal = 0x82, GetFinal = 0x83, SetPath = 0x85;

        public const byte Continue = 0x90, Success = 0xA0, Forbidden = 0xC3, NotFound = 0xC4;

        public const byte Name = 0x01, Type = 0x42, Length = 0xC3, Target = 0x46, Body = 0x48, EndOfBody = 0x49, Who = 0x4A, ConnectionId = 0xCB;

        public static readonly byte[] FolderBrowsing = { 0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2, 0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09 };

        public byte Code;

        public byte[] Fields;

        public List<KeyValuePair<byte, byte[]>> Headers = new List<KeyValuePair<byte, byte[]>>();

        public ObexPacket(byte code, params byte[] fields)
        {
            Code = code;
            Fields = fields;
        }

        public void Add(byte id, byte[] value)
        {
            Headers.Add(new KeyValuePair<byte, byte[]>(id, value));
        }

        /// <summary>
        /// UTF-16 big-endian ending in a null; an empty text has no bytes at all.
        /// </summary>
        public void AddText(byte id, string text)
        {
            Add(id, text.Length == 0 ? new byte[0] : Encoding.BigEndianUnicode.GetBytes(text + "\0"));
        }

        public byte[] Get(byte id)
        {
            foreach (var header in Headers)
            {
                if (header.Key == id)
                    return header.Value;
            }
            return null;
        }

        public string GetText(byte id)
        {
            byte[] value = Get(id);
            return value == null ? null : Encoding.BigEndianUnicode.GetString(value).TrimEnd('\0');
        }

        /// <summary>
        /// Writes the bytes of the Body and End-of-Body headers to destination.
        /// </summary>
        public void WriteBody(Stream destination)
        {
            foreach (var header in Headers)
            {
                if (header.Key == Body || header.Key == EndOfBody)
                    destination.Write(header.Value, 0, header.Value.Length);
            }
        }

        public int Size
        {
            get
            {
                int size = 3 + Fields.Length;
                foreach (var header in Headers)
                {
                    size += (HasLengthField(header.Key) ? 3 : 1) + header.Value.Length;
                }
                return size;
            }
        }

        public void Write(Stream stream)
        {
            int size = Size;
            MemoryStream packet = new MemoryStream(size);
            packet.WriteByte(Code);
            packet.WriteByte((byte)(size >> 8));
            packet.WriteByte((byte)size);
            packet.Write(Fields, 0, Fields.Length);
            foreach (var header in Headers)
            {
                packet.WriteByte(header.Key);
                if (HasLengthField(header.Key))
                {
                    packet.WriteByte((byte)((3 + header.Value.Length) >> 8));
                    packet.WriteByte((byte)(3 + header.Value.Length));
                }
                packet.Write(header.Value, 0, header.Value.Length);
            }
            stream.Write(packet.ToArray(), 0, (int)packet.Length);
        }

        /// <summary>
        /// Reads one packet. fieldLength is the count of bytes before the headers, or -1 for a
        /// request, whose opcode tells it. A stream that ends throws EndOfStreamException.
        /// </summary>
        public static ObexPacket Read(Stream stream, int fieldLength)
        {
            byte[] start = new byte[3];
            stream.ReadExactly(start);
            byte[] rest = new byte[((start[1] << 8) | start[2]) - 3];
            stream.ReadExactly(rest);
            if (fieldLength < 0)
            {
                fieldLength = start[0] == Connect ? 4 : start[0] == SetPath ? 2 : 0;
            }
            ObexPacket packet = new ObexPacket(start[0], rest[..fieldLength]);
            int at = fieldLength;
            while (at < rest.Length)
            {
                byte id = rest[at];
                int length = (id & 0xC0) == 0x80 ? 2 : (id & 0xC0) == 0xC0 ? 5 : (rest[at + 1] << 8) | rest[at + 2];
                int valueAt = HasLengthField(id) ? at + 3 : at + 1;
                packet.Add(id, rest[valueAt..(at + length)]);
                at += length;
            }
            return packet;
        }

        /// <summary>
        /// Text and byte-sequence headers carry a 2-byte length; one- and four-byte ones don't.
        /// </summary>
        private static bool HasLengthField(byte id)
        {
            return (id & 0xC0) < 0x80;
        }
    }
}
