/*
 * Gives each protocol message a fixed 16-bit identifier. Every value is written out explicitly, so
 * reordering or inserting members never shifts existing numbers. After the ping and handshake
 * values, the high byte names a feature group: 0x01 movement, 0x03 world, 0x04 fight, 0x05 items,
 * and so on up to 0x13 renown. Because the backing type is ushort, this scheme allows at most 256
 * groups of 256 codes.
 */
namespace MMO.Shared.Protocol {
    /// <summary>
    /// Identifiants stables de message. N'en réassignez jamais une valeur.
    /// </summary>
    public enum Opcode : ushort {
        /// <summary>
        /// Zero is the default of an uninitialised Opcode, so a zeroed field never matches a real
        /// message.
        /// </summary>
        Invalid = 0,

        Ping = 1,
        Pong = 2,

        /// <summary>
        /// Handshake codes are 16 to 18 (0x10 to 0x12) and still sit in high byte 0x00, apart from
        /// the feature groups.
        /// </summary>
        HandshakeRequest = 16,
        HandshakeAccepted = 17,
        HandshakeRejected = 18,

        /// <summary>
        /// The movement group numbers its request and both replies consecutively (0x0101 to
        /// 0x0103), unlike the later groups.
        /// </summary>
        MoveRequest = 0x0101,
        EntityPathStarted = 0x0102,
        MoveRejected = 0x0103,
        WorldEntered = 0x0301,
        EntitySpawned = 0x0302,
        EntityDespawned = 0x0303,
        MapChanged = 0x0304,

        /// <summary>
        /// From the fight group on, client requests take low bytes from 0x01 and server messages
        /// start at 0x11. Fight also uses 0x21 and 0x31 for monster groups and vitals.
        /// </summary>
        FightPlaceRequest = 0x0401,
        FightReadyRequest = 0x0402,
        FightMoveRequest = 0x0403,
        FightCastRequest = 0x0404,
        FightEndTurnRequest = 0x0405,
        FightForfeitRequest = 0x0406,
        FightStarted = 0x0411,
        FightEvents = 0x0412,
        FightRejected = 0x0413,
        FightEnded = 0x0414,
        MonsterGroupChanged = 0x0421,
        MonsterGroupRemoved = 0x0422,
        EntityVitals = 0x0431,
        ItemMoveRequest = 0x0501,
        ItemUseRequest = 0x0502,
        ItemDestroyRequest = 0x0503,
        InventorySnapshot = 0x0511,
        LootReceived = 0x0512,
        InventoryRejected = 0x0513,
        NpcTalkRequest = 0x0601,
        DialogueChoiceRequest = 0x0602,
        DialogueCloseRequest = 0x0603,
        QuestTrackRequest = 0x0604,
        DialogueNode = 0x0611,
        DialogueClosed = 0x0612,
        DialogueRejected = 0x0613,
        QuestSnapshot = 0x0621,
        QuestEvent = 0x0622,
        QuestGuide = 0x0623,
        PartyInviteRequest = 0x0701,
        PartyAnswerRequest = 0x0702,
        PartyLeaveRequest = 0x0703,
        PartyKickRequest = 0x0704,
        PartyInvited = 0x0711,
        PartyUpdated = 0x0712,
        PartyRejected = 0x0713,
        ChatSendRequest = 0x0801,
        ChatReportRequest = 0x0802,
        ChatMessage = 0x0811,
        ChatRejected = 0x0812,

        ServiceOpenRequest = 0x0901,
        ShopBuyRequest = 0x0902,
        ShopSellRequest = 0x0903,
        HealRequest = 0x0904,
        CraftRequest = 0x0905,
        RespecRequest = 0x0906,
        ServiceOpened = 0x0911,
        ServiceRejected = 0x0912,
        ServiceResult = 0x0913,
        AuctionBrowseRequest = 0x0A01,
        AuctionListRequest = 0x0A02,
        AuctionBuyRequest = 0x0A03,
        AuctionCollectRequest = 0x0A04,
        AuctionListings = 0x0A11,

        StatAllocateRequest = 0x0B01,
        SpellVariantRequest = 0x0B02,
        CharacterSheet = 0x0B11,
        CharacterRejected = 0x0B12,

        GatherRequest = 0x0C01,
        GatherResult = 0x0C11,
        /// <summary>
        /// Mount has only this client request in group 0x0D, matching the MountRequest class.
        /// </summary>
        MountRequest = 0x0D01,

        SpiralRequest = 0x0E01,
        SpiralState = 0x0E11,
        RhythmState = 0x0E12,

        /// <summary>
        /// Group 0x0F holds only the server-sent PuzzleState, at 0x0F11.
        /// </summary>
        PuzzleState = 0x0F11,

        FriendRequest = 0x1001,
        GuildRequest = 0x1002,
        FriendList = 0x1011,
        GuildState = 0x1012,
        GuildInvited = 0x1013,
        LinkRejected = 0x1014,

        TradeRequest = 0x1101,
        TradeInvited = 0x1111,
        TradeState = 0x1112,
        TradeClosed = 0x1113,
        TradeRejected = 0x1114,
        FeedbackRequest = 0x1201,
        FeedbackResult = 0x1211,

        RenownRequest = 0x1301,
        RenownWearRequest = 0x1302,
        RenownSheet = 0x1311,
        RenownBanner = 0x1312,
    }
}
