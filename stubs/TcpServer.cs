// Stand-in for the maker's network library, which can't be had here.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Calbevex.Software.Cdnlib.Net
{
    public class TcpServerEventArgs : EventArgs
    {
        public TcpServerEventArgs(Socket connection)
        {
            Connection = connection;
        }

        public object Connection { get; private set; }
    }

    // Listens on an end point and raises ConnHandler on a thread of its own for each
    // accepted connection; the connection is closed when the handlers return.
    public class TcpServer
    {
        private readonly IPEndPoint _endPoint;
        private TcpListener _listener;
        private volatile bool _shutdown = true;

        public TcpServer(IPEndPoint endPoint)
        {
            _endPoint = endPoint;
        }

        public TcpServer(int port) : this(new IPEndPoint(IPAddress.Any, port))
        {
        }

        public event EventHandler<TcpServerEventArgs> ConnHandler;

        public bool IsShutdown
        {
            get { return _shutdown; }
        }

        public void Start()
        {
            _listener = new TcpListener(_endPoint);
            _listener.Start();
            _shutdown = false;
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _shutdown = true;

            if (_listener != null)
            {
                _listener.Stop();
            }
        }

        private void Accept()
        {
            while (!_shutdown)
            {
                Socket socket;

                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception)
                {
                    // Stop closed the listener
                    return;
                }

                new Thread(() => this.Handle(socket)) { IsBackground = true }.Start();
            }
        }

        private void Handle(Socket socket)
        {
            try
            {
                EventHandler<TcpServerEventArgs> handler = ConnHandler;

                if (handler != null)
                {
                    handler(this, new TcpServerEventArgs(socket));
                }
            }
            finally
            {
                socket.Close();
            }
        }
    }
}
