// Does the loader's and the game's part: applies the mod's patches, starts it, then plays one
// game event per line of standard input.
using System;
using BoneLib.BoneMenu;
using BonelabAntiCheat;
using HarmonyLib;
using LabFusion.Network;
using LabFusion.Player;

// PatchAll applies every Harmony patch class in the mod's assembly, and it runs before
// initialization so the events played below already pass through those patches.
new Harmony("example.loader").PatchAll(typeof(AntiCrasherMod).Assembly);
new AntiCrasherMod().OnInitializeMelon();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0])
    {
        case "join":
            if (!NetworkPlayerManager.OnPlayerJoin(ulong.Parse(words[1])))
                Console.WriteLine("Join of " + words[1] + " refused.");
            break;
        case "spawn":
            // The form is "spawn <sender> <asset> [count]", so count defaults to 1; a missing or
            // non-numeric field makes the index or Parse throw, which ends the program.
            int count = words.Length > 3 ? int.Parse(words[3]) : 1;
            ulong sender = ulong.Parse(words[1]);
            int before = NetworkAssetSpawner.SpawnCount;
            for (int i = 0; i < count; i++)
                NetworkAssetSpawner.OnMessageReceived(sender, words[2]);
            // The rise in SpawnCount is what actually spawned; blocked messages add nothing, so
            // the first number can be below count.
            Console.WriteLine((NetworkAssetSpawner.SpawnCount - before) + " of " + count + " " + words[2] + " spawned for " + words[1] + ".");
            break;
        case "menu":
            PrintMenu(Page.Root, 0);
            break;
        case "press":
            // Substring(6) drops "press " from the trimmed line, so the name must follow exactly
            // one space; an unknown name gives null and nothing is called.
            FindFunction(Page.Root, line.Trim().Substring(6))?.Callback();
            break;
        default:
            Console.WriteLine("Unknown event: " + line);
            break;
    }
}

static void PrintMenu(Page page, int depth)
{
    foreach (Element element in page.Elements)
    {
        Console.WriteLine(new string(' ', depth * 2) + element.Name);
        if (element is Page child) PrintMenu(child, depth + 1);
    }
}

static FunctionElement FindFunction(Page page, string name)
{
    foreach (Element element in page.Elements)
    {
        if (element is FunctionElement function && function.Name == name) return function;
        // The search is depth-first, so a match inside an earlier subpage wins over a later
        // sibling.
        if (element is Page child && FindFunction(child, name) is FunctionElement found) return found;
    }
    return null;
}
