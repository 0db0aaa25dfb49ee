// Stand-in for Netcode for GameObjects' messaging: CustomMessagingManager (named messages),
// NetworkDelivery, and FastBufferWriter / FastBufferReader, which really serialise: unmanaged
// values (numbers, bools, enums, Vector3, Quaternion ...) byte for byte, strings and arrays with
// their length first. The Safe variants check for room and throw OverflowException.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored in this stub, here and in the other two send methods:
        /// the written bytes always go through NetworkManager.SendNamed. The library uses it to
        /// pick the transport channel.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.SendNamed(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in clientIds)
                manager.SendNamed(messageName, clientId, payload);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, new List<ulong>(manager.ConnectedClientsIds), messageStream, networkDelivery);

        /// <summary>Hands a received message to its handler; one with no handler is dropped.</summary>
        internal void Dispatch(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler))
                return;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            handler(sender, reader);
        }
    }

    /// <summary>The buffer behind a writer or reader; copies of the struct share it, as in the library.</summary>
    internal sealed class NetBuffer
    {
        internal byte[] Data;
        internal int Position;
        internal int Length;
        internal int MaxCapacity;
    }

    public struct FastBufferWriter : IDisposable
    {
        private NetBuffer buffer;

        /// <summary>
        /// The allocator is ignored here. The bytes live in a managed array, which TryBeginWrite
        /// doubles as needed up to MaxCapacity.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new NetBuffer { Data = new byte[size], MaxCapacity = Math.Max(size, maxSize) };
        }

        public int Length => buffer.Position;

        public void Dispose() => buffer = null;

        /// <summary>Makes room for the bytes, growing up to MaxCapacity; false if they don't fit.</summary>
        public bool TryBeginWrite(int bytes)
        {
            int needed = buffer.Position + bytes;
            if (needed > buffer.MaxCapacity)
                return false;
            if (needed > buffer.Data.Length)
                Array.Resize(ref buffer.Data, Math.Min(buffer.MaxCapacity, Math.Max(needed, buffer.Data.Length * 2)));
            return true;
        }

        public byte[] ToArray()
        {
            var bytes = new byte[Length];
            Array.Copy(buffer.Data, bytes, bytes.Length);
            return bytes;
        }

        private void Room(int bytes)
        {
            if (!TryBeginWrite(bytes))
                throw new OverflowException("Writing past the end of the buffer");
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Room(Unsafe.SizeOf<T>());
            WriteValue(in value);
        }

        /// <summary>
        /// In the library, WriteValue expects TryBeginWrite to have reserved the bytes first. This
        /// stub reserves room itself, growing the array, and throws OverflowException only once
        /// MaxCapacity would be passed.
        /// </summary>
        public void WriteValue<T>(in T value) where T : unmanaged
        {
            Room(Unsafe.SizeOf<T>());
            Unsafe.WriteUnaligned(ref buffer.Data[buffer.Position], value);
            buffer.Position += Unsafe.SizeOf<T>();
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            Room(sizeof(int) + value.Length * Unsafe.SizeOf<T>());
            WriteValue(value.Length);
            foreach (var item in value)
                WriteValue(in item);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Room(sizeof(int) + s.Length * (oneByteChars ? 1 : 2));
            WriteValue(s.Length);
            foreach (char c in s)
            {
                if (oneByteChars)
                    WriteValue((byte)c);
                else
                    WriteValue(c);
            }
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private NetBuffer buffer;

        /// <summary>
        /// The copy allocator is ignored here: the chosen bytes are always copied into a new
        /// managed array.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0)
                length = buffer.Length - offset;
            var data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            this.buffer = new NetBuffer { Data = data, Length = length, MaxCapacity = length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset)
        {
        }

        public int Length => buffer.Length;

        public void Dispose() => buffer = null;

        /// <summary>True when that many bytes are left to read.</summary>
        public bool TryBeginRead(int bytes) => buffer.Position + bytes <= buffer.Length;

        private void Left(int bytes)
        {
            if (bytes < 0 || !TryBeginRead(bytes))
                throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Left(Unsafe.SizeOf<T>());
            ReadValue(out value);
        }

        /// <summary>
        /// In the library, ReadValue expects TryBeginRead to have been called first. This stub
        /// checks the remaining length itself and throws OverflowException when too few bytes are
        /// left.
        /// </summary>
        public void ReadValue<T>(out T value) where T : unmanaged
        {
            Left(Unsafe.SizeOf<T>());
            value = Unsafe.ReadUnaligned<T>(ref buffer.Data[buffer.Position]);
            buffer.Position += Unsafe.SizeOf<T>();
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int count);
            Left(count * Unsafe.SizeOf<T>());
            value = new T[count];
            for (int i = 0; i < count; i++)
                ReadValue(out value[i]);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int count);
            Left(count * (oneByteChars ? 1 : 2));
            var text = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                if (oneByteChars)
                {
                    ReadValue(out byte b);
                    text.Append((char)b);
                }
                else
                {
                    ReadValue(out char c);
                    text.Append(c);
                }
            }
            s = text.ToString();
        }
    }
}
