/*
 * Declares the plug-in's ship settings as static config entries that all sit under one Ships
 * section. Each entry is made through Config.Define in a static readonly field initializer, so all
 * seven exist once the Configs class is first used. Six entries are on/off switches that default
 * to false. The refund fraction defaults to 1, so with nothing changed every default matches the
 * vanilla value named in its description.
 */
using BepInEx.Configuration;
using Zen.Lib.Config;

namespace GalvoVio.Sections
{
    internal static class ShipRules
    {
        public static class Configs
        {
            /// <summary>
            /// Every entry below passes this one section name, so a renamed section moves all seven
            /// together.
            /// </summary>
            private const string SECTION_SHIPS = "Ships";

            public static readonly ConfigEntry<bool> ShipNoSuddenStop = Config.Define(true, SECTION_SHIPS, "No Sudden Stop", false,
                "Ships do not stop suddenly when they hit something. (Vanilla: false)");

            public static readonly ConfigEntry<bool> ShipSafeHarbor = Config.Define(true, SECTION_SHIPS, "Safe Harbor", false,
                "Ships are not damaged while moored in a harbor. (Vanilla: false)");

            public static readonly ConfigEntry<bool> ShipLadderDisembark = Config.Define(true, SECTION_SHIPS, "Ladder Disembark", false,
                "Use the ladder to get off the ship. (Vanilla: false)");

            /// <summary>
            /// This is the only entry that is not a boolean. It is given an accepted range of 0 to
            /// 1, so 0.5 would return half of the build cost and the default of 1 returns all of
            /// it.
            /// </summary>
            public static readonly ConfigEntry<float> ShipRefundPercent = Config.Define(true, SECTION_SHIPS, "Refund Percent", 1f, Config.AcceptRange(0f, 1f),
                "Fraction of the build cost returned when a ship is deconstructed, 1 is 100%. (Vanilla: 1)");

            public static readonly ConfigEntry<bool> ShipRename = Config.Define(true, SECTION_SHIPS, "Ship Rename", false,
                "Ships can be given a name. (Vanilla: false)");

            public static readonly ConfigEntry<bool> ShipOwnerIsCaptain = Config.Define(true, SECTION_SHIPS, "Owner Is Captain", false,
                "The owner of a ship is its captain. (Vanilla: false)");

            public static readonly ConfigEntry<bool> ShipCaptainClaimZDO = Config.Define(true, SECTION_SHIPS, "Captain Claims Ship", false,
                "The captain takes network ownership of the ship. (Vanilla: false)");
        }
    }
}
