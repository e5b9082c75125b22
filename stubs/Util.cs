// Stand-in for the maker's utility library, which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Calbevex.Software.Cdnlib.Protocol;
using Calbevex.Software.Cdnlib.Util.Delegates;

namespace Calbevex.Software.Cdnlib
{
    public class ThreadBlockStoppedException : Exception
    {
    }
}

namespace Calbevex.Software.Cdnlib.Protocol
{
    public class ProtocolConnClosedException : Exception
    {
    }
}

namespace Calbevex.Software.Cdnlib.Util.Delegates
{
    public delegate bool IsTrue();
}

namespace Calbevex.Software.Cdnlib.Util
{
    public static class Transform
    {
        // four bytes in network order
        public static int ToInt(byte[] bytes, int offset)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, offset));
        }
    }

    public static class Algorithm
    {
        // stable: equal items keep their order
        public static void InsertSort<T>(IList<T> list) where T : IComparable<T>
        {
            for (int i = 1; i < list.Count; i++)
            {
                T item = list[i];
                int j = i - 1;

                for (; j >= 0 && list[j].CompareTo(item) > 0; j--)
                {
                    list[j + 1] = list[j];
                }

                list[j + 1] = item;
            }
        }
    }
}

namespace Calbevex.Software.Cdnlib.IO
{
    public class TelviniaBinaryWriter : BinaryWriter
    {
        public TelviniaBinaryWriter(Stream stream) : base(stream)
        {
        }
    }
}

namespace Calbevex.Software.Cdnlib.Net
{
    public class TelviniaNetworkReader : IDisposable
    {
        private readonly Socket _socket;

        public TelviniaNetworkReader(Socket socket)
        {
            _socket = socket;
            StopCheckInterval = 1000;
        }

        public IsTrue IsStopped { get; set; }

        public int StopCheckInterval { get; set; }

        public byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        public byte[] ReadBytes(int count)
        {
            return Receive(_socket, count, IsStopped, StopCheckInterval, -1);
        }

        public void Dispose()
        {
            _socket.Close();
        }

        // Blocks until count bytes have come. Asks isStopped every stopCheckInterval ms while
        // nothing comes; timeout (ms, -1 for none) bounds the whole wait.
        internal static byte[] Receive(Socket socket, int count, IsTrue isStopped, int stopCheckInterval, int timeout)
        {
            byte[] buffer = new byte[count];
            int received = 0;
            int waited = 0;

            while (received < count)
            {
                int wait = timeout < 0 ? stopCheckInterval : Math.Min(stopCheckInterval, timeout - waited);

                if (!socket.Poll(wait * 1000, SelectMode.SelectRead))
                {
                    waited += wait;

                    if (isStopped != null && isStopped())
                    {
                        throw new ThreadBlockStoppedException();
                    }

                    if (timeout >= 0 && waited >= timeout)
                    {
                        throw new TimeoutException();
                    }

                    continue;
                }

                int n = socket.Receive(buffer, received, count - received, SocketFlags.None);

                if (n == 0)
                {
                    throw new ProtocolConnClosedException();
                }

                received += n;
            }

            return buffer;
        }
    }
}
