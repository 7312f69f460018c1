/*
 * Runs a console echo server: Main builds the ServerPeer through OnServerCreate, starts it, then
 * pumps the peer's OnUpdate and the app's OnUpdate with a 10 ms sleep between passes until the
 * background Console.ReadLine thread ends. The peer is given four callbacks (open, connect, logout
 * and receive), and OnReceive answers each message with a new body holding the code and string it
 * read. Shutdown runs Close, OnServerClose, QuitServer and OnServerQuit in that order.
 */
namespace NetServer.Example
{
    using System;
    using System.Threading;
    using Protocol;

    /// <summary>
    /// An echo server: answers each message with the same code and string, until a line is entered.
    /// </summary>
    public class EchoServer : IAppCenter
    {
        private ServerPeer m_Server;

        public static void Main(string[] args)
        {
            // OnServerCreate must run before Start, because it is what assigns m_Server.
            EchoServer app = new EchoServer();
            app.OnServerCreate();
            // The port is the first argument, else 8888; a non-numeric argument makes int.Parse
            // throw before the server starts.
            app.m_Server.Start("EchoServer", args.Length > 0 ? int.Parse(args[0]) : 8888);
            // Ends when a line is entered or the input ends.
            Thread input = new Thread(() => Console.ReadLine()) { IsBackground = true };
            input.Start();
            while (input.IsAlive)
            {
                app.m_Server.OnUpdate();
                app.OnUpdate();
                Thread.Sleep(10);
            }
            app.m_Server.Close();
            app.OnServerClose();
            app.m_Server.QuitServer();
            app.OnServerQuit();
        }

        public void OnServerCreate()
        {
            // Only a successful open reaches OnServerOpen; a false from the open callback is
            // ignored.
            this.m_Server = new ServerPeer(opened =>
            {
                if (opened)
                    this.OnServerOpen();
            }, this.OnClientConnect, this.OnClientLogout, this.OnReceive);
        }

        public void OnServerOpen()
        {
            Log.Info("EchoServer is open");
        }

        public void OnClientConnect(ClientPeer client)
        {
            Log.Info($"Client connected: {client.ClientSocket?.RemoteEndPoint}");
        }

        public void OnReceive(ClientPeer client, ProtocolBinary protocol)
        {
            // Each incoming body must begin with an int and then a string, or these reads throw;
            // the reply copies both, so a message 7, "hi" comes back as 7, "hi".
            int code = protocol.ReadInt();
            string text = protocol.ReadString();
            ProtocolBinary reply = ProtocolBinary.Create();
            reply.Write(code);
            reply.Write(text);
            client.Send(reply);
        }

        public void OnClientLogout(ClientPeer client)
        {
            Log.Info("Client left");
        }

        public void OnUpdate()
        {
        }

        public void OnServerClose()
        {
            Log.Info("EchoServer is closed");
        }

        public void OnServerQuit()
        {
            Log.Info("EchoServer has quit");
        }
    }
}
