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
    partial class ItemSetTierInfo : IMemoryPackable<ItemSetTierInfo>, IMemoryPackFormatterRegister
    {
        static ItemSetTierInfo()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetTierInfo>())
            {
                MemoryPackFormatterProvider.Register(new ItemSetTierInfoFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetTierInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemSetTierInfo>());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemStatValue[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemStatValue>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetTierInfo? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteUnmanagedWithObjectHeader(2, value.Pieces);
            writer.WritePackableArray(value.Stats);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetTierInfo? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 2)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(ItemSetTierInfo), 2, count);
                return;
            }

            byte pieces;
            ItemStatValue[] stats;

            if (value == null)
            {
                pieces = 0;
                stats = null;
            }
            else
            {
                pieces = value.Pieces;
                stats = value.Stats;
            }

            if (count > 0) reader.ReadUnmanaged(out pieces);
            if (count > 1) reader.ReadPackableArray(ref stats);

            if (value == null)
            {
                value = new ItemSetTierInfo { Pieces = pieces, Stats = stats };
            }
            else
            {
                value.Pieces = pieces;
                value.Stats = stats;
            }
        }

        [Preserve]
        sealed class ItemSetTierInfoFormatter : MemoryPackFormatter<ItemSetTierInfo>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetTierInfo? value)
                => ItemSetTierInfo.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetTierInfo? value)
                => ItemSetTierInfo.Deserialize(ref reader, ref value);
        }
    }
}
