// Stand-in for the maker's trace protocol library, which can't be had here.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calbevex.Software.Cdnlib.Net;
using Calbevex.Software.Cdnlib.Util;
using Calbevex.Software.Cdnlib.Util.Delegates;

namespace Calbevex.EDL
{
    public enum ComponentId
    {
        TraceServer
    }
}

namespace Calbevex.EDL.Trace
{
    public enum TelviniaTraceCommand : byte
    {
        TraceRequestCommand = 1,
        TraceFileCopyRequestCommand = 2,
        TraceFileCopyResponseCommand = 3
    }

    public enum TelviniaTraceLevel
    {
        ErrorLevel
    }

    public abstract class TelviniaTraceMessage
    {
        protected TelviniaTraceMessage(TelviniaTraceCommand command)
        {
            Command = command;
        }

        public TelviniaTraceCommand Command { get; private set; }

        internal abstract void WritePayload(BinaryWriter writer);
    }

    // A trace, stamped with the time it was made; sensitiveData must not reach the trace file.
    public class TelviniaTraceRequest : TelviniaTraceMessage, IComparable<TelviniaTraceRequest>
    {
        private readonly TelviniaTraceLevel _level;
        private readonly ComponentId _component;
        private readonly string _message;
        private readonly Encoding _encoding;
        private readonly string _sensitiveData;
        private readonly DateTime _time;

        public TelviniaTraceRequest(TelviniaTraceLevel level, ComponentId component, string message, Encoding encoding, string sensitiveData)
            : this(level, component, message, encoding, sensitiveData, DateTime.Now)
        {
        }

        private TelviniaTraceRequest(TelviniaTraceLevel level, ComponentId component, string message, Encoding encoding, string sensitiveData, DateTime time)
            : base(TelviniaTraceCommand.TraceRequestCommand)
        {
            _level = level;
            _component = component;
            _message = message;
            _encoding = encoding;
            _sensitiveData = sensitiveData ?? "";
            _time = time;
        }

        public bool NeedsStripping
        {
            get { return _sensitiveData.Length > 0; }
        }

        public TelviniaTraceRequest StripSensitiveData()
        {
            return new TelviniaTraceRequest(_level, _component, _message, _encoding, "", _time);
        }

        public int CompareTo(TelviniaTraceRequest other)
        {
            return _time.CompareTo(other._time);
        }

        internal override void WritePayload(BinaryWriter writer)
        {
            writer.Write(_encoding.CodePage);
            writer.Write((byte) _level);
            writer.Write((int) _component);
            writer.Write(_time.ToBinary());
            WriteText(writer, _message);
            WriteText(writer, _sensitiveData);
        }

        internal static TelviniaTraceRequest ReadPayload(BinaryReader reader)
        {
            Encoding encoding = Encoding.GetEncoding(reader.ReadInt32());
            TelviniaTraceLevel level = (TelviniaTraceLevel) reader.ReadByte();
            ComponentId component = (ComponentId) reader.ReadInt32();
            DateTime time = DateTime.FromBinary(reader.ReadInt64());
            string message = encoding.GetString(reader.ReadBytes(reader.ReadInt32()));
            return new TelviniaTraceRequest(level, component, message, encoding, encoding.GetString(reader.ReadBytes(reader.ReadInt32())), time);
        }

        private void WriteText(BinaryWriter writer, string text)
        {
            byte[] bytes = _encoding.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    public class TelviniaTraceFileCopyRequest : TelviniaTraceMessage
    {
        public TelviniaTraceFileCopyRequest(string fileSavePath) : base(TelviniaTraceCommand.TraceFileCopyRequestCommand)
        {
            FileSavePath = fileSavePath;
        }

        public string FileSavePath { get; private set; }

        internal override void WritePayload(BinaryWriter writer)
        {
            writer.Write(FileSavePath);
        }
    }

    public class TelviniaTraceFileCopyResponse : TelviniaTraceMessage
    {
        public TelviniaTraceFileCopyResponse(bool copied) : base(TelviniaTraceCommand.TraceFileCopyResponseCommand)
        {
            Copied = copied;
        }

        public bool Copied { get; private set; }

        internal override void WritePayload(BinaryWriter writer)
        {
            writer.Write(Copied);
        }
    }

    // A frame: the command byte, the payload's length (four bytes in network order), the payload.
    public class TelviniaTraceProtocol
    {
        public static readonly TelviniaTraceProtocol Protocol = new TelviniaTraceProtocol();

        private TelviniaTraceProtocol()
        {
        }

        public byte[] Serialize(TelviniaTraceMessage message)
        {
            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload);
            message.WritePayload(writer);
            writer.Flush();

            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte) message.Command);
            frame.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) payload.Length)), 0, 4);
            payload.WriteTo(frame);
            return frame.ToArray();
        }

        public TelviniaTraceMessage Deserialize(byte[] frame)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(frame, 5, frame.Length - 5));

            switch ((TelviniaTraceCommand) frame[0])
            {
                case TelviniaTraceCommand.TraceRequestCommand:
                    return TelviniaTraceRequest.ReadPayload(reader);
                case TelviniaTraceCommand.TraceFileCopyRequestCommand:
                    return new TelviniaTraceFileCopyRequest(reader.ReadString());
                case TelviniaTraceCommand.TraceFileCopyResponseCommand:
                    return new TelviniaTraceFileCopyResponse(reader.ReadBoolean());
                default:
                    throw new InvalidDataException("Unknown trace command " + frame[0]);
            }
        }
    }

    public class TelviniaTraceProtocolConnection
    {
        // as large as the service's default trace file
        private const int MaxPayloadLength = 104857600;

        private readonly Socket _socket;
        private readonly IsTrue _isStopped;
        private readonly int _stopCheckInterval;

        public TelviniaTraceProtocolConnection(Socket socket, IsTrue isStopped, int stopCheckInterval, int messageReceiveTimeout)
        {
            _socket = socket;
            _isStopped = isStopped;
            _stopCheckInterval = stopCheckInterval;
            MessageStartTimeout = -1;
            MessageReceiveTimeout = messageReceiveTimeout;
        }

        // ms to wait for a frame to begin, -1 without end
        public int MessageStartTimeout { get; set; }

        // ms to wait for each further part of a begun frame
        public int MessageReceiveTimeout { get; set; }

        public TelviniaTraceMessage Read()
        {
            byte[] command = this.Receive(1, MessageStartTimeout);
            byte[] length = this.Receive(4, MessageReceiveTimeout);
            int count = Transform.ToInt(length, 0);

            if (count < 0 || count > MaxPayloadLength)
            {
                throw new InvalidDataException("A message announced a length of " + count + " bytes");
            }

            byte[] payload = this.Receive(count, MessageReceiveTimeout);

            byte[] frame = new byte[5 + payload.Length];
            frame[0] = command[0];
            length.CopyTo(frame, 1);
            payload.CopyTo(frame, 5);
            return TelviniaTraceProtocol.Protocol.Deserialize(frame);
        }

        public void Write(TelviniaTraceMessage message)
        {
            _socket.Send(TelviniaTraceProtocol.Protocol.Serialize(message));
        }

        private byte[] Receive(int count, int timeout)
        {
            return TelviniaNetworkReader.Receive(_socket, count, _isStopped, _stopCheckInterval, timeout);
        }
    }
}
