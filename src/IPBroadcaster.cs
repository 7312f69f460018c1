/*
 * Sends a packet describing the server's name, address and port over UDP once per second on its
 * own thread. StartBroadcast builds the packet and starts the thread on first use; a later call
 * swaps in a new socket and packet for the running thread. Close stops the loop and releases the
 * socket.
 */
namespace NetServer
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Protocol;

    internal class IPBroadcaster
    {
        /// <summary>
        /// Also the lock object shared by StartBroadcast, Update and Close.
        /// </summary>
        private UdpClient udpClient;

        private IPEndPoint ipPoint;

        private byte[] buffer;

        public bool IsOpen { get; private set; }

        private Thread mBroadcastThread;

        public IPBroadcaster()
        {
            this.IsOpen = false;
        }

        /// <summary>
        /// 开始广播
        /// </summary>
        /// <param name="serverName">服务器名称</param>
        /// <param name="serverIp">服务器广播ip地址</param>
        /// <param name="serverPort">服务器广播端口号</param>
        public void StartBroadcast(string serverName, string serverIp, int serverPort)
        {
            // Closes any earlier socket before making a new one, so port 8001 is free to bind
            // again.
            if (this.udpClient != null)
            {
                lock (this.udpClient)
                {
                    this.udpClient.Close();
                    this.udpClient = null;
                }
            }
            //局域网广播，全部监听接口
            this.udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 8001));
            // NETSERVER_BROADCAST_IP, when set, takes the place of the LAN broadcast address.
            string broadcastIp = Environment.GetEnvironmentVariable("NETSERVER_BROADCAST_IP");
            // Receivers are expected on port 8426.
            this.ipPoint = new IPEndPoint(string.IsNullOrEmpty(broadcastIp) ? IPAddress.Broadcast : IPAddress.Parse(broadcastIp), 8426);
            this.buffer = PackageBuffer(serverName, serverIp, serverPort);
            // If a thread already runs, it picks up the new socket, target and packet on its next
            // pass.
            if (this.IsOpen)
                return;
            this.IsOpen = true;
            this.mBroadcastThread = new Thread(this.Update);
            this.mBroadcastThread.Start();
        }

        public void Update()
        {
            // Repeats until Close clears IsOpen or the socket is gone.
            while (this.IsOpen)
            {
                try
                {
                    if (this.udpClient == null)
                        break;
                    lock (this.udpClient)
                    {
                        Log.Debug("广播局域网ip信息");
                        this.udpClient?.Send(this.buffer, this.buffer.Length, this.ipPoint);
                    }
                    // One send per second.
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 打包广播数据
        /// </summary>
        private byte[] PackageBuffer(string serverName, string serverIp, int port)
        {
            IpPortDto ipport = new IpPortDto(serverName, serverIp, port);
            Log.Debug(string.Format("广播服务器名称->{0}，ip地址和端口号->{1}:{2}", serverName, serverIp, port));
            ProtocolBinary protocol = ProtocolBinary.Create();
            ipport.PackProtocol(ref protocol);
            int length;
            byte[] data = protocol.Encode(out length);
            // Encode may return a larger array, so the packet is trimmed to exactly length bytes.
            byte[] value = new byte[length];  //启用新的数组,删除多余的byte数组 byte[]
            Buffer.BlockCopy(data, 0, value, 0, length);//将原来的byte[]复制到新申请的byte[]中
            // The packet bytes are copied, so the protocol object can go back to the pool.
            ServerPool.Release(protocol);
            return value;
        }
        /// <summary>
        /// 关闭和清理广播
        /// </summary>
        public void Close()
        {
            try
            {
                if (!IsOpen)
                    return;
                this.IsOpen = false;
                // Stops the thread at once instead of waiting out its one-second sleep.
                this.mBroadcastThread.Abort();
                this.mBroadcastThread = null;
                if (this.udpClient == null)
                    return;
                lock (this.udpClient)
                {
                    this.udpClient.Close();
                    this.udpClient = null;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("IPBroadcaster关闭异常->{0}", e));
            }
        }
    }
}
