/*
 * Holds the protocol's fixed table of opcode descriptors. Each descriptor pairs an opcode with its
 * direction and delivery kind, and Ping and Pong also get an explicit unreliable channel. During
 * static initialization the array is indexed by each opcode's ushort value into a dictionary, so
 * lookups are hash-based instead of a scan. TryGet answers from that index without throwing, Get
 * wraps TryGet and throws for opcodes absent from the table, and All exposes the array in
 * declaration order. The index reads the array, so the two static fields must keep their textual
 * order.
 */
using System.Collections.Generic;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// The static fields are initialized before any member first uses them; if that initialization
    /// throws, for example on a duplicated opcode, every later access to the class fails with
    /// TypeInitializationException instead.
    /// </summary>
    public static class Opcodes
    {
        /// <summary>
        /// Returns the backing array typed as a read-only list, so entries come out in the table's
        /// declaration order, not sorted by opcode value, and no new collection is built on each
        /// access.
        /// </summary>
        public static IReadOnlyList<OpcodeInfo> All => AllInfos;

        /// <summary>
        /// Looks up by the opcode's numeric value; any Opcode value without a row in the table,
        /// including a number cast to Opcode that names no member, yields false, and this method
        /// itself never throws.
        /// </summary>
        public static bool TryGet(Opcode opcode, out OpcodeInfo info)
        {
            // The ushort cast must match the key conversion used in BuildIndex, otherwise every
            // lookup would miss even for registered opcodes.
            if (ByValue.TryGetValue((ushort)opcode, out OpcodeInfo found))
            {
                // The found descriptor is the same instance stored in AllInfos, so All and TryGet
                // hand out identical references rather than copies.
                info = found;
                return true;
            }

            // On a miss the out parameter is null, so callers must test the return value before
            // touching info.
            info = null;
            return false;
        }

        /// <summary>
        /// Throwing counterpart of TryGet for callers that treat an unregistered opcode as an error
        /// rather than an expected case.
        /// </summary>
        public static OpcodeInfo Get(Opcode opcode)
        {
            // Example: Get(Opcode.Ping) returns the Ping row; a value cast from a number that has
            // no row makes TryGet return false and reaches the throw below.
            if (!TryGet(opcode, out OpcodeInfo info))
            {
                // The offending opcode is attached as the exception's ActualValue, so logs show
                // exactly which unregistered value arrived.
                throw new System.ArgumentOutOfRangeException(nameof(opcode), opcode, "Opcode absent de la table des opcodes.");
            }

            return info;
        }

        /// <summary>
        /// Runs once, from the ByValue initializer, turning the descriptor array into a dictionary
        /// keyed by each opcode's ushort value.
        /// </summary>
        static Dictionary<ushort, OpcodeInfo> BuildIndex()
        {
            // Capacity is presized to the table length so filling the dictionary never triggers a
            // resize.
            var index = new Dictionary<ushort, OpcodeInfo>(AllInfos.Length);
            foreach (OpcodeInfo info in AllInfos)
            {
                // Add, unlike the indexer, throws ArgumentException on a repeated key, so two rows
                // with the same opcode value break type initialization instead of letting the
                // later row silently replace the earlier one.
                index.Add((ushort)info.Opcode, info);
            }

            // After this returns the dictionary is only read; nothing in this class adds or
            // removes entries later, so the index and AllInfos stay in step.
            return index;
        }

        /// <summary>
        /// Descriptor table. Ping (client to server) and Pong (server to client) are the only
        /// unreliable rows and the only ones given a channel argument; every other row is
        /// ReliableOrdered and uses the constructor form without a channel. Apart from Ping, the
        /// client-to-server rows are exactly those whose names end in Request, and everything else
        /// flows server to client. A new opcode needs a row here, otherwise Get throws and TryGet
        /// returns false for it.
        /// </summary>
        static readonly OpcodeInfo[] AllInfos =
        {
            new OpcodeInfo(Opcode.Ping, MessageDirection.ClientToServer, DeliveryKind.Unreliable, NetChannels.Unreliable),
            new OpcodeInfo(Opcode.Pong, MessageDirection.ServerToClient, DeliveryKind.Unreliable, NetChannels.Unreliable),
            new OpcodeInfo(Opcode.HandshakeRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.HandshakeAccepted, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.HandshakeRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.WorldEntered, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.EntitySpawned, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.EntityDespawned, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MapChanged, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MoveRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.EntityPathStarted, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MoveRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightPlaceRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightReadyRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightMoveRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightCastRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightEndTurnRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightForfeitRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightStarted, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightEvents, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FightEnded, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MonsterGroupChanged, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MonsterGroupRemoved, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.EntityVitals, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ItemMoveRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ItemUseRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ItemDestroyRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.InventorySnapshot, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.LootReceived, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.InventoryRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.NpcTalkRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.DialogueChoiceRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.DialogueCloseRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.QuestTrackRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.DialogueNode, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.DialogueClosed, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.DialogueRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.QuestSnapshot, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.QuestEvent, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.QuestGuide, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyInviteRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyAnswerRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyLeaveRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyKickRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyInvited, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyUpdated, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PartyRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ChatSendRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ChatReportRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ChatMessage, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ChatRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ServiceOpenRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ShopBuyRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ShopSellRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.HealRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.CraftRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RespecRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.AuctionBrowseRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.AuctionListRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.AuctionBuyRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.AuctionCollectRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.StatAllocateRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.SpellVariantRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ServiceOpened, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ServiceRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.ServiceResult, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.AuctionListings, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.CharacterSheet, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.CharacterRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.GatherRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.GatherResult, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.MountRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.SpiralRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.SpiralState, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RhythmState, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.PuzzleState, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FriendRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.GuildRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FriendList, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.GuildState, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.GuildInvited, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.LinkRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.TradeRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.TradeInvited, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.TradeState, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.TradeClosed, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.TradeRejected, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FeedbackRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.FeedbackResult, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RenownRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RenownWearRequest, MessageDirection.ClientToServer, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RenownSheet, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
            new OpcodeInfo(Opcode.RenownBanner, MessageDirection.ServerToClient, DeliveryKind.ReliableOrdered),
        };

        /// <summary>
        /// Must stay declared after AllInfos: static field initializers run in textual order, so
        /// placing this above the array would make BuildIndex read a null AllInfos and throw during
        /// type initialization.
        /// </summary>
        static readonly Dictionary<ushort, OpcodeInfo> ByValue = BuildIndex();
    }
}
