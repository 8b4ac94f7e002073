// The start. Plays the hosts of the mod: MelonLoader (loads the mod from its MelonInfo and drives
// it), S1API (creates the mod's phone app once the phone exists) and the player, who acts through
// commands read from standard input, one a line ("#" starts a comment).
using System.Globalization;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using MelonLoader.Utils;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;

// Each entry is both the help text and the arity rule: Run needs one word per "<" plus the command
// word, so "hire <first> <last> <cut>" must split into exactly four words. The dictionary key is
// the entry's first word.
var usage = new[] { "load <slot>", "clock <hhmm>", "sleep", "hire <first> <last> <cut>", "stock <dealer> <product> <package> <count>",
    "cash <dealer> <amount>", "deal <dealer> <customer> <product> <package> <qty> <payment>", "rob <dealer>", "save", "saveerror",
    "open", "close", "tap <object name>", "show", "wait <seconds>", "quit" }.ToDictionary(u => u.Split(' ')[0]);
// Decimal amounts (cut, cash, payment, wait seconds) are parsed with this culture, so "0.25" reads
// the same on any machine locale.
var inv = CultureInfo.InvariantCulture;

// MelonLoader: UserData under the working folder, the mod named by the assembly's MelonInfo.
MelonEnvironment.UserDataDirectory = Path.Combine(Environment.CurrentDirectory, "UserData");
// The mod's MelonInfo attribute is required. Without it, the null-forgiving access on the next
// line ends the program with an exception before any command is read.
var assembly = Assembly.Load("NightlyDealerReports");
var info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
Console.WriteLine($"[Loader] {info.Name} {info.Version} by {info.Author}");
// info.Type needs a public parameterless constructor. OnInitializeMelon runs once, before the
// first command line is read.
var mod = (MelonMod)Activator.CreateInstance(info.Type)!;
mod.OnInitializeMelon();
// S1API: the mod's PhoneApp subclass, created on each loaded phone.
var appType = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract);
// Stays null until a load reaches the app creation. open, close, tap and show dereference it, and
// Run turns them away earlier while TimeManager.Instance is null.
PhoneApp? app = null;

string? line;
while ((line = Console.ReadLine()) != null)
{
    // Text after the first '#' is dropped and runs of spaces collapse, so "cash  Ann 50  # tip"
    // becomes three words. A line left empty is skipped with no echo and no OnUpdate.
    var a = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', a));
    if (a[0] == "quit") break;
    // A failing command prints only the innermost exception's message, and the loop carries on, so
    // one bad line never ends the session.
    try { Run(a); }
    catch (Exception ex) { Console.WriteLine("  " + ex.GetBaseException().Message); }
    // OnUpdate runs once after every echoed command, failed or not, acting as one frame of the
    // game loop. quit breaks out before it.
    mod.OnUpdate();
}
// Reached on quit and also when standard input ends.
mod.OnDeinitializeMelon();

