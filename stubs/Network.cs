// Stand-in for Unity's networking: the server flag, network identities, asset ids and byte writers and readers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public struct NetworkHash128
    {
        private byte[] _bytes;

        public static NetworkHash128 Parse(string text)
        {
            var bytes = new byte[16];
            for (int i = 0; i < bytes.Length && 2 * i + 1 < text.Length; i++) bytes[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            return new NetworkHash128 { _bytes = bytes };
        }

        public override string ToString() => _bytes == null ? "" : BitConverter.ToString(_bytes).Replace("-", "").ToLowerInvariant();
    }

    public class NetworkIdentity : Component
    {
        private NetworkHash128 m_AssetId;

        public NetworkHash128 assetId => m_AssetId;
        /// <summary>
        /// Settable from any code in this stub. In Unity hasAuthority is read-only and set by the
        /// networking system.
        /// </summary>
        public bool hasAuthority { get; set; }
    }

    public class NetworkWriter
    {
        private readonly List<byte> _buffer = new List<byte>();

        public void Write(byte value) => _buffer.Add(value);
        public byte[] ToArray() => _buffer.ToArray();
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public NetworkReader(byte[] buffer) => _buffer = buffer;

        public byte ReadByte()
        {
            if (_position >= _buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer");
            return _buffer[_position++];
        }
    }
}
