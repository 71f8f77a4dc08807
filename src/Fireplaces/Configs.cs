/*
 * Declares the settings that drive the fireplace spark, fuel and infinite-fuel features, each
 * created once when the class is first used and read through Value at the moment a patch needs it.
 * Every entry sits in the "Fireplaces" section. Some descriptions embed the Definition.Key of
 * other entries, so declaration order matters: static readonly initializers run top to bottom, and
 * SparkItem and SparkWithTorch must be defined before the entries that quote their keys.
 */
using BepInEx.Configuration;
using Zen.Lib.Config;
// ReSharper disable RedundantNameQualifier

namespace GalvoVio.Sections.Fireplaces
{
  internal static class Configs
  {
    public static readonly ConfigEntry<bool> CandleRefill = Config.Define(
      true,
      "Fireplaces",
      "Refillable Candles",
      true,
      "The candle can be refilled after it is empty. (Vanilla: false)");

    public static readonly ConfigEntry<bool> CampfireStartEmpty = Config.Define(
      true,
      "Fireplaces",
      "Campfires Start Empty",
      true,
      "The campfire starts empty, like the bonfire, and must be fueled before it will light. (Vanilla: false)\r\n" +
      "This helps prevent spawning campfires under monsters and using them as a weapon to cheese them.\r\n" +
      "This also changes the resource cost: No wood instead of 2 wood to account for the ignite cost.\r\n" +
      "The stone cost is increased from 5 to 8 to offset the loss of wood cost. \r\n" +
      "This also makes the Iron Fire Pit more desirable since it weighs less and starts lit.\r\n" +
      "(This mod, by default, makes the Iron Fire Pit teleportable)\r\n" +
      "[game restart required for changes to take effect]");

    public static readonly ConfigEntry<bool> PreventCharacterOverlap = Config.Define(
      true,
      "Fireplaces",
      "Prevent Character Overlap",
      true,
      "Prevent fueling a fire when a character is standing on the fire. (Vanilla: false)\r\n" +
      "This prevents the player from being able to light a fire when a monster is standing on it.\r\n" +
      "Anti-cheese, lighting a campfire under a monster is cheese.\r\n" +
      "Ignores yourself, you can always burn yourself, be careful.");

    /// <summary>
    /// Default entries are item prefab names, including several wood types and Coal; per its
    /// description, the list is only applied at logout.
    /// </summary>
    public static readonly ConfigEntry<Zen.Lib.Config.StringList> BurnableItems = Config.Define(
      true,
      "Fireplaces",
      "Burnable Items",
      new Zen.Lib.Config.StringList()
      {
        "Wood",
        "RoundLog",
        "FineWood",
        "ElderBark",
        "Blackwood",
        "Frostwood",
        "Coal"
      },
      "Any item in this list can be used as fuel in pieces that burn Wood.\r\n" +
      "For Example: Fireplaces, Kilns, Ovens, and Hot Tubs.\r\n" +
      "Use the hotbar to assign the item explicitly.\r\n" +
      "Regular interaction will only burn basic Wood, other items must be explicitly selected.\r\n" +
      "[Default: All wood types + Coal, allows you to burn any type of wood in a fire]\r\n" +
      "(Vanilla: Clear the list)\r\n" +
      "[logout required for changes to take effect]");

    public static readonly ConfigEntry<bool> KilnInteractWoodOnly = Config.Define(
      true,
      "Fireplaces",
      "Kiln Interact Wood Only",
      true,
      "In vanilla Kilns can burn most types of wood via normal interaction.\r\n" +
      "This can lead to accidentally burning wood that you may not have intended to burn.\r\n" +
      "When this option is enabled Kilns will only burn the basic Wood type with direct interaction.\r\n" +
      "Burning anything else requires explicit hotbar or ZenUseItem interaction.\r\n" +
      "(vanilla: false)");

    /// <summary>
    /// SparkToLight treats the whole spark feature as off unless SparkWithTorch is on or SparkItem
    /// has at least one entry, even when this is true.
    /// </summary>
    public static readonly ConfigEntry<bool> SparkEnabled = Config.Define(
      true,
      "Fireplaces",
      "Spark Enabled",
      true,
      "A spark item or torch is required to light a fire.");

    /// <summary>
    /// Compared with HasFlag against the player's current biome, so several biomes can be combined
    /// as flags. Because HasFlag of a zero value is true, a current biome of None also skips the
    /// spark.
    /// </summary>
    public static readonly ConfigEntry<Heightmap.Biome> SparkIgnoreBiomes = Config.Define(
      true,
      "Fireplaces",
      "Spark Ignore Biomes",
      Heightmap.Biome.AshLands,
      "A spark is not required in these biomes.");

