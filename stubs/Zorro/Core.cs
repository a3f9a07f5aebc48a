// Plain stand-in for the game (not the real thing): its core library's asset singletons and byte serialization.
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A one-of-a-kind asset (a database); the host sets <see cref="Instance"/>.</summary>
    public class SingletonAsset<T> where T : class
    {
        public static T Instance { get; set; }
    }
}

namespace Zorro.Core.Serizalization
{
    /// <summary>Writes values as little-endian bytes.</summary>
    public class BinarySerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public BinarySerializer()
        {
            writer = new BinaryWriter(stream);
        }

        public void WriteInt(int value) => writer.Write(value);

        public void WriteFloat3(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        /// <summary>The bytes written so far.</summary>
        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Reads back what a <see cref="BinarySerializer"/> wrote, in the same order.</summary>
    public class BinaryDeserializer
    {
        private readonly BinaryReader reader;

        public BinaryDeserializer(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data));
        }

        public int ReadInt() => reader.ReadInt32();

        public Vector3 ReadFloat3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
