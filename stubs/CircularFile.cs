// Stand-in for the maker's circular file, which can't be had here.
using System;
using System.IO;

namespace Calbevex.Software.Cdnlib.IO
{
    public interface ICircularFile
    {
        string FilePath { get; }

        int MaxFileSize { get; }

        int EntryCount { get; }

        void Write(byte[] data);

        void Close();
    }

    // A file of fixed size: a header, then a ring of entries (a four-byte length, then the
    // entry's bytes). When the ring is full, the oldest entries give way to new ones.
    public class CircularFile : ICircularFile, IDisposable
    {
        private const int Magic = 0x43495243;
        private const int HeaderSize = 20;   // magic, file size, first entry, bytes used, entry count

        private readonly FileStream _stream;
        private int _first;
        private int _used;

        private CircularFile(string filePath, FileStream stream)
        {
            FilePath = filePath;
            _stream = stream;
        }

        public string FilePath { get; private set; }

        public int MaxFileSize { get; private set; }

        public int EntryCount { get; private set; }

        private int RingSize
        {
            get { return MaxFileSize - HeaderSize; }
        }

        public static CircularFile Create(string filePath, int fileSize, FileAccess access, bool exclusive)
        {
            if (fileSize < HeaderSize + 4)
            {
                throw new ArgumentOutOfRangeException("fileSize");
            }

            CircularFile file = new CircularFile(filePath, OpenStream(filePath, FileMode.CreateNew, access, exclusive));
            file.MaxFileSize = fileSize;
            file._stream.SetLength(fileSize);
            file.WriteHeader();
            return file;
        }

        public static CircularFile Open(string filePath, FileAccess access, bool exclusive)
        {
            CircularFile file = new CircularFile(filePath, OpenStream(filePath, FileMode.Open, access, exclusive));

            if (!file.ReadHeader())
            {
                file.Close();
                throw new InvalidDataException(filePath + " is not a circular file");
            }

            return file;
        }

        public static bool IsCircular(string filePath)
        {
            using (CircularFile file = new CircularFile(filePath, OpenStream(filePath, FileMode.Open, FileAccess.Read, false)))
            {
                return file.ReadHeader();
            }
        }

        public void Write(byte[] data)
        {
            int needed = 4 + data.Length;

            if (needed > RingSize)
            {
                throw new ArgumentException("The entry is larger than the file", "data");
            }

            while (RingSize - _used < needed)
            {
                int oldest = 4 + BitConverter.ToInt32(ReadRing(_first, 4), 0);
                _first = (_first + oldest) % RingSize;
                _used -= oldest;
                EntryCount--;
            }

            int end = (_first + _used) % RingSize;
            WriteRing(end, BitConverter.GetBytes(data.Length));
            WriteRing((end + 4) % RingSize, data);
            _used += needed;
            EntryCount++;
            WriteHeader();
        }

        public Iterator Read()
        {
            return new Iterator(this);
        }

        public void Close()
        {
            _stream.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private static FileStream OpenStream(string filePath, FileMode mode, FileAccess access, bool exclusive)
        {
            return new FileStream(filePath, mode, access, exclusive ? FileShare.None : FileShare.ReadWrite | FileShare.Delete);
        }

        private bool ReadHeader()
        {
            byte[] header = new byte[HeaderSize];
            _stream.Position = 0;

            if (_stream.Read(header, 0, HeaderSize) < HeaderSize || BitConverter.ToInt32(header, 0) != Magic)
            {
                return false;
            }

            MaxFileSize = BitConverter.ToInt32(header, 4);
            _first = BitConverter.ToInt32(header, 8);
            _used = BitConverter.ToInt32(header, 12);
            EntryCount = BitConverter.ToInt32(header, 16);

            return MaxFileSize == _stream.Length && RingSize >= 4 &&
                   _first >= 0 && _first < RingSize && _used >= 0 && _used <= RingSize && EntryCount >= 0;
        }

        private void WriteHeader()
        {
            byte[] header = new byte[HeaderSize];
            int[] fields = { Magic, MaxFileSize, _first, _used, EntryCount };

            for (int i = 0; i < fields.Length; i++)
            {
                BitConverter.GetBytes(fields[i]).CopyTo(header, 4 * i);
            }

            _stream.Position = 0;
            _stream.Write(header, 0, HeaderSize);
            _stream.Flush(true);
        }

        private byte[] ReadRing(int offset, int count)
        {
            byte[] data = new byte[count];
            int done = 0;

            while (done < count)
            {
                int pos = (offset + done) % RingSize;
                _stream.Position = HeaderSize + pos;
                int n = _stream.Read(data, done, Math.Min(count - done, RingSize - pos));

                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }

                done += n;
            }

            return data;
        }

        private void WriteRing(int offset, byte[] data)
        {
            int first = Math.Min(data.Length, RingSize - offset);
            _stream.Position = HeaderSize + offset;
            _stream.Write(data, 0, first);
            _stream.Position = HeaderSize;
            _stream.Write(data, first, data.Length - first);
        }

        // Walks the entries from the oldest; MoveNext throws on a damaged one.
        public class Iterator
        {
            private readonly CircularFile _file;
            private int _offset;
            private int _left;
            private int _entriesLeft;

            internal Iterator(CircularFile file)
            {
                _file = file;
                _offset = file._first;
                _left = file._used;
                _entriesLeft = file.EntryCount;
            }

            public byte[] Current { get; private set; }

            public bool MoveNext()
            {
                if (_entriesLeft == 0)
                {
                    if (_left != 0)
                    {
                        throw new InvalidDataException("Bytes beyond the last entry");
                    }

                    return false;
                }

                int length = _left < 4 ? -1 : BitConverter.ToInt32(_file.ReadRing(_offset, 4), 0);

                if (length < 0 || 4 + length > _left)
                {
                    throw new InvalidDataException("Damaged entry");
                }

                Current = _file.ReadRing((_offset + 4) % _file.RingSize, length);
                _offset = (_offset + 4 + length) % _file.RingSize;
                _left -= 4 + length;
                _entriesLeft--;
                return true;
            }
        }
    }
}
