using MemoryPack;
using MMO.Shared.Net;

namespace MMO.Shared.Protocol {
    public enum MessageDirection : byte {
        ClientToServer = 1,
        ServerToClient = 2,
    }

    /// <summary>
    /// Causes refusées pendant la vérification du ticket et l'entrée en jeu.
    /// </summary>
    public enum HandshakeRejectReason : byte {
        /// <summary>
        /// Sent as a byte during the handshake; values stay fixed so client and server of different
        /// builds still agree.
        /// </summary>
        None = 0,
        ProtocolMismatch = 1,
        InvalidTicket = 2,
        TicketExpired = 3,
        TicketAlreadyUsed = 4,
        WrongZone = 5,
        AccountAlreadyInGame = 6,
        HandshakeTimeout = 7,
        ServerError = 8,
        CharacterNotFound = 9,
        GameDataMismatch = 10,
    }
}
