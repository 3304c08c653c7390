/*
 * Collects one outgoing message as text. Initalize, or the header constructor, clears it and
 * writes the header; the Append methods add fields after it, and ToString gives the whole message.
 */
using System;
using System.Text;

namespace Holo
{
    /// <summary>
    /// Builds an outgoing message: the base64 header, then the content.
    /// </summary>
    public class FuseBuilder
    {
        private StringBuilder mContent = new StringBuilder();

        public FuseBuilder() { }
        public FuseBuilder(int header) { Initalize(header); }

        public void Initalize(int header)
        {
            mContent.Clear();
            // The header takes two base64 characters, which hold 0 to 4095; header 7 becomes "@G".
            mContent.Append(Encoding.encodeB64(header));
        }
        public void Append(object value) { mContent.Append(value); }
        public void AppendWired(object value) { mContent.Append(Encoding.encodeVL64(Convert.ToInt32(value))); }
        public void AppendBoolean(bool value) { AppendWired(value ? 1 : 0); }
        public void AppendString(object value) { AppendString(value, 2); }
        /// <summary>
        /// The value is followed by the break character, char 2 unless another is given, which
        /// marks where the string field ends.
        /// </summary>
        public void AppendString(object value, int breakChar)
        {
            mContent.Append(value);
            mContent.Append((char)breakChar);
        }
        public void AppendChar(int value) { mContent.Append((char)value); }
        public override string ToString() { return mContent.ToString(); }
    }
}
