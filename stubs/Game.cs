// Stand-in for the game (its Il2CppScheduleOne types that the mod names or reaches by
// reflection): the clock, loading and saving, dealers with their stock and cash, customers, deal
// contracts, items, the item registry, phone notifications and the phone's home screen. Plain,
// simple rules; the methods the mod patches are never inlined, so Harmony can patch them.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager
    {
        public static TimeManager Instance { get; set; }

        public TimeManager(int elapsedDays, int currentTime) { ElapsedDays = elapsedDays; CurrentTime = currentTime; }
        /// <summary>The clock as hhmm.</summary>
        public int CurrentTime { get; private set; }
        /// <summary>Grows by one at 00:00.</summary>
        public int ElapsedDays { get; private set; }

        /// <summary>One minute on. At 04:00 the player passes out and wakes at 07:00.</summary>
        private void Tick()
        {
            if (CurrentTime == 400) { Sleep(); return; }
            int hour = CurrentTime / 100, minute = CurrentTime % 100 + 1;
            if (minute == 60) { minute = 0; hour++; }
            if (hour == 24) { hour = 0; ElapsedDays++; }
            CurrentTime = hour * 100 + minute;
        }

        /// <summary>Minute by minute up to the given clock, through midnight if need be.</summary>
        public void AdvanceTo(int hhmm)
        {
            for (int i = 0; i < 1440 && CurrentTime != hhmm; i++) Tick();
        }

        /// <summary>From any time to 07:00 of the next morning.</summary>
        public void Sleep()
        {
            if (CurrentTime >= 700) ElapsedDays++;
            CurrentTime = 700;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo
    {
        public SaveInfo(string savePath, int saveSlotNumber) { SavePath = savePath; SaveSlotNumber = saveSlotNumber; }
        public string SavePath { get; }
        public int SaveSlotNumber { get; }
    }

    public class LoadManager
    {
        public static LoadManager Instance { get; } = new();
        public SaveInfo ActiveSaveInfo { get; private set; }
        public string LoadedGameFolderPath { get; private set; }

        /// <summary>
        /// Starts the world of the save: its saved clock (a new save starts at 07:00 of day 0), the
        /// save manager and the phone. Only the clock is kept in a save; no dealers are hired yet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(SaveInfo info)
        {
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info.SavePath;
            Dealer.AllPlayerDealers.Clear();
            string clock = Path.Combine(info.SavePath, "Time.txt");
            int[] saved = File.Exists(clock) ? File.ReadAllText(clock).Split(' ').Select(int.Parse).ToArray() : new[] { 0, 700 };
            TimeManager.Instance = new TimeManager(saved[0], saved[1]);
            SaveManager.Instance = new SaveManager();
            NotificationsManager.Instance = new NotificationsManager();
            HomeScreen.Instance = new HomeScreen();
        }
    }

    public class SaveManager
    {
        public static SaveManager Instance { get; set; }
        /// <summary>Set when the last save failed.</summary>
        public static bool SaveError { get; set; }
        public UnityEvent onSaveStart = new();
        public UnityEvent onSaveComplete = new();

        /// <summary>Writes the clock to the save folder, unless the save fails.</summary>
        public void Save()
        {
            onSaveStart.Invoke();
            if (!SaveError)
            {
                string folder = LoadManager.Instance.LoadedGameFolderPath;
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Time.txt"), TimeManager.Instance.ElapsedDays + " " + TimeManager.Instance.CurrentTime);
            }
            onSaveComplete.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC
    {
        public NPC(string firstName, string lastName)
        {
            FirstName = firstName;
            LastName = lastName;
            ID = (firstName + "_" + lastName).ToLowerInvariant();
        }
        public string FirstName { get; }
        public string LastName { get; }
        public string ID { get; }
        public string fullName => (FirstName + " " + LastName).Trim();
    }

    public class NPCInventory
    {
        public List<ItemSlot> ItemSlots { get; } = Enumerable.Range(0, 8).Select(_ => new ItemSlot()).ToList();

        /// <summary>Adds to the stack of the same item, else fills an empty slot; false when full.</summary>
        public bool InsertItem(ItemInstance item)
        {
            var stack = ItemSlots.FirstOrDefault(s => s.ItemInstance?.Name == item.Name);
            if (stack != null) { stack.ChangeQuantity(item.Quantity); return true; }
            var empty = ItemSlots.FirstOrDefault(s => s.ItemInstance == null);
            empty?.SetStoredItem(item);
            return empty != null;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer
    {
        public Customer(NPC npc) { NPC = npc; }
        public NPC NPC { get; }
    }

    public class Dealer : NPC
    {
        public static List<Dealer> AllPlayerDealers { get; } = new();

        public Dealer(string firstName, string lastName, float cut) : base(firstName, lastName) { Cut = cut; }
        /// <summary>Each NPC has its own fixed GUID.</summary>
        public string GUID => new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(ID))).ToString();
        /// <summary>The dealer's share of each payment, 0 to 1.</summary>
        public float Cut { get; }
        public float Cash { get; private set; }
        public NPCInventory Inventory { get; } = new();
        public Quests.Contract currentContract;
        public List<Customer> AssignedCustomers { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCash(float cash) => Cash = cash;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeCash(float change) => SetCash(Cash + change);

        /// <summary>
        /// Hands over the contract's products (in product units, smallest packages first; the rest
        /// of an opened package goes back as baggies), keeps the payment less the cut, and
        /// completes the contract.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompletedDeal()
        {
            var contract = currentContract;
            if (contract == null) return;
            foreach (var entry in contract.ProductList.entries)
            {
                int left = entry.Quantity;
                foreach (var slot in Inventory.ItemSlots.Where(s => s.ItemInstance?.ID == entry.ProductID)
                    .OrderBy(s => s.ItemInstance.PackageSize).ToList())
                {
                    var item = slot.ItemInstance;
                    while (left > 0 && slot.Quantity > 0) { slot.ChangeQuantity(-1); left -= item.PackageSize; }
                    if (left < 0) { Inventory.InsertItem(new ItemInstance(item.Definition, "Baggie", -left)); left = 0; }
                }
            }
            ChangeCash(contract.Payment - contract.Payment * Cut);
            contract.Complete();
            currentContract = null;
        }

        /// <summary>Robbers take half the cash (rounded) and half of every stack (rounded up).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryRobDealer()
        {
            ChangeCash(-MathF.Round(Cash / 2f));
            foreach (var slot in Inventory.ItemSlots.Where(s => s.Quantity > 0).ToList())
                slot.ChangeQuantity(-(slot.Quantity + 1) / 2);
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class ProductList
    {
        public class Entry
        {
            public string ProductID;
            /// <summary>Product units.</summary>
            public int Quantity;
        }
        public List<Entry> entries = new();
    }

    public class Contract
    {
        public string GUID { get; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public Dealer Dealer { get; set; }
        public Customer Customer { get; set; }
        public float Payment { get; set; }
        public ProductList ProductList { get; } = new();
        public bool Completed { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Complete() => Completed = true;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition
    {
        public string ID { get; init; }
        public string Name { get; init; }
        public Sprite Icon { get; init; }
    }

    /// <summary>A stack of one packaged product, named like "OG Kush (Jar)".</summary>
    public class ItemInstance
    {
        public static readonly Dictionary<string, int> PackageSizes = new(StringComparer.OrdinalIgnoreCase) { ["Baggie"] = 1, ["Jar"] = 5, ["Brick"] = 20 };

        public ItemInstance(ItemDefinition definition, string package, int quantity)
        {
            Definition = definition;
            Name = $"{definition.Name} ({package})";
            PackageSize = PackageSizes[package];
            Quantity = quantity;
        }
        public ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public string Name { get; }
        public int Quantity { get; set; }
        internal int PackageSize { get; }
    }

    public class ItemSlot : Il2CppObjectBase
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStoredItem(ItemInstance item) => ItemInstance = item;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearStoredItem() => ItemInstance = null;

        /// <summary>An empty stack leaves the slot empty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetQuantity(int quantity)
        {
            if (quantity <= 0) ClearStoredItem();
            else ItemInstance.Quantity = quantity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeQuantity(int change) => SetQuantity(Quantity + change);
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's product definitions by id.</summary>
    public static class Registry
    {
        private static readonly ItemDefinition[] Items =
        {
            new() { ID = "ogkush", Name = "OG Kush" }, new() { ID = "sourdiesel", Name = "Sour Diesel" },
            new() { ID = "greencrack", Name = "Green Crack" }, new() { ID = "granddaddypurple", Name = "Granddaddy Purple" },
            new() { ID = "meth", Name = "Meth" }, new() { ID = "cocaine", Name = "Cocaine" },
        };

        public static ItemDefinition GetItem(string id) => Items.FirstOrDefault(x => x.ID == id);
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class NotificationsManager
    {
        public static NotificationsManager Instance { get; set; }

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => Console.WriteLine($"[Phone] {(playSound ? "(ding) " : "")}{title}: {subtitle}");
    }

    /// <summary>The phone: Phone/HomeScreen/AppIcons holds the app icons, Phone/AppsCanvas the apps.</summary>
    public class HomeScreen
    {
        public static HomeScreen Instance { get; set; }

        public HomeScreen()
        {
            var phone = new GameObject("Phone").transform;
            var home = new GameObject("HomeScreen").transform;
            home.SetParent(phone, false);
            AppIcons = new GameObject("AppIcons").transform;
            AppIcons.SetParent(home, false);
            AppsCanvas = new GameObject("AppsCanvas").transform;
            AppsCanvas.SetParent(phone, false);
        }
        public Transform AppIcons { get; }
        public Transform AppsCanvas { get; }
    }
}
