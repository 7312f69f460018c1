namespace Protocol
{
    using System.IO;

    /// <summary>
    /// A pooled message body, whose first int is the protocol code; written and read little-endian
    /// with BinaryWriter's encodings.
    /// </summary>
    public class ProtocolBinary : IReference
    {
        private readonly MemoryStream m_Memory = new MemoryStream();
        private readonly BinaryWriter m_Writer;
        private readonly BinaryReader m_Reader;

        public ProtocolBinary()
        {
            this.m_Writer = new BinaryWriter(this.m_Memory);
            this.m_Reader = new BinaryReader(this.m_Memory);
        }

        /// <summary>
        /// An empty body to write.
        /// </summary>
        public static ProtocolBinary Create()
        {
            return ServerPool.Acquire<ProtocolBinary>();
        }

        /// <summary>
        /// A body holding its own copy of those bytes, read from their start.
        /// </summary>
        public static ProtocolBinary Create(byte[] buffer, int offset, int length)
        {
            ProtocolBinary protocol = ServerPool.Acquire<ProtocolBinary>();
            protocol.m_Memory.Write(buffer, offset, length);
            protocol.m_Memory.Position = 0;
            return protocol;
        }

        /// <summary>
        /// The body's first int; the read position stays where it is.
        /// </summary>
        public int GetProtocolCode()
        {
            long position = this.m_Memory.Position;
            this.m_Memory.Position = 0;
            int code = this.m_Reader.ReadInt32();
            this.m_Memory.Position = position;
            return code;
        }

        public int ReadInt()
        {
            return this.m_Reader.ReadInt32();
        }

        public long ReadLong()
        {
            return this.m_Reader.ReadInt64();
        }

        public string ReadString()
        {
            return this.m_Reader.ReadString();
        }

        public void Write(int value)
        {
            this.m_Writer.Write(value);
        }

        public void Write(long value)
        {
            this.m_Writer.Write(value);
        }

        public void Write(string value)
        {
            this.m_Writer.Write(value);
        }

        /// <summary>
        /// The frame: the body's length as a 4-byte int, then the body, in the first length bytes.
        /// </summary>
        public byte[] Encode(out int length)
        {
            int bodyLength = (int)this.m_Memory.Length;
            MemoryStream frame = new MemoryStream(bodyLength + 4);
            new BinaryWriter(frame).Write(bodyLength);
            frame.Write(this.m_Memory.GetBuffer(), 0, bodyLength);
            length = (int)frame.Length;
            return frame.GetBuffer();
        }

        public void Clear()
        {
            this.m_Memory.SetLength(0);
        }
    }
}
