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
    partial class InventorySnapshot : IMemoryPackable<InventorySnapshot>, IMemoryPackFormatterRegister
    {
        static InventorySnapshot()
        {
            RegisterFormatter();
        }

        [Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<InventorySnapshot>())
            {
                MemoryPackFormatterProvider.Register(new InventorySnapshotFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<InventorySnapshot[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<InventorySnapshot>());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<InventoryItemInfo[]>())
            {
                MemoryPackFormatterProvider.Register(new ArrayFormatter<InventoryItemInfo>());
            }
        }

        [Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref InventorySnapshot? value)
            where TBufferWriter : class, IBufferWriter<byte>
        {
            if (value == null)
            {
                writer.WriteNullObjectHeader();
                return;
            }

            writer.WriteUnmanagedWithObjectHeader(3, value.Flouz, value.BagSize);
            writer.WritePackableArray(value.Items);
        }

        [Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref InventorySnapshot? value)
        {
            if (!reader.TryReadObjectHeader(out var count))
            {
                value = null;
                return;
            }

            if (count > 3)
            {
                MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(InventorySnapshot), 3, count);
                return;
            }

            long flouz;
            short bagSize;
            InventoryItemInfo[] items;

            if (value == null)
            {
                flouz = 0;
                bagSize = 0;
                items = null;
            }
            else
            {
                flouz = value.Flouz;
                bagSize = value.BagSize;
                items = value.Items;
            }

            if (count > 0) reader.ReadUnmanaged(out flouz);
            if (count > 1) reader.ReadUnmanaged(out bagSize);
            if (count > 2) reader.ReadPackableArray(ref items);

            if (value == null)
            {
                value = new InventorySnapshot { Flouz = flouz, BagSize = bagSize, Items = items };
            }
            else
            {
                value.Flouz = flouz;
                value.BagSize = bagSize;
                value.Items = items;
            }
        }

        [Preserve]
        sealed class InventorySnapshotFormatter : MemoryPackFormatter<InventorySnapshot>
        {
            [Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref InventorySnapshot? value)
                => InventorySnapshot.Serialize(ref writer, ref value);

            [Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref InventorySnapshot? value)
                => InventorySnapshot.Deserialize(ref reader, ref value);
        }
    }
}
