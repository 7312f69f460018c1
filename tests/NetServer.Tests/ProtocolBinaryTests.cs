namespace NetServer.Tests
{
    using System;
    using System.IO;
    using Protocol;
    using Xunit;

    public class ProtocolBinaryTests
    {
        /// <summary>
        /// A written message is framed by its body length, and its body, read back from the middle
        /// of a larger buffer, gives each value in turn.
        /// </summary>
        [Fact]
        public void EncodedBodyReadsBackEachValue()
        {
            ProtocolBinary written = ProtocolBinary.Create();
            written.Write(7);
            written.Write(long.MinValue + 5);
            written.Write("héllo");
            int length;
            byte[] frame = written.Encode(out length);
            int bodyLength = BitConverter.ToInt32(frame, 0);
            Assert.Equal(4 + 8 + 7, bodyLength);
            Assert.Equal(bodyLength + 4, length);

            byte[] buffer = new byte[length + 3];
            Buffer.BlockCopy(frame, 0, buffer, 3, length);
            ProtocolBinary read = ProtocolBinary.Create(buffer, 3 + 4, bodyLength);
            Array.Clear(buffer, 0, buffer.Length);
            Assert.Equal(7, read.GetProtocolCode());
            Assert.Equal(7, read.ReadInt());
            Assert.Equal(7, read.GetProtocolCode());
            Assert.Equal(long.MinValue + 5, read.ReadLong());
            Assert.Equal("héllo", read.ReadString());
            Assert.Throws<EndOfStreamException>(() => read.ReadInt());
        }
    }
}
