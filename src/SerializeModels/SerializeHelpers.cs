/*
 * Writes and reads length-prefixed JSON messages on any Stream. The writer puts header and body in
 * one buffer and flushes after each message. The reader checks the header, then reads exactly that
 * many bytes before Json.NET parses them. SerializeArrayAndSend uses the same frame, so a list is
 * read back with DeserializeFromStream of a list type.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SerializeModels
{
    /// <summary>
    /// Message framing of the backup exchange: each call writes or reads exactly one message, a 4-byte
    /// little-endian length followed by that many bytes of UTF-8 JSON, so one stream carries several
    /// messages in turn.
    /// </summary>
    public static class SerializeHelpers
    {
        public static void SerializeAndSend<T>(Stream stream, T message)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            // Header and body share one buffer, so the whole frame goes out in a single Write.
            var frame = new byte[4 + body.Length];
            WriteLength(frame, body.Length);
            body.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        public static void SerializeArrayAndSend<T>(Stream stream, IList<T> array)
        {
            SerializeAndSend(stream, array);
        }

        public static T DeserializeFromStream<T>(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            // Rebuilds the int lowest byte first, so 2C 01 00 00 gives 300; a top byte of 0x80 or
            // more gives a negative length, which is rejected.
            int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
            if (length < 0)
                throw new InvalidDataException("Bad message length " + length);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(ReadExactly(stream, length)));
        }

        static void WriteLength(byte[] frame, int length)
        {
            // Lowest byte first: a 300-byte body (0x12C) gives 2C 01 00 00.
            for (int i = 0; i < 4; i++)
                frame[i] = (byte)(length >> (8 * i));
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                // Read may return fewer bytes than asked, as network streams do, so the loop
                // continues until count bytes are in.
                int n = stream.Read(buffer, read, count - read);
                // Zero means the stream ended mid-message; EndOfStreamException is an IOException,
                // so callers can catch it to detect a closed peer.
                if (n == 0)
                    throw new EndOfStreamException("Connection closed inside a message");
                read += n;
            }
            return buffer;
        }
    }
}
