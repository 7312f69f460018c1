namespace Protocol
{
    /// <summary>
    /// The server's name, address and port that IPBroadcaster sends on the LAN.
    /// </summary>
    public class IpPortDto
    {
        private readonly string m_ServerName;
        private readonly string m_ServerIp;
        private readonly int m_Port;

        public IpPortDto(string serverName, string serverIp, int port)
        {
            this.m_ServerName = serverName;
            this.m_ServerIp = serverIp;
            this.m_Port = port;
        }

        /// <summary>
        /// Writes name, ip and port, in that order.
        /// </summary>
        public void PackProtocol(ref ProtocolBinary protocol)
        {
            protocol.Write(this.m_ServerName);
            protocol.Write(this.m_ServerIp);
            protocol.Write(this.m_Port);
        }
    }
}