void Run(string[] a)
{
    // The checks run in this order: known command, exact word count, then a loaded save, which
    // only load and wait may skip. The unknown-command message lists every usage entry.
    if (!usage.TryGetValue(a[0], out var u)) throw new ArgumentException($"unknown command '{a[0]}'; commands: {string.Join(", ", usage.Values)}");
    if (a.Length != u.Count(c => c == '<') + 1) throw new ArgumentException("usage: " + u);
    if (a[0] is not ("load" or "wait") && TimeManager.Instance == null) throw new InvalidOperationException("no save loaded; load <slot> first");
    var time = TimeManager.Instance;
    switch (a[0])
    {
        case "load":
            int slot = int.Parse(a[1]);
            // The slot number picks the folder Saves/SaveGame_<slot> under the working directory
            // and is also passed to SaveInfo.
            LoadManager.Instance.StartGame(new SaveInfo(Path.Combine(Environment.CurrentDirectory, "Saves", "SaveGame_" + slot), slot));
            // A reload destroys the previous app's icon and container first, so only one copy of
            // the app hangs under the home screen.
            app?.Destroy();
            // The true argument lets Activator use a non-public parameterless constructor of the
            // mod's app class.
            app = (PhoneApp)Activator.CreateInstance(appType, true)!;
            // This runs after StartGame because the icon and container are parented to
            // HomeScreen.Instance's icon row and app canvas.
            app.Create(HomeScreen.Instance.AppIcons, HomeScreen.Instance.AppsCanvas);
            Console.WriteLine($"  save {slot} loaded: day {TimeManager.Instance.ElapsedDays}, {TimeManager.Instance.CurrentTime:D4}");
            break;
        case "clock":
            int hhmm = int.Parse(a[1]);
            // Accepts 0000 to 0400 and 0700 to 2359 with minutes up to 59. Pattern "and" binds
            // tighter than "or", so 0530 fails as above 400 and below 700, 0400 passes, and 1275
            // fails on 75 minutes.
            if (hhmm is < 0 or > 2359 or > 400 and < 700 || hhmm % 100 > 59) throw new ArgumentException("not a clock the player sees (07:00 to 04:00)");
            time.AdvanceTo(hhmm);
            Console.WriteLine($"  day {time.ElapsedDays}, {time.CurrentTime:D4}");
            break;
        case "sleep":
            time.Sleep();
            Console.WriteLine($"  day {time.ElapsedDays}, {time.CurrentTime:D4}");
            break;
        case "hire":
            // The cut is parsed invariantly. Adding the dealer to AllPlayerDealers is what lets
            // DealerNamed find it by first name in later commands.
            var hired = new Dealer(a[1], a[2], float.Parse(a[3], inv));
            Dealer.AllPlayerDealers.Add(hired);
            Holding(hired);
            break;
        case "stock":
            var stocked = DealerNamed(a[1]);
            // ItemInstance takes the product definition, the package name and the count. A false
            // from InsertItem is reported as an error, and the dealer's holding is then not
            // printed.
            if (!stocked.Inventory.InsertItem(new ItemInstance(Product(a[2]), a[3], int.Parse(a[4])))) throw new InvalidOperationException("inventory full");
            Holding(stocked);
            break;
        case "cash":
            var paid = DealerNamed(a[1]);
            paid.ChangeCash(float.Parse(a[2], inv));
            Holding(paid);
            break;
        case "deal":
            var dealer = DealerNamed(a[1]);
            var names = a[2].Split('_');
            // The customer argument is "First" or "First_Last". An assigned customer is matched by
            // first name alone, ignoring case, so the last name only counts when a new customer is
            // made and assigned.
            var customer = dealer.AssignedCustomers.FirstOrDefault(c => c.NPC.FirstName.Equals(names[0], StringComparison.OrdinalIgnoreCase));
            if (customer == null) dealer.AssignedCustomers.Add(customer = new Customer(new NPC(names[0], names.Length > 1 ? names[1] : "")));
            var contract = new Contract { Title = "Deal for " + customer.NPC.fullName, Dealer = dealer, Customer = customer, Payment = float.Parse(a[6], inv) };
            // qty counts packages, and it is multiplied by the package name's size from
            // PackageSizes to give the unit quantity on the contract.
            contract.ProductList.entries.Add(new ProductList.Entry { ProductID = Product(a[3]).ID, Quantity = int.Parse(a[5]) * ItemInstance.PackageSizes[a[4]] });
            // CompletedDeal is called with this contract installed as the dealer's current one.
            // The holding printed afterwards shows its effect on cash and stock.
            dealer.currentContract = contract;
            dealer.CompletedDeal();
            Holding(dealer);
            break;
        case "rob":
            var robbed = DealerNamed(a[1]);
            robbed.TryRobDealer();
            Holding(robbed);
            break;
        case "save":
            SaveManager.Instance.Save();
            break;
        case "saveerror":
            SaveManager.SaveError = true;
            // The flag is set for this one save only. finally clears it even when Save throws, so
            // a later plain save is unaffected.
            try { SaveManager.Instance.Save(); } finally { SaveManager.SaveError = false; }
            break;
        case "open":
            app!.Open();
            break;
        case "close":
            app!.Close();
            break;
        case "tap":
            // Searches the container and all its descendants in pre-order for an active object
            // with exactly this name that carries a Button. The first match wins, so duplicate
            // names resolve to the one earliest in the tree.
            var button = Tree(app!.Container.transform).Where(t => t.gameObject.name == a[1] && t.gameObject.activeInHierarchy)
                .Select(t => t.GetComponent<Button>()).FirstOrDefault(b => b != null) ?? throw new ArgumentException($"no active button named '{a[1]}'");
            // Invoking onClick runs the listeners directly, as a tap would, without regard to the
            // button's interactable flag.
            button.onClick.Invoke();
            break;
        // The icon line joins the texts of active objects under the icon; objects without a Text
        // give null, which OfType<string> drops. The container is listed only while the app is
        // open.
        case "show":
            Console.WriteLine("  home icon: " + string.Join(" ", Tree(app!.AppIcon.transform)
                .Where(t => t.gameObject.activeInHierarchy).Select(t => t.GetComponent<Text>()?.text).OfType<string>()));
            if (!app.IsOpen()) Console.WriteLine("  the app is closed");
            else Show(app.Container.transform);
            break;
        case "wait":
            // The seconds may be fractional. "wait 1.5" sets a deadline 1500 ms ahead and ticks
            // OnUpdate about every 100 ms until it passes, roughly 15 updates plus the one after
            // the command. It also works before any load.
            long until = Environment.TickCount64 + (long)(double.Parse(a[1], inv) * 1000);
            while (Environment.TickCount64 < until) { mod.OnUpdate(); Thread.Sleep(100); }
            break;
    }
}

