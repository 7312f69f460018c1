/*
 * Holds one accepted TCP connection. It writes received bytes into its own slice of a shared
 * handling array, splits them into length-prefixed messages, answers heartbeat messages itself and
 * passes the rest to onProcessComplete. SetArgsBuffer and SetStreamBuffer must run before
 * StartReceive or Send, because they give the socket args and the two cache streams their slices.
 * Receiving loops through StartReceive, ProcessReceive and ProcessData. Sending loops through
 * Send, HandleSend and OnProcessSend, with m_IsSendProcess keeping one send in flight.
 */
namespace NetServer
{
    using System;
    using System.Net.Sockets;
    using Protocol;
    using System.IO;

    /// <summary>
    /// 客户端的网络连接管理器
    /// </summary>
    public class ClientPeer : IReference, IDisposable
    {
        /// <summary>
        /// 缓存管理器内存块
        /// </summary>
        private byte[] m_HandleBuffer;
        /// <summary>
        /// Count of received bytes in the input stream not yet taken out as messages, including any
        /// unread 4-byte length header.
        /// </summary>
        private int m_CurInDataLength;

        /// <summary>
        /// c#套接字连接对象
        /// </summary>
        public Socket ClientSocket { get; set; }
        /// <summary>
        /// 客户端ip地址
        /// </summary>
        public string RemoteIP { get; set; }

        /// <summary>
        /// Set while the peer serves a live connection; Send drops data when it is false.
        /// </summary>
        public bool IsUse { get; set; }

        /// <summary>
        /// 为接受数据肉喝异常设计，首先将这部分异常解决
        /// </summary>
        #region 解决粘包处理
        //memoryStream内存最开始创建的时候，不带长度，也不带缓存，只有流的类型是System.IO.memoryStream，是表示当前流
        //当memoryStream.write之后长度和缓存就变了，代表这个流写入了多少内存数据byte[]
        private int m_OffsetIn;
        /// <summary>
        /// Fixed-size window over this peer's input slice of the handling array; received bytes are
        /// appended here and messages are cut from it.
        /// </summary>
        private MemoryStream m_CacheInMemory;
        /// <summary>
        /// Reads the 4-byte length headers from the input window at its current Position.
        /// </summary>
        private BinaryReader m_CacheInReader;
        private int m_OffsetOut;
        /// <summary>
        /// Fixed-size window over the output slice; its Position is the number of bytes queued but
        /// not yet handed to the socket.
        /// </summary>
        private MemoryStream m_CacheOutMemory;
        #endregion
        /// <summary>
        /// 接受解析数据的委托
        /// </summary>
        internal ServerPeer.ReceiveCompleted onProcessComplete;

        /// <summary>
        /// True while ProcessData is splitting messages, so a receive in that time only appends
        /// bytes.
        /// </summary>
        private bool m_IsReceiveProcess;

        /// <summary>
        /// 客户端套接字接受异步上下文
        /// </summary>
        internal SocketAsyncEventArgs ReceiveArgs { get; }

        /// <summary>
        /// 通知客户端连接断开的委托引用
        /// </summary>
        internal ServerPeer.Disconnect Disconnect;

        #region 发送数据处理
        /// <summary>
        /// True from the start of a send until the output stream is found empty, so Send starts no
        /// second send.
        /// </summary>
        private bool m_IsSendProcess;

        /// <summary>
        /// 客户端套接字发送异步上下文
        /// </summary>
        internal SocketAsyncEventArgs SendArgs { get; }
        #endregion

        #region 心跳处理
        /// <summary>
        /// 心跳包超时时间(TimeSpan.TicksPerSecond代表以ticks为单位的时间值,30秒等于（30*TimeSpan.TicksPerSecond）。)
        /// </summary>
        public const long heartBeatTime = 30 * TimeSpan.TicksPerSecond; 

