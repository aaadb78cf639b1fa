using System;
using System.Collections.Generic;
using System.Linq;
using MemoryPack;
using MMO.Shared.Protocol;

namespace MMO.Shared.Net;

/// <summary>
/// Distribue un paquet (enveloppe d'en-tête + charge MemoryPack) vers le gestionnaire
/// associé à son opcode. Chaque côté (client, serveur) instancie le sien, paramétré par son
/// contexte de gestionnaire (<typeparamref name="TContext"/>) : la connexion nue côté client, la
/// connexion et l'instance de jeu côté serveur.
///
/// <para>Le dispatcher ignore complètement l'objet de <typeparamref name="TContext"/> (aucune
/// dépendance Kestrel/MemoryStream/Task/AppState), ce qui le rend testable sans réseau ni
/// infrastructure de serveur.</para>
///
/// <para>Les paquets mal formés ne doivent jamais faire tomber le traitement de la connexion :
/// <see cref="Dispatch"/> renvoie un <see cref="DispatchResult"/> que l'appelant ignore, journalise
/// ou traite, mais qui ne lève jamais d'exception pour une donnée douteuse réseau.</para>
/// </summary>
public sealed class MessageDispatcher<TContext>
{
    /// <summary>
    /// Keys are the raw u16 so lookups match the wire value even for numbers with no named Opcode
    /// member.
    /// </summary>
    private readonly Dictionary<ushort, Invoker> _invokers = new Dictionary<ushort, Invoker>();

    /// <summary>Nombre d'opcodes enregistrés.</summary>
    public int Count => _invokers.Count;

    /// <summary>Indique si un handler est enregistré pour <paramref name="opcode"/>.</summary>
    public bool IsRegistered(Opcode opcode) => _invokers.ContainsKey((ushort)opcode);

    /// <summary>Opcodes enregistrés, pour le diagnostic de démarrage.</summary>
    public IReadOnlyCollection<Opcode> RegisteredOpcodes => _invokers.Keys.Select(k => (Opcode)k).ToArray();

    /// <summary>
    /// Enregistre un handler pour <paramref name="opcode"/>. La désérialisation MemoryPack et le
    /// cast sont capturés dans un <see cref="Invoker"/> fermé, jamais de dispatch par réflexion.
    ///
    /// <para>Un opcode enregistré deux fois lève <see cref="InvalidOperationException"/> : c'est un
    /// bug de câblage des gestionnaires au démarrage, pas une donnée réseau.</para>
    /// </summary>
    public MessageDispatcher<TContext> Register<TMessage>(Opcode opcode, Action<TContext, TMessage> handler)
    {
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }
        if (opcode == Opcode.Invalid)
        {
            throw new ArgumentException("Opcode.Invalid ne peut pas être enregistré.", nameof(opcode));
        }
        // The type test is computed once at registration instead of on every packet.
        var isReferenceType = !typeof(TMessage).IsValueType;
        Invoker invoker = (TContext context, ReadOnlySpan<byte> payload) =>
        {
            TMessage message;
            try
            {
                // Any exception from deserialization is turned into Malformed, but exceptions
                // thrown by the handler itself are not caught and do reach the caller.
                message = MemoryPackSerializer.Deserialize<TMessage>(payload);
            }
            catch (Exception)
            {
                // Un paquet mal formé ou tronqué ne doit pas faire tomber le traitement de la
                // connexion : l'appelant reçoit un statut explicite et peut l'ignorer.
                return DispatchResult.Malformed;
            }
            // A payload that decodes to null for a reference type is rejected, so handlers never
            // receive a null message.
            if (isReferenceType && message == null)
            {
                return DispatchResult.Malformed;
            }
            handler(context, message);
            return DispatchResult.Handled;
        };
        // TryAdd keeps the first handler and fails on duplicates, so re-registration cannot
        // silently replace a handler.
        if (!_invokers.TryAdd((ushort)opcode, invoker))
        {
            throw new InvalidOperationException($"L'opcode {opcode} est déjà enregistré.");
        }
        // Returning this lets registrations be chained at startup.
        return this;
    }

    /// <summary>
    /// Distribue un paquet complet. Renvoie le statut ; <paramref name="opcode"/> vaut
    /// <see cref="Opcode.Invalid"/> si le paquet est plus court que l'en-tête.
    /// </summary>
    public DispatchResult Dispatch(TContext context, ReadOnlySpan<byte> packet, out Opcode opcode)
    {
        if (!Envelope.TryRead(packet, out opcode, out var payload))
        {
            return DispatchResult.TooShort;
        }
        // Opcode.Invalid is refused by Register, so a packet carrying it always ends up here as
        // UnknownOpcode.
        if (!_invokers.TryGetValue((ushort)opcode, out var invoker))
        {
            return DispatchResult.UnknownOpcode;
        }
        return invoker(context, payload);
    }

    private delegate DispatchResult Invoker(TContext context, ReadOnlySpan<byte> payload);
}
