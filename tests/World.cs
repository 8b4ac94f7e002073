/*
 * Test host that stands in for the mod loader, S1API and the player. It points the loader's
 * user-data folder at a fresh temp directory, then initialises the mod against it, optionally
 * seeding an old config first. Tests then drive the mod through the fake game singletons and call
 * Tick to run its update loop on demand. Dispose destroys any phone app, deinitialises the mod,
 * removes its Harmony patches and deletes the temp folder, so each test starts clean.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader.Utils;
using NightlyDealerReports;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The mod keeps static state and Harmony patches, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the hosts as the example does: the loader, S1API and the player.</summary>
sealed class World : IDisposable
{
    /// <summary>
    /// Each World gets its own temp root, so saves, config and ledgers never leak between tests.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("ndr").FullName;
    public readonly NightlyDealerReportsMod Mod = new();
    public string DataFolder => Path.Combine(Root, "UserData", "NightlyDealerReports");
    private DealerReportsPhoneApp _app;

    public World(string oldConfig = null)
    {
        // The user-data folder must be set before OnInitializeMelon, which reads and writes the
        // config there. The old config is written first so that initialisation migrates it.
        MelonEnvironment.UserDataDirectory = Path.Combine(Root, "UserData");
        if (oldConfig != null) { Directory.CreateDirectory(DataFolder); File.WriteAllText(Path.Combine(DataFolder, "config.json"), oldConfig); }
        Mod.OnInitializeMelon();
    }

    public void Load(int slot)
    {
        // Each slot gets its own save folder. The tick afterwards lets the mod pick up the newly
        // loaded save.
        LoadManager.Instance.StartGame(new SaveInfo(Path.Combine(Root, "Saves", "SaveGame_" + slot), slot));
        Tick();
    }

    /// <summary>OnUpdate works at most once a real second; the tests lift that throttle.</summary>
    public void Tick(int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            // Both throttle deadlines are reset to zero by reflection before each call, so every
            // OnUpdate does its full work. A renamed field makes the null-forgiving access throw.
            foreach (var field in new[] { "_nextPollMs", "_robberyReconcileAfterMs" })
                typeof(NightlyDealerReportsMod).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Mod, 0L);
            Mod.OnUpdate();
        }
    }

    /// <summary>Loads save 1 and hires Benji with some jars of OG Kush.</summary>
    public Dealer Start(int jars)
    {
        Load(1);
        var benji = Hire("Benji", "Coleman");
        Stock(benji, "ogkush", "Jar", jars);
        return benji;
    }

    public void Clock(int hhmm) { TimeManager.Instance.AdvanceTo(hhmm); Tick(); }

    public Dealer Hire(string first, string last, float cut = 0.2f)
    {
        var dealer = new Dealer(first, last, cut);
        // Only dealers added to this list count as the player's. A Dealer built without Hire is
        // ignored by the mod.
        Dealer.AllPlayerDealers.Add(dealer);
        return dealer;
    }

    public static void Stock(Dealer dealer, string id, string package, int count) =>
        dealer.Inventory.InsertItem(new ItemInstance(Registry.GetItem(id), package, count));

    public static void Deal(Dealer dealer, string customer, string id, int units, float payment)
    {
        // The customer must be two words, or names[1] throws.
        var names = customer.Split(' ');
        var contract = new Contract { Title = "Deal", Dealer = dealer, Customer = new Customer(new NPC(names[0], names[1])), Payment = payment };
        contract.ProductList.entries.Add(new ProductList.Entry { ProductID = id, Quantity = units });
        // The contract is attached as the dealer's current one before CompletedDeal is raised.
        dealer.currentContract = contract;
        dealer.CompletedDeal();
    }

    public void Save(bool error = false)
    {
        // The error flag is cleared in finally, so one failing save does not make later saves
        // fail.
        SaveManager.SaveError = error;
        try { SaveManager.Instance.Save(); } finally { SaveManager.SaveError = false; }
    }

    public DealerReportsPhoneApp App()
    {
        _app = new DealerReportsPhoneApp();
        _app.Create(HomeScreen.Instance.AppIcons, HomeScreen.Instance.AppsCanvas);
        return _app;
    }

    /// <summary>The active texts under an object, in tree order.</summary>
    public static List<string> Texts(Transform t) => !t.gameObject.activeSelf ? new()
        : Enumerable.Range(0, t.childCount).SelectMany(i => Texts(t.GetChild(i)))
            .Prepend(t.GetComponent<Text>()?.text).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

    public void Tap(string name)
    {
        // Depth-first search for the first object with this name that is active in the hierarchy.
        // If none is found, the GetComponent call throws and fails the test.
        Transform Find(Transform t) => t.gameObject.name == name && t.gameObject.activeInHierarchy ? t
            : Enumerable.Range(0, t.childCount).Select(i => Find(t.GetChild(i))).FirstOrDefault(x => x != null);
        Find(_app.Container.transform).GetComponent<Button>().onClick.Invoke();
    }

    public void Dispose()
    {
        // The app is destroyed and the mod deinitialised before the patches are removed and the
        // folder is deleted, so nothing still writes into the temp root.
        _app?.Destroy();
        Mod.OnDeinitializeMelon();
        new Harmony("io.nightlydealerreports.schedulei").UnpatchSelf();
        Directory.Delete(Root, true);
    }
}
