/*
 * Pairs a received, parsed message with the connection it came from, so both can wait together in
 * a queue.
 */
namespace NetServer
{
    using Protocol;
    /// <summary>
    /// 客户端的消息
    /// </summary>
    internal struct ClientMsg
    {
        /// <summary>
        /// 消息来源的客户端连接
        /// </summary>
        public ClientPeer Client { get; private set; }

        /// <summary>
        /// 消息的具体内容
        /// </summary>
        public ProtocolBinary Proto { get; private set; }

        /// <summary>
        /// Both values are fixed here; the private setters allow no later change.
        /// </summary>
        public ClientMsg(ClientPeer client, ProtocolBinary proto)
        {
            this.Client = client;
            this.Proto = proto;
        }
    }
}
