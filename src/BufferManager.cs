/*
 * Carves one byte array into equal slices and hands them out by offset, either bound to a
 * SocketAsyncEventArgs or as a bare offset. New slices come from a moving index that grows by
 * BufferSize. Offsets given back through FreeBuffer go on a stack and are handed out again before
 * the index moves on. Every method that changes the index or the stack locks the stack, so the two
 * change together across threads.
 */
namespace NetServer
{
    using System;
    using System.Net.Sockets;
    using System.Collections.Generic;

    /// <summary>
    /// 缓存管理器, 为套接字异步连接对象提供接受缓存和发送缓存
    /// </summary>
    public class BufferManager
    {
        /// <summary>
        /// 总字节数
        /// </summary>
        int m_NumBytes;
        /// <summary>
        /// 缓存发送池释放下标
        /// </summary>
        Stack<int> m_freeIndexPool;
        /// <summary>
        /// 当前下标
        /// </summary>
        int m_CurrentIndex;
        /// <summary>
        /// 用于存放接受/发送缓存的字节数组
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// 单个缓存数据的长度
        /// </summary>
        public int BufferSize { get; private set; }
        /// <summary>
        /// totalBytes sizes the whole array and bufferSize each slice; the array is allocated here,
        /// once.
        /// </summary>
        public BufferManager(int totalBytes, int bufferSize)
        {
            m_NumBytes = totalBytes;
            m_CurrentIndex = 0;
            this.BufferSize = bufferSize;
            m_freeIndexPool = new Stack<int>();
            Buffer = new byte[m_NumBytes];

        }
        /// <summary>
        /// 分配可用接受缓存到SocketAsyncEventArgs对象中
        /// </summary>
        /// <param name="args">套接字异步连接事件回传对象</param>
        /// <returns>true =>分配成功; false =>分配失败</returns>
        public bool SetBuffer(SocketAsyncEventArgs args)
        {
            lock (m_freeIndexPool)
            {
                if (m_freeIndexPool.Count > 0)
                {
                    // The most recently freed slice is reused first, so the moving index only
                    // grows when no freed slice is left.
                    args.SetBuffer(Buffer, m_freeIndexPool.Pop(), BufferSize);
                }
                else
                {
                    // A slice fits while the index is at most totalBytes minus BufferSize; with 10
                    // bytes and size 4, offsets 0 and 4 succeed and offset 8 fails, since 6 < 8.
                    if ((m_NumBytes - BufferSize) < m_CurrentIndex)
                    {
                        return false;
                    }
                    args.SetBuffer(Buffer, m_CurrentIndex, BufferSize);
                    // Moves the index past the slice just bound, so the next caller gets the
                    // following slice.
                    m_CurrentIndex += BufferSize;
                }
                return true;
            }
        }
        /// <summary>
        /// 为套接字异步分配缓存
        /// </summary>
        /// <returns>返回可用内存下标</returns>
        public int GetBufferOffset()
        {
            lock (m_freeIndexPool)
            {
                if (m_freeIndexPool.Count > 0)
                {
                    return m_freeIndexPool.Pop();
                }
                else
                {
                    // Unlike SetBuffer, running out here throws instead of returning false.
                    int tempOffset = m_CurrentIndex; 
                    if ((m_NumBytes - BufferSize) < m_CurrentIndex)
                    {
                        throw new Exception("缓存管理器的下标溢出->" + m_CurrentIndex);
                    }
                    this.m_CurrentIndex += this.BufferSize;
                    return tempOffset;
                }
            }
        }
        /// <summary>
        /// 释放已经结束的socket异步连接的缓存，释放后允许重新分配
        /// </summary>
        /// <param name="args">套接字异步连接事件回传对象</param>
        public void FreeBuffer(SocketAsyncEventArgs args)
        {
            lock(m_freeIndexPool)
            {
                // The args' own offset goes back on the same stack that SetBuffer and
                // GetBufferOffset pop, so either method can reuse it.
                m_freeIndexPool.Push(args.Offset);
                // Detaches the args so they no longer point into the shared array.
                args.SetBuffer(null, 0, 0);
            }
        }
        /// <summary>
        /// 释放全部socket异步连接的缓存
        /// </summary>
        public void FreeAllBuffer()
        {
            lock (m_freeIndexPool)
            {
                // Drops the array as well as all offsets, so later allocations have no array to
                // point into.
                m_freeIndexPool.Clear();
                m_CurrentIndex = 0;
                this.Buffer = null;
            }
        }
    }
}
