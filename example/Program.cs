// The host's part, as the game would do it: the game starts, BepInEx loads the plug-in, a player
// builds a Herd bell, keeps a small herd by it for an hour of world time and rings it.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

// Loaded before GameHost.Start, so the plug-in is in place when the game loads its prefabs; the
// Herd bell lookup below depends on that.
Chainloader.Start(AppContext.BaseDirectory, typeof(HerdBellMod.HerdBellPlugin).Assembly);
Player player = GameHost.Start("Astrid", new Vector3(0f, 0f, -3f));

PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
// First throws if no hammer piece is named Herd bell, so the example stops here when the piece
// never reached the table.
Piece bell = hammer.m_pieces.Select(p => p.GetComponent<Piece>()).First(p => p.m_name == "Herd bell");
Console.WriteLine($"The hammer lists: {bell.m_name} ({Localization.instance.Localize(bell.m_craftingStation.m_name)}): "
    + string.Join(", ", bell.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));

Object.Instantiate(bell.gameObject, Vector3.zero, Quaternion.identity);
Engine.Step(0.5f);
// Two tamed boars, of levels 1 and 3, and a tamed piglet, each at most 5 units from the bell at
// the origin.
foreach ((string kind, Vector3 at, int level) in new[] { ("Boar", new Vector3(4f, 0f, 2f), 1), ("Boar", new Vector3(-4f, 0f, 2f), 3), ("Boar_piggy", new Vector3(0f, 0f, 5f), 1) })
{
    GameObject animal = GameHost.Spawn(kind, at);
    animal.GetComponent<Character>().SetTamed(true);
    animal.GetComponent<Character>().SetLevel(level);
    animal.GetComponent<Tameable>().Feed();
}
Engine.Run(3600f);

// Drops rich-text tags, so "<b>Bell</b>" prints as "Bell".
string Shown(string text) => Regex.Replace(text, "<[^>]*>", "");
HerdBellMod.HerdBell built = Object.FindObjectsOfType<HerdBellMod.HerdBell>().First();
Console.WriteLine("\nAfter an hour, the bell says:\n" + Shown(built.GetHoverText()));
// The "Boar(" prefix matches a name such as "Boar(Clone)" but not "Boar_piggy(Clone)", so a grown
// boar is picked.
Tameable boar = Object.FindObjectsOfType<Tameable>().First(t => t.name.StartsWith("Boar("));
Console.WriteLine("\nA boar says:\n" + Shown(boar.GetHoverText()) + "\n");

built.Interact(player, false, false);
foreach (ItemDrop item in Object.FindObjectsOfType<ItemDrop>())
    Console.WriteLine($"Dropped {Utils.GetPrefabName(item.gameObject)} x{item.m_itemData.m_stack} at {item.transform.position}");
Engine.Run(3f);
Application.Quit();
