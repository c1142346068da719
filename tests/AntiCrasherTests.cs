/*
 * Each test rewrites or deletes the ban file, starts the mod, drives it with spawn, join or
 * sanction calls through the patched stubs, and checks bans, kicks, the ban file and the menu
 * rows. Harmony patching happens once, in the static constructor, before any test starts the mod.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BoneLib.BoneMenu;
using BonelabAntiCheat;
using HarmonyLib;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader.Utils;
using Xunit;

// The mod's state is static: its tests run one at a time, and each uses its own player ids.
public class AntiCrasherTests
{
    static readonly string BanFile = Path.Combine(MelonEnvironment.UserDataDirectory, "fusion_blacklists.txt");

    static AntiCrasherTests()
    {
        new Harmony("tests.loader").PatchAll(typeof(AntiCrasherMod).Assembly);
    }

    // Starts the mod as the loader does, with the given ban file (null: none), and returns its page.
    static Page Start(string banFile)
    {
        if (banFile == null) File.Delete(BanFile);
        else File.WriteAllText(BanFile, banFile);
        new AntiCrasherMod().OnInitializeMelon();
        // Root is static and every start may add another page with this name, so Last picks the
        // one just built.
        return (Page)Page.Root.Elements.Last(e => e.Name == "Tolvane Anti-Cheat");
    }

    /// <summary>
    /// Single throws unless exactly one subpage has the name; the result is that page's row names
    /// in order.
    /// </summary>
    static string[] Rows(Page page, string name) =>
        ((Page)page.Elements.Single(e => e.Name == name)).Elements.Select(e => e.Name).ToArray();

    static int Spawn(ulong player, string asset, int count)
    {
        int before = NetworkAssetSpawner.SpawnCount;
        for (int i = 0; i < count; i++) NetworkAssetSpawner.OnMessageReceived(player, asset);
        return NetworkAssetSpawner.SpawnCount - before;
    }

    [Fact]
    public void StartLoadsBanFileAndMenu()
    {
        // The file repeats 101, pads 102 with spaces and has a non-number line, so two bans means
        // duplicates are merged, spaces trimmed and bad lines skipped.
        Page page = Start("101\n 102 \n101\nnot-a-number\n");
        Assert.True(AntiCrasherMod.IsBanned(101));
        Assert.True(AntiCrasherMod.IsBanned(102));
        Assert.Equal(new[] { "Total Bans: 2", "ID: 101", "ID: 102" }, Rows(page, "View Banned IDs"));

        Start(null);
        Assert.Equal("", File.ReadAllText(BanFile));
        Assert.False(AntiCrasherMod.IsBanned(103));
    }

    [Fact]
    public void WipeEmptiesFileBansAndRows()
    {
        Page page = Start("111\n112\n");
        ((FunctionElement)page.Elements.Single(e => e.Name == "Reset/Wipe Ban List")).Callback();
        Assert.True(File.Exists(BanFile));
        Assert.Equal("", File.ReadAllText(BanFile));
        Assert.False(AntiCrasherMod.IsBanned(111));
        Assert.Equal(new[] { "Total Bans: 0", "No players banned yet." }, Rows(page, "View Banned IDs"));
    }

    [Fact]
    public void IdenticalFloodBansAndKicks()
    {
        Page page = Start("");
        // Of 301 identical spawns the first 300 go through, and the 301st must be blocked and must
        // ban and kick the sender.
        Assert.Equal(300, Spawn(201, "Barcode.Crate", 301));
        Assert.True(AntiCrasherMod.IsBanned(201));
        Assert.Contains(201UL, NetworkHelper.KickedUsers);
        Assert.Equal(new[] { "201" }, File.ReadAllLines(BanFile));
        Assert.Contains("ID: 201", Rows(page, "View Banned IDs"));
    }

    [Fact]
    public void MixedFloodBans()
    {
        Start("");
        Assert.Equal(200, Spawn(211, "Barcode.A", 200));
        // 200 of A plus 151 of B: only 150 of B go through, so across assets the 351st spawn is
        // the one blocked.
        Assert.Equal(150, Spawn(211, "Barcode.B", 151));
        Assert.True(AntiCrasherMod.IsBanned(211));
    }

    [Fact]
    public void BannedPlayerIsRefused()
    {
        Start("221\n");
        Assert.Equal(0, Spawn(221, "Barcode.Crate", 5));
        Assert.False(NetworkPlayerManager.OnPlayerJoin(221));
        Assert.True(NetworkPlayerManager.OnPlayerJoin(222));
    }

    [Fact]
    public void OldSpawnsStopCounting()
    {
        Start("");
        Assert.Equal(300, Spawn(231, "Barcode.Crate", 300));
        // Waiting 2.1 seconds lets the 300 earlier spawns age out, so one more is allowed instead
        // of passing the identical limit.
        Thread.Sleep(2100);
        Assert.Equal(1, Spawn(231, "Barcode.Crate", 1));
        Assert.False(AntiCrasherMod.IsBanned(231));
    }

    [Fact]
    public void SecondSanctionKicksAgainWithoutNewLine()
    {
        Start("");
        AntiCrasherMod.ExecuteSafetySanction(241, "test");
        AntiCrasherMod.ExecuteSafetySanction(241, "test");
        // Each sanction kicks again, yet the ban file keeps one line for 241.
        Assert.Equal(2, NetworkHelper.KickedUsers.Count(id => id == 241));
        Assert.Equal(new[] { "241" }, File.ReadAllLines(BanFile));
    }
}
