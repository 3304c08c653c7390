/*
 * Wraps one incoming packet as a numeric header plus a content string and reads typed values off
 * that content in sequence. Parse decodes the first two characters as the header with
 * Encoding.decodeB64 and keeps the rest as Content. Every Pop method reads at a shared private
 * cursor and advances it, so values must be popped in the order they were written. GetPacket
 * re-encodes the header in front of Content.
 */
using System;
using System.Text;

namespace Holo
{
    public class FuseMessage
    {
        public int Header;
        public string Content;
        private int reader = 0;
        public string GetPacket { get { return Encoding.encodeB64(Header) + Content; } }
        public string GetRestContent()
        {
            return Content.Substring(reader);
        }
        public static FuseMessage Parse(string Packet)
        {
            FuseMessage Message = new FuseMessage();
            Message.reader = 0;
            Message.Header = Encoding.decodeB64(Packet.Substring(0, 2));
            Message.Content = Packet.Substring(2);

            return Message;
        }

        public int PopWiredInt()
        {
            // The wire int carries no length prefix, so the width consumed is found by re-encoding
            // the decoded value and measuring that string.
            int popped_int = Encoding.decodeVL64(Content.Substring(reader));
            reader += Encoding.encodeVL64(popped_int).Length;
            return popped_int;
        }
        public int PopBase64Int()
        {
            int popped_int = Encoding.decodeB64(Content.Substring(reader, 2));
            reader += 2;
            return popped_int;
        }
        public int PopBase64Int(int length)
        {
            int popped_int = Encoding.decodeB64(Content.Substring(reader, length));
            reader += length;
            return popped_int;
        }
        public bool PopWiredBoolean()
        {
            int popped_boolean = PopWiredInt();
            if (popped_boolean == 1)
                return true;
            else
                return false;
        }
        public byte PopWiredByte()
        {
            int popped = PopWiredInt();
            return Convert.ToByte(popped == 1);
        }
        public bool PopBase64Boolean()
        {
            int popped_boolean = Encoding.decodeB64(Content.Substring(reader, 1));
            reader += 1;
            if (popped_boolean == 1)
                return true;
            else
                return false;
        }
        public string PopString()
        {
            // A two-character length prefix comes before the text. A prefix that decodes to 5
            // returns the next five characters and moves the cursor forward by 7.
            int len = Encoding.decodeB64(Content.Substring(reader, 2));
            string str = Content.Substring(reader + 2, len);
            reader += 2 + len;
            return str;
        }
    }
}
