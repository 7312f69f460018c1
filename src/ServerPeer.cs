namespace NetServer
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Timers;

    using Protocol;

    /// <summary>
    /// 服务器类
    /// </summary>
    public class ServerPeer
    {

        /// <summary>
        /// 服务端的套接字
        /// </summary>
        private Socket serverSocket;
        /// <summary>
        /// 检测心跳包委托
        /// </summary>
        private event Action<long> EventHeartBeat;
        /// <summary>
        /// 接口触发管理者
        /// </summary>
        private IAppCenter ApplicationCenter { get; set; }

        /// <summary>
        /// 提供每个socket连接的缓存
        /// </summary>
        public const int bufferSize = 2097152;
        /// <summary>
        /// 预设最大的玩家人数
        /// </summary>
        private const int maxCount = 10;
        /// <summary>
        /// 已连接的客户端数量
        /// </summary>
        private int mAcceptedClientsCount;
        /// <summary>
        /// 连接客户端的集合
        /// </summary>
        private List<ClientPeer> listConnectedClient;

        /// <summary>
        /// 套接字socket的缓存数据块
        /// （以bytes[]的形式，是.net这个异步事件专门的缓存数据流块）
        /// </summary>
        private BufferManager m_SocketBufferManager;
        /// <summary>
        /// 处理数据的缓存，挂载到客户端数据块
        /// </summary>
        private BufferManager m_HandleDataBufferManager;

        /// <summary>
        /// 当前可用的socket数,解决C10k问题，限制socket数量，解决最大连接数，接受完socket数据，进入不可用界面，断开一个你才能连入一个
        /// 控制内存分配过多的问题
        /// </summary>
        /// <see>c10k/C10K问题</see>
        private Semaphore m_AcceptSemaphore;
        /// <summary>
        /// 客户端接受的消息队列
        /// </summary>
        private Queue<ClientPeer> queueConnect;
        /// <summary>
        /// 客户端断开的消息队列
        /// </summary>
        private Queue<ClientPeer> queueDisconnect;
        /// <summary>
        /// ClientMessage消息对列
        /// </summary>
        private Queue<ClientMsg> queueClientMsg;
        /// <summary>
        /// 开发者传入的开启回调
        /// </summary>
        private Action<bool> OnServerOpened;
        /// <summary>
        /// 开发者传入的客户端上线回调
        /// </summary>
        private Action<ClientPeer> OnClientConnect;
        /// <summary>
        /// 开发者传入的客户端下线回调
        /// </summary>
        private Action<ClientPeer> OnClientDisconnected;
        /// <summary>
        /// 开发者传入的收到客户端数据回调
        /// </summary>
        private Action<ClientPeer, ProtocolBinary> OnReceived;
        /// <summary>
        /// 心跳包时间
        /// </summary>
        private System.Timers.Timer timerHeart = new System.Timers.Timer(1000);
        /// <summary>
        /// ip广播
        /// </summary>
        private IPBroadcaster mIPBroadcaster;
        #region 构造
        /// <summary>
        /// 获取服务器主机的ip服务器
        /// </summary>
        public static string AddressIP
        {
            get
            {
                //公网IP地址：数字类型的Internet协议
                //主机名：文本类型的Internet协议
                string AddressIP = "127.0.0.1";//本地的ip地址
                //在socket编程中0.0.0.0被当成本地ip的宏，INADDR_ANY就是表示本机的所有ip（可以被本地机器对应ip的所有网卡接受）
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    //取第一个可用的IPv4地址
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        AddressIP = address.ToString();
                        break;
                    }
                }
                return AddressIP;
            }
        }

        /// <summary>
        /// 服务器连接的客户端人数
        /// </summary>
        public int AcceptedClientsCount
        {
            get
            {
                return mAcceptedClientsCount;
            }
        }
        /// <summary>
        /// 服务器是否开启
        /// </summary>
        public bool IsOpen { get; private set; }
        public ServerPeer(Action<bool> onServerOpened, Action<ClientPeer> onClientConnected, Action<ClientPeer> onClientClosed, Action<ClientPeer, ProtocolBinary> onReceivedData)
        {
            this.OnServerOpened = onServerOpened;
            this.OnClientConnect = onClientConnected;
            this.OnClientDisconnected = onClientClosed;
            this.OnReceived = onReceivedData;

            mAcceptedClientsCount = 0;
            queueConnect = new Queue<ClientPeer>();
            queueDisconnect = new Queue<ClientPeer>();
            queueClientMsg = new Queue<ClientMsg>();
            
            // Twice maxCount slots, because every peer takes two slots from each manager: 2 MB ×
            // 10 × 2 = 40 MB per manager.
            m_SocketBufferManager = new BufferManager(bufferSize * maxCount * 2, bufferSize);
            m_HandleDataBufferManager = new BufferManager(bufferSize * maxCount * 2, bufferSize);
            // Each accept takes one count and the update loop gives one back once it has reported
            // the client closed, so at most ten peers are in use at once. One more may stand for a
            // moment: the count Close gives back to an accept waiting for a place, until it takes it.
            m_AcceptSemaphore = new Semaphore(maxCount, maxCount + 1);

            //连接客户端集合最大为10，默认对象池数量为10，对象和集合数量一致，也为10，
            listConnectedClient = new List<ClientPeer>();
            ClientPeer clientPeer = null;
            for (int i = 0; i < maxCount; i++)
            {
                //获取对象池中的对象，如果对象池不存在对象则创建对象
                clientPeer = ServerPool.Acquire<ClientPeer>();
                //开始为客户端接受发送上下文缓存数据流分配内存
                clientPeer.SetArgsBuffer(m_SocketBufferManager);
                //为客户端分配解析数据和发送数据的缓存流
                clientPeer.SetStreamBuffer(m_HandleDataBufferManager);
                //连接身份确认和数据回传给服务器
                clientPeer.onProcessComplete = this.OnProcessCompleted;
                //有人掉线将掉线消息传到主线程
                clientPeer.Disconnect = this.CloseClient;
                //将一个连接的对象传入集合，集合数量就不会为空了
                this.listConnectedClient.Add(clientPeer);
            }
            //回收对象池
            for (int i = 0; i < this.listConnectedClient.Count; i++)
            {
                //将初始化过的客户端对象回收到对象池中
                ServerPool.Release(this.listConnectedClient[i]);
            }
            this.listConnectedClient.Clear();//回收客户端连接集合中对象
            // The timer is set up here but stopped; Start turns it on.
            timerHeart.Elapsed += this.UpdateHandle;
            timerHeart.AutoReset = true;
            timerHeart.Enabled = true;
            timerHeart.Stop();
            this.mIPBroadcaster = new IPBroadcaster();
        }
        #endregion
        #region 继续开/关服务器

        /// <summary>
        /// 开服务器
        /// </summary>
        /// <param name="serverName">服务器名称</param>
        /// <param name="port">端口号</param>
        public bool Start(string serverName, int port)
        {
            try
            {
                if (this.serverSocket != null)
                    return false;//该实例已经开启了
                this.serverSocket = new Socket(AddressFamily.InterNetwork
                    , SocketType.Stream
                    , ProtocolType.Tcp);
                //允许地址重用
                this.serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                //绑定ip和端口（任意ip）
                this.serverSocket.Bind(new IPEndPoint(IPAddress.Any, port));
                //设置端口处于监听状态中
                this.serverSocket.Listen(maxCount);
                Log.Info($"服务器启动成功...");
                //监听周期开始
                timerHeart.Start();
                //异步接受客户端连接
                StartAccept(null);
                this.mIPBroadcaster.StartBroadcast(serverName, AddressIP, port);
                this.OnServerOpened?.Invoke(true);
                this.IsOpen = true;
                return true;//启动成功
            }
            catch (Exception e)
            {
                Log.Info($"服务器启动异常:\n{e}");
                // A failed start leaves no socket behind, so a later Start can try again.
                this.serverSocket?.Close();
                this.serverSocket = null;
                this.OnServerOpened?.Invoke(false);
                return false;
            }
        }
        #endregion

        #region 开启循环池
        /// <summary>
        /// 开启服务器监听
        /// </summary>
        public void OnUpdate()
        {
            //执行客户端刚连接的委托
            lock (queueConnect)
            {
                while (queueConnect.Count > 0)
                {
                    //触发客户端上线委托
                    ClientPeer connClient = queueConnect.Dequeue();
                    // Callbacks run while the queue lock is held, so a callback that waits on a
                    // socket thread queuing an event can deadlock.
                    OnClientConnect?.Invoke(connClient);
                }
            }

            //执行客户端刚断开的委托
            lock (queueDisconnect)
            {
                while (queueDisconnect.Count > 0)
                {
                    //触发客户端下线委托
                    ClientPeer disConnClient = queueDisconnect.Dequeue();
                    OnClientDisconnected?.Invoke(disConnClient);
                    // Only once reported does the peer go back to the pool and free its place, so
                    // it serves no new client before.
                    ServerPool.Release(disConnClient);
                    //释放客户端无限长的连接等待信号
                    this.m_AcceptSemaphore.Release();
                }
            }
            //队列处理（协议解析后的数据委托处理，继续处理完刚结束的还没继续发送的队列数据）
            //这个队列的意义就在于防止数据过长，造成服务器yanchi
            lock (queueClientMsg)
            {
                while (queueClientMsg.Count > 0)
                {
                    ClientMsg message = queueClientMsg.Dequeue();
                    //接受数据并处理
                    OnReceived?.Invoke(message.Client, message.Proto);
                    //交回对象池清除
                    ServerPool.Release(message.Proto);
                }
            }
        }
        #endregion

        #region 网络监听
        /// <summary>
        /// 网络监听调用函数，参数默认是null
        /// </summary>
        /// <param name="e">接受套接字的异步事件</param>
        void StartAccept(SocketAsyncEventArgs e)
        {
            if (e == null)
            {
                //第一次调用时，不存在异步套接字事件，因此创建实例并绑定回调
                e = new SocketAsyncEventArgs();
                //将回调方法关联到SocketAsyncEventArgs这个异步模式的参数中
                e.Completed += this.OnAcceptCompleted;
            }
            else
            {
                //重用异步事件对象前清空之前接受的套接字
                e.AcceptSocket = null;
            }

            //等待信号触发
            this.m_AcceptSemaphore.WaitOne();
            // Close gives its places back only once the socket is gone, so an accept that waited
            // through Close stops here.
            Socket socket = this.serverSocket;
            if (socket == null)
            {
                return;
            }
            //异步监听客户端连接
            if (!socket.AcceptAsync(e))
            {
                // A synchronous accept is handled here, since Completed will not fire.
                this.ProcessAccept(e);
            }
        }
        /// <summary>
        /// 处理客户端的连接
        /// </summary>
        /// <param name="e">异步监听回传的通讯对象</param>
        void ProcessAccept(SocketAsyncEventArgs e)
        {
            if (this.serverSocket == null)
                return;
            if (SocketError.Success == e.SocketError)
            {
                lock (listConnectedClient)
                {
                    //从对象池中取出空闲的ClientPeer对象
                    ClientPeer client = ServerPool.Acquire<ClientPeer>();
                    // The pooled peer keeps the buffers and streams it was given in the
                    // constructor.
                    listConnectedClient.Add(client);
                    client.IsUse = true;
                    client.ClientSocket = e.AcceptSocket;//客户端和服务器交流使用的套接字
                    client.LastHeartBeatTicks = DateTime.Now.Ticks;//心跳包时间
                    EventHeartBeat += client.HandleHeartBeat;
                    //将上线请求传入上线队列
                    lock (queueConnect)
                    {
                        queueConnect.Enqueue(client);
                    }
                    //开始接受已经上线的ClientPeer对象的数据
                    client.StartReceive();
                    //连接的客户端总数+1
                    Interlocked.Increment(ref mAcceptedClientsCount);
                }
                //继续监听下一个客户端连接
                this.StartAccept(e);
            }
            else
            {
                // OperationAborted comes from closing the listening socket and is not logged;
                // after another error, the failed accept's place is given back and accepting goes on.
                if (e.SocketError != SocketError.OperationAborted)
                {
                    Log.Error("接受客户端异常->" + e.SocketError);
                    this.m_AcceptSemaphore.Release();
                    this.StartAccept(e);
                }
            }
        }
        /// <summary>
        /// 监听接受回调函数，监听到有连接的client才回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">异步套接字事件</param>
        void OnAcceptCompleted(object sender, SocketAsyncEventArgs e)
        {
            ProcessAccept(e);//回调处理
        }
        /// <summary>
        /// 接受心跳包的委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateHandle(object sender, ElapsedEventArgs e)
        {
            // Stopping while clients are checked keeps ticks from overlapping when a pass runs
            // long.
            timerHeart.Stop();
            long ticks = DateTime.Now.Ticks;
            EventHeartBeat?.Invoke(ticks);
            timerHeart.Start();
        }
        /// <summary>
        /// 解析数据的回调
        /// </summary>
        /// <param name="client"></param>
        /// <param name="protocol"></param>
        void OnProcessCompleted(ClientPeer client, ProtocolBinary protocol)
        {
            lock (queueClientMsg)
            {
                queueClientMsg.Enqueue(new ClientMsg(client, protocol));
            }
        }
        #endregion

        #region 客户端下线
        /// <summary>
        /// 关闭客户端的连接
        /// </summary>
        public void CloseClient(ClientPeer client, CloseClientCode closeCode, string reason)
        {
            try
            {
                lock (listConnectedClient)
                {
                    if (client == null)
                        throw new Exception("当前指定的客户端连接对象为空，无法断开连接");
                    // A peer is closed only once; receive and send errors both call here, and the
                    // later calls return.
                    if (!client.IsUse)
                        return;
                    //释放占有这个对象，连接断开
                    client.IsUse = false;
                    //通知客户端连接断开
                    lock (queueDisconnect)
                    {
                        queueDisconnect.Enqueue(client);
                    }
                    EventHeartBeat -= client.HandleHeartBeat;
                    listConnectedClient.Remove(client);
                    // The update loop pools the peer once it has reported it closed.
                    client.ClientSocket.Close();
                    Interlocked.Decrement(ref mAcceptedClientsCount);
                }
            }
            catch (Exception e)
            {
                Log.Error($"关闭客户端异常->{e}");
            }
        }
        #endregion

        #region 关闭服务器
        /// <summary>
        /// 关闭服务器
        /// </summary>
        /// <returns>true -> 成功关闭服务器; false -> 服务器关闭失败</returns>
        public bool Close()
        {
            if (this.serverSocket == null)
            {
                return false;
            }//没有开启啊
            try
            {
                IsOpen = false;
                lock (listConnectedClient)
                {
                    // Each CloseClient removes the peer from the list, so index 0 always moves on;
                    // a peer already not in use is never removed, and the loop would not end.
                    while (listConnectedClient.Count > 0)
                    {
                        ClientPeer client = listConnectedClient[0];
                        lock (client)
                        {
                            if(client.IsUse)
                                CloseClient(client, CloseClientCode.ServerShutdown, "服务器停服");
                        }
                    }
                    listConnectedClient.Clear();
                }//清空连接因此停服
                lock (queueClientMsg)
                {
                    while (queueClientMsg.Count > 0)
                    {
                        //释放掉队列中的消息
                        ServerPool.Release(this.queueClientMsg.Dequeue().Proto);
                    }
                }
                this.serverSocket.Close();
                this.serverSocket = null;
                // The accept in flight, or the one waiting for a place, holds a place that closing
                // the socket never gives back.
                this.m_AcceptSemaphore.Release();
                // Reports the dropped clients, which frees their peers and places for Start.
                this.OnUpdate();
                this.mIPBroadcaster.Close();
                this.timerHeart.Stop();
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"关闭服务器异常->{e}");
                return false;
            }
        }

        /// <summary>
        /// 退出服务器
        /// </summary>
        public void QuitServer()
        {
            this.Close();
            this.timerHeart.Stop();
            this.timerHeart.Close();
            ServerPool.RemoveAll<ClientPeer>();//从对象池中移除对象
            this.m_SocketBufferManager.FreeAllBuffer();
            this.m_HandleDataBufferManager.FreeAllBuffer();
            this.m_AcceptSemaphore.Close();
        }
        #endregion

        /// <summary>
        /// 客户端断开连接的委托
        /// </summary>
        public delegate void Disconnect(ClientPeer client, CloseClientCode code, string reason);

        /// <summary>
        /// 客户端数据解析完成的委托
        /// </summary>
        public delegate void ReceiveCompleted(ClientPeer client, ProtocolBinary protocol);
    }
}