        /// <summary>
        /// 上次心跳包日期
        /// </summary>
        public long LastHeartBeatTicks { get; set; }
        #endregion
        /// <summary>
        /// 客户端在服务器保存的账户信息
        /// </summary>
        public AccountDto Account { get; set; }
        /// <summary>
        /// UserToken ties the receive args back to this peer; both args get their completion
        /// handlers here, once, for the peer's whole life.
        /// </summary>
        public ClientPeer()
        {
            this.ReceiveArgs = new SocketAsyncEventArgs()
            {
                UserToken = this
            };
            this.ReceiveArgs.DisconnectReuseSocket = false;
            this.SendArgs = new SocketAsyncEventArgs();
            this.SendArgs.DisconnectReuseSocket = false;
            this.ReceiveArgs.Completed += OnReceiveComplete;
            this.SendArgs.Completed += OnSendCompleted;
        }
        /// <summary>
        /// 为收发上下文分配缓存
        /// </summary>
        /// <param name="bufferManager"></param>
        public void SetArgsBuffer(BufferManager bufferManager)
        {
            // Each args takes one slice of the socket buffer manager; the receive and send slices
            // are distinct.
            bufferManager.SetBuffer(this.ReceiveArgs);
            bufferManager.SetBuffer(this.SendArgs);
        }
        /// <summary>
        /// 调用这个函数，将缓存管理器中的数组指向缓存的数据流对象↗
        /// </summary>
        public void SetStreamBuffer(BufferManager bufferManager)
        {
            // Both cache streams wrap this same array, each at its own offset, so ProcessData and
            // HandleSend index it directly with those offsets.
            m_HandleBuffer = bufferManager.Buffer;
            // On a second call the old streams are closed before new ones wrap fresh slices.
            if (m_CacheInReader != null)
            {
                //关闭memorystream之前，应该相继将和这个作为基类有关的binaryReader也关闭，但是这个reader没有写任何东西，就不关闭了
                this.m_CacheInReader.Close();
                this.m_CacheInMemory.Close();
            }
            // The input window gets its own slice; the output window below takes a second one.
            m_OffsetIn = bufferManager.GetBufferOffset();
            //0                     m_OffsetIn                               m_OffsetOut                                ？
            //————————————————————————————m_CacheInMemory————————————————————————|———m_CacheOutMemory————————————————————|
            //这里的outmemory从innermemory的末尾截断，因为这个是循环使用的，不允许有多余的空间
            //同理outmemorywrite之后，intmemory的reader开始读取outmemory的地方
            //写进outmemory就是0+outputStreamoffset，从这个地方开始往后都是outmemory的值
            this.m_CacheInMemory = new MemoryStream(m_HandleBuffer, m_OffsetIn, bufferManager.BufferSize)
            {
                Position = 0
            };
            this.m_CacheInReader = new BinaryReader(this.m_CacheInMemory);
            if (m_CacheOutMemory != null)
            {
                this.m_CacheOutMemory.Close();
            }
            m_OffsetOut = bufferManager.GetBufferOffset();
            this.m_CacheOutMemory = new MemoryStream(m_HandleBuffer, m_OffsetOut, bufferManager.BufferSize)
            {
                Position = 0
            };
        }

