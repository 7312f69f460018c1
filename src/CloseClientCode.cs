namespace NetServer
{
    /// <summary>
    /// Reasons passed when a client connection is closed; ClientClosed is the client ending the
    /// connection itself.
    /// </summary>
    public enum CloseClientCode
    {
        /// <summary>
        /// 长时间没有发送心跳
        /// </summary>
        MissHeartBeat,
        ClientClosed,
        /// <summary>
        /// 服务器关闭
        /// </summary>
        ServerShutdown,
        /// <summary>
        /// 无法到达
        /// </summary>
        Unreachable,
        /// <summary>
        /// 数据包错误
        /// </summary>
        InvalidMessage,
        /// <summary>
        /// 重复登录
        /// </summary>
        LoginRepeat,
        /// <summary>
        /// 踢下线
        /// </summary>
        AdminKickout
    }
}
