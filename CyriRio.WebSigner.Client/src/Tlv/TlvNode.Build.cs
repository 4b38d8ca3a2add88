using System;

namespace Tlv
{
    internal partial class TlvNode
    {
        /// <summary>
        /// A node with the given tag and content; a null content leaves the node empty.
        /// </summary>
        public TlvNode(byte tag, byte[] data)
        {
            this.tag = tag;
            this.data = data;
        }

        /// <summary>
        /// Appends bytes to the node's content.
        /// </summary>
        public void Append(byte[] bytes)
        {
            if (data == null)
            {
                data = (byte[])bytes.Clone();
                return;
            }

            var joined = new byte[data.Length + bytes.Length];
            Array.Copy(data, joined, data.Length);
            Array.Copy(bytes, 0, joined, data.Length, bytes.Length);
            data = joined;
        }
    }
}