        /// <summary>
        /// 开始接受,这个函数等待连接到互联网时调用，，当我们连接到互联网时会启动异步来接受数据
        /// </summary>
        public void StartReceive()
        {
            // ReceiveAsync returns false when it completed at once, in which case no Completed
            // event fires and the result is processed here.
            try
            {
                //将接受上下文ReceiveArgs传入异步Socket的接受方法中
                if (!this.ClientSocket.ReceiveAsync(this.ReceiveArgs))
                {
                    ProcessReceive(this.ReceiveArgs);
                }
            }
            catch (Exception e)
            {
                Disconnect?.Invoke(this, CloseClientCode.Unreachable, $"客户端接受异常 -> {e}");
            }
        }
        /// <summary>
        /// 接受异步消息的回调
        /// </summary>
        /// <param name="e"></param>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            // Zero bytes with Success means the remote side closed; any other error means the link
            // broke.
            if (e.SocketError == SocketError.Success && e.BytesTransferred > 0)
            {
                try
                {
                    // The lock keeps appending and splitting on one thread at a time.
                    lock (m_CacheInMemory)
                    {
                        this.m_CurInDataLength += e.BytesTransferred;
                        // Appends at the stream's Position, which ProcessData leaves just past any
                        // bytes still unread.
                        this.m_CacheInMemory.Write(e.Buffer, e.Offset, e.BytesTransferred);

                        if (!m_IsReceiveProcess)
                        {
                            // Rewinds so splitting starts from the first unread byte at the
                            // stream's start.
                            m_CacheInMemory.Position = 0;
                            //服务器接受一段信息，然后就开始执行循环分割数据包，一定是分割完这个包之后才会进入这个Processdata循环体，不然就是需要等待system.write的时间
                            this.ProcessData();
                        }
                    }
                    //继续监听接受信息
                    StartReceive();
                }
                catch (Exception ex)
                {
                    Log.Error($"Client读取网络数据异常->{ex}");
                    Disconnect?.Invoke(this, CloseClientCode.InvalidMessage, $"获取网络数据异常");
                }
            }
            else//没有数据，或者客户端发送了断开连接许可
            {
                if (e.SocketError == SocketError.Success)
                {
                    Disconnect?.Invoke(this, CloseClientCode.ClientClosed, "客户端主动断开连接");
                    return;
                }
                Disconnect?.Invoke(this, CloseClientCode.Unreachable, $"{this.ReceiveArgs.SocketError}");
            }
        }

        /// <summary>
        /// Asynchronous completions arrive here and take the same path as inline ones.
        /// </summary>
        private void OnReceiveComplete(object sender, SocketAsyncEventArgs e)
        {
            ProcessReceive(e);
        }

