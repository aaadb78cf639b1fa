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
    partial class LootItemInfo : IMemoryPackable<LootItemInfo>, IMemoryPackFormatterRegister
    {
        static LootItemInfo()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<LootItemInfo>())
            {
                MemoryPackFormatterProvider.Register(new LootItemInfoFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<LootItemInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<LootItemInfo>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref LootItemInfo? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteUnmanagedWithObjectHeader(4, value.TemplateId);
            writer.WriteString(value.Name);
            writer.WriteUnmanaged(value.Quantity, value.Rarity);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref LootItemInfo? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 4)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(LootItemInfo), 4, count);
                return;
            }

            int templateId;
            string name;
            int quantity;
            byte rarity;

            if (value == null)
            {
                templateId = 0;
                name = null;
                quantity = 0;
                rarity = 0;
            }
            else
            {
                templateId = value.TemplateId;
                name = value.Name;
                quantity = value.Quantity;
                rarity = value.Rarity;
            }

            if (count > 0) reader.ReadUnmanaged(out templateId);
            if (count > 1) name = reader.ReadString();
            if (count > 2) reader.ReadUnmanaged(out quantity);
            if (count > 3) reader.ReadUnmanaged(out rarity);

            if (value == null)
            {
                value = new LootItemInfo { TemplateId = templateId, Name = name, Quantity = quantity, Rarity = rarity };
            }
            else
            {
                value.TemplateId = templateId;
                value.Name = name;
                value.Quantity = quantity;
                value.Rarity = rarity;
            }
        }

        [Preserve]
        sealed class LootItemInfoFormatter : MemoryPackFormatter<LootItemInfo>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref LootItemInfo? value)
                => LootItemInfo.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref LootItemInfo? value)
                => LootItemInfo.Deserialize(ref reader, ref value);
        }
    }
}
