/*
 * Parses single-byte-tag, definite-length DER (tag, length, content) into a tree of nodes, and
 * encodes a tree back into DER bytes. The byte-array constructor reads the outer element and, for
 * constructed tags, calls Decode, which uses ReadTag to walk the content and recursively builds
 * child nodes. GetBytes works the other way, concatenating the children's encodings (or the raw
 * content) and adding a tag and length header. Each node keeps its raw content in data alongside
 * its children, and the comparison, dump and file-saving helpers all rely on GetBytes or that
 * content.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
namespace Tlv
{
    internal partial class TlvNode
    {
        private readonly byte tag;
        /// <summary>
        /// Raw content bytes without tag or length header; for parsed constructed nodes it holds
        /// the whole nested content even though children are also filled.
        /// </summary>
        private byte[] data;
        /// <summary>
        /// Created lazily by AddChild, so it stays null for leaf nodes and ChildCount reports 0.
        /// </summary>
        private ArrayList children;

        /// <summary>
        /// ctor
        /// </summary>
        public TlvNode() : this(0x00, null)
        {
        }

        /// <summary>
        /// ctor
        /// works with der(binary) encoding
        /// </summary>
        /// <param name="derData">asn.1 der data to parse</param>
        public TlvNode(byte[] derData)
        {
            // Requires at least two bytes: derData[0] is the tag and derData[1] the first length
            // byte.
            tag = derData[0];
            int index = 0;
            int length = (int)derData[1];

            // Long form: the low seven bits give how many length bytes follow. For example, 30 82
            // 01 00 gives index 2, value 0x0100 = 256, and content starting at offset 4.
            if (length > 0x80)
            {
                index = length - 0x80;
                long value = 0;

                for (int i = 0; i < index; i++)
                {
                    value = value * 256 + (int)derData[i + 2];

                    // The running value is checked after each byte, so an oversized length is
                    // rejected before it can grow past the input size.
                    if (value > derData.Length)
                    {
                        throw new ArgumentException("invalid length");
                    }
                }

                length = (int)value;
            }
            else if (length == 0x80)
            {
                // 0x80 is the indefinite-length form, which this parser rejects.
                throw new NotSupportedException();
            }

            // Content must fit in what remains after the tag byte, the first length byte and any
            // extra length bytes.
            if (length > derData.Length - 2 - index)
            {
                throw new ArgumentException("invalid length");
            }

            data = new byte[length];

            Array.Copy(derData, 2 + index, data, 0, length);

            // Bit 0x20 marks a constructed type. Its content is parsed into child nodes, starting
            // at the first content byte and ending with the declared content.
            if ((tag & 0x20) == 0x20)
            {
                // The offset points at the first content byte, and the end bound is that offset
                // plus the content length.
                int offset = 2 + index;
                Decode(derData, ref offset, offset + length);
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        public int ChildCount
        {
            get
            {
                if (children == null)
                {
                    return 0;
                }
                else
                {
                    return children.Count;
                }
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        public byte Tag
        {
            get
            {
                return tag;
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        public int ContentLength
        {
            get
            {
                if (data != null)
                {
                    return data.Length;
                }
                return 0;
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        public byte[] Content
        {
            get
            {
                if (data == null)
                {
                    // When data is null, GetBytes fills it from the concatenated child encodings
                    // before the copy is taken.
                    GetBytes();
                }

                // A copy is returned, so callers cannot change the node's stored content through
                // it.
                return (byte[])data.Clone();
            }
            set
            {
                // A null value is ignored and leaves the existing content in place.
                if (value != null)
                {
                    data = (byte[])value.Clone();
                }
            }
        }

        /// <summary>
        /// Compare
        /// </summary>
        private bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compare
        /// </summary>
        public bool EncodedEquals(byte[] b)
        {
            // Re-encodes the node on each call, so the comparison covers tag, length header and
            // content.
            return BytesEqual(GetBytes(), b);
        }

        /// <summary>
        /// Compare
        /// </summary>
        public bool ContentEquals(byte[] b)
        {
            return BytesEqual(data, b);
        }

        /// <summary>
        /// Add new child member
        /// </summary>
        /// <param name="item"></param>
        public TlvNode AddChild(TlvNode item)
        {
            if (children == null)
            {
                // The list is created before the null check, so passing null still leaves
                // ChildCount at 0 but with a non-null list.
                children = new ArrayList();
            }

            if (item == null)
            {
                return item;
            }

            children.Add(item);

            return item;
        }

        /// <summary>
        /// Get der(binary) encoded asn.1 object
        /// </summary>
        public virtual byte[] GetBytes()
        {
            byte[] bytes = null;

            int length;

            // Children take precedence over data, so a parsed constructed node is re-encoded from
            // its child nodes, in order.
            if (ChildCount > 0)
            {
                int index = 0;
                int total = 0;

                ArrayList al = new ArrayList();

                foreach (var child in children)
                {
                    var v1 = ((TlvNode)child).GetBytes();

                    al.Add(v1);

                    total += v1.Length;
                }

                bytes = new byte[total];

                foreach (byte[] item in al)
                {
                    Array.Copy(item, 0, bytes, index, item.Length);

                    index += item.Length;
                }
            }
            else if (data != null)
            {
                bytes = data;
            }

            if (bytes == null)
            {
                // A node with neither children nor content encodes as the tag followed by a zero
                // length.
                return new byte[] { tag, 0 };
            }

            length = bytes.Length;

            byte[] result;
            byte lengthByte;

            // Short form for up to 127 bytes; otherwise 0x81 to 0x84 gives the count of big-endian
            // length bytes. For example, 200 gives 81 C8, and 300 gives 82 01 2C.
            if (length <= 127)
            {
                result = new byte[2 + length];

                Array.Copy(bytes, 0, result, 2, length);

                lengthByte = (byte)length;
            }
            else if (length <= 255)
            {
                result = new byte[3 + length];

                Array.Copy(bytes, 0, result, 3, length);

                result[2] = (byte)length;

                lengthByte = 0x81;
            }
            else if (length <= 65535)
            {
                result = new byte[4 + length];

                Array.Copy(bytes, 0, result, 4, length);

                result[2] = (byte)(length >> 8);
                result[3] = (byte)length;

                lengthByte = 0x82;
            }
            else if (length <= 16777215)
            {
                result = new byte[5 + length];
                Array.Copy(bytes, 0, result, 5, length);

                result[2] = (byte)(length >> 16);
                result[3] = (byte)(length >> 8);
                result[4] = (byte)length;

                lengthByte = 0x83;
            }
            else
            {
                result = new byte[6 + length];

                Array.Copy(bytes, 0, result, 6, length);

                result[2] = (byte)(length >> 24);
                result[3] = (byte)(length >> 16);
                result[4] = (byte)(length >> 8);
                result[5] = (byte)length;

                lengthByte = 0x84;
            }

            // Caches the concatenated child encodings as content, which is what the Content getter
            // relies on when data was null.
            if (data == null)
            {
                data = bytes;
            }

            result[0] = tag;

            result[1] = lengthByte;

            return result;
        }

        #region decode
        /// <summary>
        /// Reads sibling elements from offset up to maxOffset, adding each one as a child and
        /// advancing the shared offset past its header and content.
        /// </summary>
        private void Decode(byte[] derData, ref int offset, int maxOffset)
        {
            byte tag;
            int tagLength;
            byte[] tagData = null;

            // At least two bytes (tag and length) must remain before maxOffset for another element
            // to be read.
            while (offset < maxOffset - 1)
            {
                ReadTag(derData, ref offset, out tag, out tagLength, out tagData);

                // A zero tag adds no child.
                if (tag != 0)
                {
                    TlvNode asn = new TlvNode(tag, tagData);

                    if ((tag & 0x20) == 0x20)
                    {
                        // A separate offset is used for the nested walk so that the recursion does
                        // not move this level's offset; the offset is advanced by tagLength
                        // afterwards.
                        int childOffset = offset;
                        asn.Decode(derData, ref childOffset, childOffset + tagLength);
                    }

                    AddChild(asn);

                    offset += tagLength;
                }
            }
        }

        private void ReadTag(byte[] data, ref int offset, out byte tag, out int tagLength,out byte[] tagData)
        {
            // Leaves offset at the first content byte and tagLength as the decoded content length.
            tag = data[offset++];

            tagLength = data[offset++];

            if ((tagLength & 0x80) == 0x80) // longform
            {
                // For example, a length byte of 0x81 followed by C8 gives octs 1 and a length of
                // 200.
                int octs = tagLength & 0x7f;

                long value = 0;

                for (int i = 0; i < octs; i++)
                {
                    value = value * 256 + data[offset++];

                    if (value > data.Length)
                    {
                        throw new ArgumentException("invalid length");
                    }
                }

                tagLength = (int)value;
            }

            // The declared content must fit within the bytes after the header.
            if (tagLength > data.Length - offset)
            {
                throw new ArgumentException("invalid length");
            }

            tagData = new byte[tagLength];

            Array.Copy(data, offset, tagData, 0, tagLength);
        }

        #endregion

        /// <summary>
        /// Gets a child at the given index
        /// </summary>
        public TlvNode GetChild(int index)
        {
            try
            {
                // A negative index makes the ArrayList indexer throw, which the catch turns into
                // null.
                if (children == null || index >= children.Count)
                {
                    return null;
                }

                return ((TlvNode)children[index]);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the child at the given index if it has the given tag
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="index"></param>
        public TlvNode FindChild(int index, byte tag)
        {
            try
            {
                if (children == null || index >= children.Count)
                {
                    return null;
                }

                var a = (TlvNode)children[index];
                // Returns the child only when its tag matches exactly; a child at that index with
                // another tag gives null, just like a missing index.
                if (a.Tag == tag)
                {
                    return a;
                }

                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// format
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Produces the tag in hex, the content length, then a hex dump of the content.
            sb.AppendFormat("Tag {0:X2}", tag);
            sb.AppendLine();
            sb.AppendFormat("Length:{0}", Content.Length);
            sb.AppendLine();
            sb.AppendLine();

            int ix = 0;
            
            while (ix < Content.Length)
            {
                sb.AppendFormat("{0:X2} ", Content[ix]);

                // Starts a new line after every 16 bytes.
                if ((ix + 1) % 16 == 0)
                {
                    sb.AppendLine();
                }

                ix++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// save asn.1 to file
        /// </summary>
        /// <param name="fileName"></param>
        public void SaveToFile(string fileName)
        {
            FileStream stream = null;
            try
            {
                if (fileName == null)
                {
                    throw new ArgumentNullException("invalid file name");
                }

                // File.Create replaces any existing file, and the finally block closes the stream
                // even when encoding or writing throws.
                stream = File.Create(fileName);

                byte[] bytes = GetBytes();

                stream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }
    }
}
