/*
 * Stand-in for the Windows Runtime's Windows.Storage.Streams types that WindowsMedia.ReadArt
 * calls, which no served package provides here: a stream reference over bytes held in memory,
 * the stream it opens, and a DataReader that loads and copies those bytes.
 */
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
        int Read(byte[] buffer, int offset, int count);
    }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        IInputStream GetInputStreamAt(ulong position);
    }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStream> OpenReadAsync();
    }

    /// <summary>
    /// Refers to a picture held as bytes, such as a player's cover; each open reads a copy.
    /// </summary>
    public sealed class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        private readonly byte[] bytes;

        public RandomAccessStreamReference(byte[] bytes) { this.bytes = (byte[])bytes.Clone(); }

        public IAsyncOperation<IRandomAccessStream> OpenReadAsync()
        {
            return new FinishedOperation<IRandomAccessStream>(() => new MemoryRandomAccessStream(bytes));
        }

        private sealed class MemoryRandomAccessStream : IRandomAccessStream, IInputStream
        {
            private readonly MemoryStream memory;

            internal MemoryRandomAccessStream(byte[] bytes) { memory = new MemoryStream(bytes, false); }

            public ulong Size { get { return (ulong)memory.Length; } }

            public IInputStream GetInputStreamAt(ulong position)
            {
                memory.Position = (long)position;
                return this;
            }

            public int Read(byte[] buffer, int offset, int count) { return memory.Read(buffer, offset, count); }

            public void Dispose() { memory.Dispose(); }
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream input;
        private byte[] loaded = new byte[0];

        public DataReader(IInputStream inputStream) { input = inputStream; }

        /// <summary>
        /// Reads up to count bytes from the stream and gives how many were read.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return new FinishedOperation<uint>(() =>
            {
                var buffer = new byte[count];
                int total = 0, read;
                while (total < buffer.Length && (read = input.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                Array.Resize(ref buffer, total);
                loaded = buffer;
                return (uint)total;
            });
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > loaded.Length) throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
            Array.Copy(loaded, value, value.Length);
        }

        public void Dispose() { }
    }
}
