/*
 * Defines the closed set of monster archetype keys and maps each one to a French display name and
 * a short hint shown before a fight. IsKnown checks membership in the same array that Keys
 * exposes, and Name and Hint return an empty string for any key outside the set, including null.
 */
using System;
using System.Collections.Generic;

namespace MMO.Shared.Combat {
    /// <summary>
    /// Archétypes tactiques fermés du socle.
    /// </summary>
    public static class MonsterArchetypes {
        public const string Trapper = "trapper";
        public const string Shielder = "shielder";
        public const string Amplifier = "amplifier";
        public const string Kamikaze = "kamikaze";
        public const string Healer = "healer";

        /// <summary>
        /// Single array behind both Keys and IsKnown. A new archetype also needs its own arms in
        /// the Name and Hint switches, or those return an empty string for it.
        /// </summary>
        private static readonly string[] AllKeys = { Trapper, Shielder, Amplifier, Kamikaze, Healer };

        public static IReadOnlyList<string> Keys => AllKeys;

        /// <summary>
        /// Exact, case-sensitive string match. Null returns false instead of being searched.
        /// </summary>
        public static bool IsKnown(string key) => key != null && Array.IndexOf(AllKeys, key) >= 0;

        /// <summary>
        /// A null or unknown key falls through to the discard arm and yields an empty string.
        /// </summary>
        public static string Name(string key) => key switch {
            Trapper => "Piégeur",
            Shielder => "Protecteur",
            Amplifier => "Amplificateur",
            Kamikaze => "Kamikaze",
            Healer => "Soigneur",
            _ => string.Empty,
        };

        /// <summary>
        /// Indication courte affichée en formation : l'archétype doit rester lisible avant le combat.
        /// </summary>
        public static string Hint(string key) => key switch {
            Trapper => "pose des pièges au sol. Ne finis pas ton tour dessus ; ils disparaissent s'il tombe.",
            Shielder => "protège ses alliés par des boucliers ou une réduction de dégâts. À frapper avant les autres.",
            Amplifier => "augmente les dégâts de ses alliés. Le faire taire avant qu'ils ne frappent.",
            Kamikaze => "affaibli, il fonce et explose. Achève-le de loin ou entrave-le avant qu'il n'arrive.",
            Healer => "soigne ses alliés. Élimine-le en priorité.",
            _ => string.Empty,
        };
    }
}