    /// <summary>
    /// RequireSpark checks these names in list order and uses only the first one found in the
    /// inventory. For example, with both Flint and TrophySurtling carried, only Flint is used.
    /// </summary>
    public static readonly ConfigEntry<Zen.Lib.Config.StringList> SparkItem = Config.Define(
      true,
      "Fireplaces",
      "Spark Item",
      new Zen.Lib.Config.StringList()
      {
        "Flint",
        "TrophySurtling",
        "TrophyBlob_Lava"
      },
      "If any of these items are in your inventory they can be used to light a fire.\r\n" +
      "[Set to blank to disable this feature]");

    /// <summary>
    /// When true, one unit of the found spark item is removed and a removal message is shown.
    /// Otherwise the item is only named in a top-left message.
    /// </summary>
    public static readonly ConfigEntry<bool> SparkItemConsume = Config.Define(
      true,
      "Fireplaces",
      "Spark Item Consume",
      true,
      $"The {SparkItem.Definition.Key} will be consumed each time you light a fire.");

    /// <summary>
    /// The torch check runs before the spark item loop, so a held torch allows lighting and no
    /// spark item is consumed.
    /// </summary>
    public static readonly ConfigEntry<bool> SparkWithTorch = Config.Define(
      true,
      "Fireplaces",
      "Spark With Torch",
      true,
      $"Fires can be lit if you are holding a torch or lantern.\r\n" +
      $"[This takes priority over the {SparkItem.Definition.Key} option]");

    /// <summary>
    /// Equips the player's torch only when a spark would otherwise be demanded and the player
    /// carries the fuel.
    /// </summary>
    public static readonly ConfigEntry<bool> SparkWithTorchAutoEquip = Config.Define(
      true,
      "Fireplaces",
      "Spark With Torch - AutoEquip",
      true,
      $"If {SparkWithTorch.Definition.Key} is enabled then auto equip the torch when needed.");

    /// <summary>
    /// Works only if the auto-equip reports success. The unequip is then attempted after 2 seconds
    /// and retried every 2 seconds while the torch stays equipped.
    /// </summary>
    public static readonly ConfigEntry<bool> SparkWithTorchAutoUnequip = Config.Define(
      false,
      "Fireplaces",
      "Spark With Torch - AutoUnequip",
      true,
      $"If {SparkWithTorchAutoEquip.Definition.Key} is enabled then auto unequip the torch after sparking fuel.");

    /// <summary>
    /// The station's fuel prefab must be in this list, and any item being added must be as well,
    /// before a spark is asked for. Listing Resin lets resin-burning fires demand a spark.
    /// </summary>
    public static readonly ConfigEntry<Zen.Lib.Config.StringList> SparkableFuel = Config.Define(
      true,
      "Fireplaces",
      "Sparkable Fuels",
      new Zen.Lib.Config.StringList()
      {
        "Wood",
        "RoundLog",
        "FineWood",
        "ElderBark",
        "Blackwood",
        "Frostwood",
        "Coal",
        "Resin",
        "GreydwarfEye",
        "Guck"
      },
      $"Any fires which use these fuels will require the {SparkItem.Definition.Key} to be in your inventory to light.\r\n" +
      $"Or you can use the {SparkWithTorch.Definition.Key} option. Or both.\r\n" +
      "(Vanilla: empty list)");

    /// <summary>
    /// Checked against the local player's God mode in ToggleInfiniteFuel.
    /// </summary>
    public static readonly ConfigEntry<bool> InfiniteFuelIsAdminOnly = Config.Define(
      true,
      "Fireplaces",
      "Infinite Fuel Admin Only",
      true,
      "Only Admin in God mode can toggle infinite fuel on Fireplaces.\r\n" +
      "If this is false then anyone can toggle infinite fuel on Fireplaces.");

    /// <summary>
    /// Read with ZInput.GetKey during the interaction itself, so the key must already be held when
    /// interact is pressed.
    /// </summary>
    public static readonly ConfigEntry<UnityEngine.KeyCode> InfiniteFuelToggleKey = Config.Define(
      false,
      "Fireplaces",
      "Infinite Fuel Toggle Key",
      UnityEngine.KeyCode.LeftAlt,
      "Hold this key while interacting with player created Fireplaces to toggle infinite fuel on or off.");
  }
}
