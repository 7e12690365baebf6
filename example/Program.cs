/*
 * Starts the plug-in the way the loader and the game do (see World), then plays a script of
 * frames: each word is FRAMES:KEYS, with KEYS joined by + (RMB, LMB, MMB, Q, Tilde, Space, W, A,
 * S, D) or - for none. After each word it prints the loaded bolts, the packs left, the notices and
 * HUD text drawn, the player's ZDO counters and the target's health.
 */
using System;
using System.Linq;
using UnityEngine;

public static class Program
{
    const string Demo = "30:RMB 60:RMB+LMB 10:- 1:Q 60:- 40:RMB+LMB 40:- 1:Tilde 5:- 260:MMB 1:- 150:- 20:RMB+Space+S 60:-";

    public static void Main(string[] args)
    {
        var w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazine", 40), ("BR_CrossbowMagazineEikthyr", 20));
        Console.WriteLine("Recipes: " + string.Join(", ", w.Db.m_recipes.Select(r => r.name + " x" + r.m_amount + " (" + string.Join(" ", r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount)) + ")")));
        foreach (var word in (args.Length > 0 ? string.Join(" ", args) : Demo).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = word.Split(':');
            var keys = parts[1] == "-" ? new KeyCode[0] : parts[1].Split('+').Select(Key).ToArray();
            w.Frames(int.Parse(parts[0]), keys);
            Console.WriteLine($"t={Time.time:0.00} [{word}] loaded {w.Loaded()} | packs {string.Join(" ", w.Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material).Select(i => i.m_dropPrefab.name + ":" + i.m_stack))}"
                + $" | target {w.Target.m_health:0.0} | zdo {w.Player.GetComponent<ZNetView>().GetZDO()} | gales {EvreRia.DualCrossbows.Plugin.WindFlight.Live}");
            Console.WriteLine("  drawn: " + string.Join(" / ", GUI.Drawn));
        }
    }

    static KeyCode Key(string name) => name switch
    {
        "RMB" => KeyCode.Mouse1, "LMB" => KeyCode.Mouse0, "MMB" => KeyCode.Mouse2, "Tilde" => KeyCode.BackQuote,
        _ => (KeyCode)Enum.Parse(typeof(KeyCode), name),
    };
}
