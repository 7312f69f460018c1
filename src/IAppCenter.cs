using Protocol;

namespace NetServer
{
    /// <summary>
    /// 服务器接口
    /// </summary>
    public interface IAppCenter
    {
        /// <summary>
        /// 服务器更新
        /// </summary>
        void OnUpdate();
        /// <summary>
        /// 接收客户端发来的数据
        /// </summary>
        /// <param name="client"></param>
        /// <param name="protocol"></param>
        void OnReceive(ClientPeer client, ProtocolBinary protocol);
        /// <summary>
        /// 客户端连接
        /// </summary>
        /// <param name="client"></param>
        void OnClientConnect(ClientPeer client);
        /// <summary>
        /// 客户端下线
        /// </summary>
        /// <param name="client"></param>
        void OnClientLogout(ClientPeer client);
        /// <summary>
        /// 服务器创建
        /// </summary>
        void OnServerCreate();
        /// <summary>
        /// 服务器开启
        /// </summary>
        void OnServerOpen();
        /// <summary>
        /// 服务器关闭
        /// </summary>
        void OnServerClose();
        /// <summary>
        /// 服务器退出
        /// </summary>
        void OnServerQuit();

    }
}
