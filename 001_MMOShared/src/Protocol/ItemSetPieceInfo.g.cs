using MemoryPack;
using MemoryPack.Formatters;
using MemoryPack.Internal;
using System.Buffers;

#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8604
#pragma warning disable CS8631

#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8604
#pragma warning restore CS8631



namespace MMO.Shared.Protocol
{
    partial class ItemSetPieceInfo : IMemoryPackable<ItemSetPieceInfo>, IMemoryPackFormatterRegister
    {
        static ItemSetPieceInfo()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetPieceInfo>())
            {
                MemoryPackFormatterProvider.Register(new ItemSetPieceInfoFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetPieceInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemSetPieceInfo>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetPieceInfo? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteObjectHeader(2);
            writer.WriteString(value.Name);
            writer.WriteUnmanaged(value.Worn);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetPieceInfo? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 2)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(ItemSetPieceInfo), 2, count);
                return;
            }

            string name;
            bool worn;

            if (value == null)
            {
                name = null;
                worn = false;
            }
            else
            {
                name = value.Name;
                worn = value.Worn;
            }

            if (count > 0) name = reader.ReadString();
            if (count > 1) reader.ReadUnmanaged(out worn);

            if (value == null)
            {
                value = new ItemSetPieceInfo { Name = name, Worn = worn };
            }
            else
            {
                value.Name = name;
                value.Worn = worn;
            }
        }

        [Preserve]
        sealed class ItemSetPieceInfoFormatter : MemoryPackFormatter<ItemSetPieceInfo>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetPieceInfo? value)
                => ItemSetPieceInfo.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetPieceInfo? value)
                => ItemSetPieceInfo.Deserialize(ref reader, ref value);
        }
    }
}