// First names match case-insensitively. When two dealers share one, the earliest in
// AllPlayerDealers order is returned.
Dealer DealerNamed(string first) => Dealer.AllPlayerDealers.FirstOrDefault(d => d.FirstName.Equals(first, StringComparison.OrdinalIgnoreCase))
    ?? throw new ArgumentException($"no dealer named '{first}'");

// A null from Registry.GetItem becomes an ArgumentException naming the id.
ItemDefinition Product(string id) => Registry.GetItem(id) ?? throw new ArgumentException($"unknown product '{id}'");

// Cash prints with at most two decimals, for example 12.5 as "$12.5" and 3 as "$3". Empty slots
// are skipped, and with none left the list reads "no stock".
void Holding(Dealer d) => Console.WriteLine($"  {d.fullName}: ${d.Cash.ToString("0.##", inv)} cash; " +
    string.Join(", ", d.Inventory.ItemSlots.Where(s => s.Quantity > 0).Select(s => $"{s.Quantity} x {s.ItemInstance.Name}").DefaultIfEmpty("no stock")));

// Yields the node itself, then each child's subtree in index order (pre-order), including inactive
// objects. The callers filter on activity.
IEnumerable<Transform> Tree(Transform t) => Enumerable.Range(0, t.childCount).SelectMany(i => Tree(t.GetChild(i))).Prepend(t);

// Active texts in tree order; a button prints as [object name] and its label.
void Show(Transform t)
{
    // activeSelf is checked at each level, so one inactive object hides its whole subtree.
    if (!t.gameObject.activeSelf) return;
    // A button prints once, as its object name and the first active Text under it. Its children
    // are not visited, so the label is not printed a second time.
    if (t.GetComponent<Button>() != null) { Console.WriteLine($"  [{t.gameObject.name}] {t.GetComponentInChildren<Text>(false)?.text}"); return; }
    var text = t.GetComponent<Text>();
    // Whitespace-only texts are skipped, and a multi-line text keeps the two-space indent on each
    // of its lines.
    if (text != null && text.text.Trim().Length > 0) Console.WriteLine("  " + text.text.Trim().Replace("\n", "\n  "));
    for (int i = 0; i < t.childCount; i++) Show(t.GetChild(i));
}
