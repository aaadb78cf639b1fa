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
    partial class LootReceived : IMemoryPackable<LootReceived>, IMemoryPackFormatterRegister
    {
        static LootReceived()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<LootReceived>())
            {
                MemoryPackFormatterProvider.Register(new LootReceivedFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<LootReceived[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<LootReceived>());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<LootItemInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<LootItemInfo>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref LootReceived? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteUnmanagedWithObjectHeader(4, value.FightId, value.Flouz);
            writer.WritePackableArray(value.Items);
            writer.WriteUnmanaged(value.Lost);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref LootReceived? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 4)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(LootReceived), 4, count);
                return;
            }

            int fightId;
            long flouz;
            LootItemInfo[] items;
            int lost;

            if (value == null)
            {
                fightId = 0;
                flouz = 0;
                items = null;
                lost = 0;
            }
            else
            {
                fightId = value.FightId;
                flouz = value.Flouz;
                items = value.Items;
                lost = value.Lost;
            }

            if (count > 0) reader.ReadUnmanaged(out fightId);
            if (count > 1) reader.ReadUnmanaged(out flouz);
            if (count > 2) reader.ReadPackableArray(ref items);
            if (count > 3) reader.ReadUnmanaged(out lost);

            if (value == null)
            {
                value = new LootReceived { FightId = fightId, Flouz = flouz, Items = items, Lost = lost };
            }
            else
            {
                value.FightId = fightId;
                value.Flouz = flouz;
                value.Items = items;
                value.Lost = lost;
            }
        }

        [Preserve]
        sealed class LootReceivedFormatter : MemoryPackFormatter<LootReceived>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref LootReceived? value)
                => LootReceived.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref LootReceived? value)
                => LootReceived.Deserialize(ref reader, ref value);
        }
    }
}
