/*
 * Adds configured items to the trader prefabs at startup. Each trader's item:price list becomes a
 * dictionary of item name to price text. Each entry is resolved to an ItemDrop prefab and parsed
 * to an int. It is then appended to the named trader's item list unless that prefab is already
 * sold. Failures are logged per entry and skipped, so one bad entry does not stop the others.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Zen.Lib;
using Zen.Lib.Config;
using Zen.Logging;

namespace GalvoVio.Sections;

[HarmonyPatch]
internal static class TraderRules
{
  private static class Configs
  {
    public static readonly ConfigEntry<StringList> HaldorItems = Config.Define(true, "Traders", "Haldor", new StringList { "Ruby:-1" },
      "Comma separated list of item:price to be added to the merchant's list.\r\nSet the price to -1 to use the built in value of the item, if any.\r\n[The Ruby is included by default because it is used to make the Sunstone with ZenCompass]\r\n[restart required for changes to take effect]");

    public static readonly ConfigEntry<StringList> HildirItems = Config.Define(true, "Traders", "Hildir", new StringList { "Ruby:-1" },
      "Comma separated list of item:price to be added to the merchant's list.\r\nSet the price to -1 to use the built in value of the item, if any.\r\n[The Ruby is included by default because it is used to make the Sunstone with ZenCompass]\r\n[restart required for changes to take effect]");

    public static readonly ConfigEntry<StringList> BogWitchItems = Config.Define(true, "Traders", "Bog Witch", new StringList { "Ruby:-1" },
      "Comma separated list of item:price to be added to the merchant's list.\r\nSet the price to -1 to use the built in value of the item, if any.\r\n[The Ruby is included by default because it is used to make the Sunstone with ZenCompass]\r\n[restart required for changes to take effect]");
  }

  public static void InitPrefabs()
  {
    var traders = new Dictionary<string, Dictionary<string, string>>();

    // The keys here are used as trader prefab names, which is why the Bog Witch key has no space.
    traders["Haldor"] = Configs.HaldorItems.Value.ToDictionary(':');
    traders["Hildir"] = Configs.HildirItems.Value.ToDictionary(':');
    traders["BogWitch"] = Configs.BogWitchItems.Value.ToDictionary(':');

    foreach (var (traderName, items) in traders.AsTuple())
    {
      foreach (var (itemName, price) in items.AsTuple())
      {
        if (!GlobalStatic.TryGetPrefab(itemName, out ItemDrop? addItem, false))
        {
          $"Item prefab not found: {itemName}".Error();
          continue;
        }

        // Uses InvariantCulture so the price parses the same under any system locale; "-1" parses
        // to -1.
        if (!int.TryParse(price, NumberStyles.Integer, CultureInfo.InvariantCulture, out var addPrice))
        {
          $"{itemName} Could not parse price: {price}".Error();
          continue;
        }

        // The trader lookup sits inside the item loop, so a missing trader logs one error per
        // item.
        if (GlobalStatic.TryGetPrefab(traderName, out Trader? trader, false))
        {
          AddItemToTrader(trader, addItem, addPrice);
        }
        else
        {
          $"Trader prefab not found: {traderName}".Error();
        }
      }
    }
  }

  private static void AddItemToTrader(Trader trader, ItemDrop addItem, int price)
  {
    // Duplicates are detected by prefab reference, so re-running this does not add a second entry.
    if (trader.m_items.Any(item => item.m_prefab == addItem))
    {
      $"Item already exists: {addItem.GetPrefabName()}".Info();
      return;
    }

    var item = new Trader.TradeItem
    {
      m_prefab = addItem,
      m_price = price < 0 ? addItem.m_itemData.m_shared.m_value : price,
      m_stack = 1
    };

    trader.m_items.Add(item);
  }
}