        #region 解析接受的数据流并处理
        /// <summary>
        /// 解析数据（数据头（长度）+指令类型+数据）
        /// 0                     m_OffsetIn                               m_OffsetOut                                ？
        /// <-||-||-m_CacheInMemory-||-||-><-||-||-||-||-||-||-m_CacheOutMemory-||-||-><-||-||-||-||-||-||-||-||-||-||->
        /// Memory具有Stream属性，将innerMemoryStream用write写一个包，就是用write一段段的字节流去包裹（坞）着memory这个流，然后流里面就有一个内存块
        /// 这个内存块的最长字节数就是一个缓存大小BufferSize = 2M（大小）
        /// </summary>
        private void ProcessData()
        {
            // Splits one message a pass, until the held data runs out or is too short.
            while (true)//一个while循环，直到数据全部接受完成
            {
                // Kept outside the try so the catch can give a half-handled message back to the
                // pool.
                ProtocolBinary protocol = null;
                try
                {
                    m_IsReceiveProcess = true;
                    //当前的是inmemorystream byte[]
                    var index = (int)m_CacheInMemory.Position;
                    // All data consumed: rewinding lets the next receive write from the window's
                    // start.
                    if (m_CurInDataLength == 0)
                    {
                        //数据都没有的话就清空
                        m_CacheInMemory.Position = 0;
                        m_IsReceiveProcess = false;//处理数据结束
                        return;
                    }
                    //将Reader截取流分块
                    //可读出指令是多长
                    //接受数据小于指令长度，现在缓存数组中的数据太少了
                    if (m_CurInDataLength < 4)
                    {
                        // Fewer than 4 bytes cannot hold a header, so the leftover is moved to the
                        // window's start and waits for more data.
                        m_CacheInMemory.Position = 0;
                        //等到下次收到数据，并且你可以直到下次接收到的总的数据量大于4
                        m_CacheInMemory.Write(m_HandleBuffer, index + m_OffsetIn, m_CurInDataLength);
                        m_IsReceiveProcess = false;//处理数据结束
                        return;
                    }
                    // Reads 4 bytes at index and moves Position to index + 4.
                    int length = m_CacheInReader.ReadInt32();
                    //数据长度必须为非负数，且数据包（含4字节长度头）不能超过缓存大小
                    if (length < 0 || length > m_CacheInMemory.Capacity - 4)
                    {
                        m_CurInDataLength = 0;
                        m_CacheInMemory.Position = 0;
                        m_IsReceiveProcess = false;//处理数据结束
                        Log.Error($"Client数据长度无效->{length}");
                        Disconnect?.Invoke(this, CloseClientCode.InvalidMessage, "Client数据长度无效");
                        return;
                    }
                    // Bytes after this message's header; e.g. 20 held and a header read leaves 16.
                    int curDataNoLength = this.m_CurInDataLength - 4;//山下文中读出的可用未读字节的数据大小
                
                    //数据长度不够拆分，假如我们现在需要的数据是20m，而上下文只有19m，缺少数据
                    if (length > curDataNoLength)
                    {
                        // A partial message in mid-window is moved to the start, header included,
                        // so the next receive can append after it.
                        if (index != 0)
                        {//和输入流的写入位置挨一起
                         //假如这一次偏移量不是从0开始的，证明这次存储的内存块在中途断了，存储了一个指令，返了一个null
                          m_CacheInMemory.Position = 0;
                            //移位：从innerMemoryStream最开始结束出写入一段接受到的byte[]
                            m_CacheInMemory.Write(m_HandleBuffer, index + m_OffsetIn, m_CurInDataLength);
                        }
                        else
                        {
                            // Already at the start: Position goes past the held bytes so the next
                            // receive appends after them.
                            m_CacheInMemory.Position = m_CurInDataLength;
                        }
                        m_IsReceiveProcess = false;//处理数据结束
                        return;
                    }
                    //数据满足处理解析条件
                    this.m_CurInDataLength -= length + 4;
                    //innerstream截取了我们可用的全部信息（指令请求体）buffer
                    m_CacheInMemory.Position = index + length + 4;
                    //数据处理
                    protocol = ProtocolBinary.Create(m_HandleBuffer, m_OffsetIn + index + 4, length);

                    //检测心跳包
                    if (protocol.GetProtocolCode() == -1000)
                    {
                        protocol.ReadInt();//指令码类型
                        long time = protocol.ReadLong();//客户端发送过来的时间戳
                        this.LastHeartBeatTicks = DateTime.Now.Ticks;
                        ServerPool.Release(protocol);
                        //回传给客户端，已经成功收到心跳包
                        protocol = ProtocolBinary.Create();
                        protocol.Write(-1000);
                        protocol.Write(time);//服务器返回客户端发送的信息(心跳连接成功)
                        this.Send(protocol);
                    }
                    else
                    {
                        //数据传出
                        onProcessComplete?.Invoke(this, protocol);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Client解析数据长度异常->{e}");
                    Disconnect?.Invoke(this, CloseClientCode.InvalidMessage, "Client解析数据长度异常");
                    if (protocol != null)
                    {
                        // Returns the half-handled message to the pool so it is not lost.
                        ServerPool.Release(protocol);
                        protocol = null;
                    }
                }
            }
        }
        #endregion

        #region 发送
        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="protocol"></param>
        public void Send(ProtocolBinary protocol)
        {
            // A closed peer still takes ownership of the message and releases it.
            if (!IsUse)
            {
                ServerPool.Release(protocol);
                return;
            }
            lock (this.m_CacheOutMemory)
            {
                int length;
                // Encode may return a larger array, so only length bytes are written.
                byte[] bytes = protocol.Encode(out length);
                this.m_CacheOutMemory.Write(bytes, 0, length);
                // The bytes are already copied into the output stream, so the message can go back
                // to the pool.
                ServerPool.Release(protocol);
                if (!m_IsSendProcess)
                    this.HandleSend();
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="length"></param>
        public void Send(byte[] packet, int length)
        {
            // This overload leaves the packet with the caller and copies length bytes from its
            // start.
            if (!IsUse)
            {
                return;
            }
            lock (this.m_CacheOutMemory)
            {
                this.m_CacheOutMemory.Write(packet, 0, length);
                if (!m_IsSendProcess)
                    this.HandleSend();
            }
        }
        /// <summary>
        /// 异常的发送，将发送的缓存数据流透露到发送至socket上下文绑定的缓存数据结构体中
        /// </summary>
        private void HandleSend()
        {
            // Each Send reads the flag under the output stream's lock, so only one send is in
            // flight.
            m_IsSendProcess = true;
            lock (this.m_CacheOutMemory)
            {
                //报错，服务器没数据发送
                var cnt = (int)this.m_CacheOutMemory.Position;
                // Nothing queued ends the send loop and clears the flag, so the next Send starts a
                // new one.
                if (cnt == 0)
                {
                    this.m_IsSendProcess = false;
                    return;
                }
                try
                {
                    //缓存池复制
                    Buffer.BlockCopy(this.m_HandleBuffer, m_OffsetOut, this.SendArgs.Buffer, this.SendArgs.Offset, cnt);
                    //完成数据发送
                    this.SendArgs.SetBuffer(this.SendArgs.Offset, cnt);
                    // The bytes now live in the send slice, so new Sends can write over the output
                    // window from its start.
                    this.m_CacheOutMemory.Position = 0;
                    //socket绑定数据

                    if (!this.ClientSocket.SendAsync(this.SendArgs))
                    {
                        // Inline completion raises no Completed event, so the result is handled
                        // here.
                        OnProcessSend();
                    }
                }
                catch (Exception e)
                {
                    Disconnect(this, CloseClientCode.Unreachable, "无法发送数据->" + e);
                }
            }
        }
        /// <summary>
        ///异步发送
        /// </summary>
        private void OnProcessSend()
        {
            lock (this)
            {
                if (this.SendArgs.SocketError == SocketError.Success)
                {
                    this.HandleSend();
                }
                else
                {
                    this.Disconnect(this, CloseClientCode.Unreachable, "发送数据异常->" + this.SendArgs.SocketError);
                }
            }
        }
        /// <summary>
        /// 异步发送响应回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSendCompleted(object sender, SocketAsyncEventArgs e)
        {
            OnProcessSend();
        }
        #endregion

        #region 心跳检测
        /// <summary>
        /// 处理心跳
        /// </summary>
        /// <param name="ticks"></param>
        public void HandleHeartBeat(long ticks)
        {
            // Ticks are 100 ns, so heartBeatTime is 300,000,000; a peer whose last heartbeat is
            // more than 30 s older than ticks is disconnected.
            if (ticks - this.LastHeartBeatTicks > heartBeatTime)
            {
                Disconnect(this, CloseClientCode.MissHeartBeat, "心跳超时断开连接");
            }
        }
        #endregion

        #region 清理数据
        /// <summary>
        /// Resets parsing and sending state so the peer can serve a new connection; with no socket
        /// it changes nothing.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (this.ClientSocket == null)
                    return;
                this.RemoteIP = null;
                this.Account = null;
                m_IsReceiveProcess = false;
                m_IsSendProcess = false;
                m_CurInDataLength = 0;
                m_CacheInMemory.Position = 0;
                m_CacheOutMemory.Position = 0;
                if (this.ClientSocket == null)
                    return;
                this.ClientSocket.Close();
                this.ClientSocket = null;
            }
            catch (Exception ex)
            {
                Log.Error($"客户端关闭异常=>{ex}");
            }
        }
        #endregion

        #region 释放客户端对象，缓存流
        /// <summary>
        /// Closes the cache streams and both socket args; the peer cannot be used after this.
        /// </summary>
        public void Dispose()
        {
            m_CacheInReader.Close();
            m_CacheInReader = null;
            m_CacheInMemory.Close();
            m_CacheInMemory = null;
            this.m_CacheOutMemory.Close();
            this.m_CacheOutMemory = null;
            this.ReceiveArgs.Dispose();
            this.SendArgs.Dispose();
        }
        #endregion
    }
}
