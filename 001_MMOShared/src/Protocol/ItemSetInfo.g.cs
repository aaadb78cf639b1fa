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
    partial class ItemSetInfo : IMemoryPackable<ItemSetInfo>, IMemoryPackFormatterRegister
    {
        static ItemSetInfo()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetInfo>())
            {
                MemoryPackFormatterProvider.Register(new ItemSetInfoFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemSetInfo>());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetPieceInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemSetPieceInfo>());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<ItemSetTierInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<ItemSetTierInfo>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetInfo? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteObjectHeader(5);
            writer.WriteString(value.Name);
            writer.WriteUnmanaged(value.Worn, value.Total);
            writer.WritePackableArray(value.Pieces);
            writer.WritePackableArray(value.Tiers);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetInfo? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 5)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(ItemSetInfo), 5, count);
                return;
            }

            string name;
            byte worn;
            byte total;
            ItemSetPieceInfo[] pieces;
            ItemSetTierInfo[] tiers;

            if (value == null)
            {
                name = null;
                worn = 0;
                total = 0;
                pieces = null;
                tiers = null;
            }
            else
            {
                name = value.Name;
                worn = value.Worn;
                total = value.Total;
                pieces = value.Pieces;
                tiers = value.Tiers;
            }

            if (count > 0) name = reader.ReadString();
            if (count > 1) reader.ReadUnmanaged(out worn);
            if (count > 2) reader.ReadUnmanaged(out total);
            if (count > 3) reader.ReadPackableArray(ref pieces);
            if (count > 4) reader.ReadPackableArray(ref tiers);

            if (value == null)
            {
                value = new ItemSetInfo { Name = name, Worn = worn, Total = total, Pieces = pieces, Tiers = tiers };
            }
            else
            {
                value.Name = name;
                value.Worn = worn;
                value.Total = total;
                value.Pieces = pieces;
                value.Tiers = tiers;
            }
        }

        [Preserve]
        sealed class ItemSetInfoFormatter : MemoryPackFormatter<ItemSetInfo>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref ItemSetInfo? value)
                => ItemSetInfo.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref ItemSetInfo? value)
                => ItemSetInfo.Deserialize(ref reader, ref value);
        }
    }
}
