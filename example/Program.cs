// The start: plays the mod loader's part and the game's part of one handover, from the command line,
// and prints what the game received.
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using MelonLoader;
using MelonLoader.Utils;

// Flags may sit anywhere among the arguments. The other words are read by position: standard,
// payment, ordered quantity, then one or more items. Fewer than four words therefore cannot
// describe a handover.
var words = args.Where(arg => !arg.StartsWith("--")).ToArray();
var dealer = args.Contains("--dealer");
if (words.Length < 4 || !Enum.TryParse(words[0], true, out ECustomerStandard standard))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- STANDARD PAYMENT ORDERED ITEM... [--dealer] [--curfew] [--late]");
    Console.Error.WriteLine($"STANDARD: {string.Join(", ", Enum.GetNames<ECustomerStandard>())}; ITEM: {string.Join(", ", Enum.GetNames<EQuality>())}, or any other word for an item that is no product");
    return 1;
}

// The loader's part: it loads the assembly that names its mod in MelonInfo, starts the mod and
// applies the mod's Harmony patches.
Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
// The mod's assembly is found by name. Its MelonInfo attribute supplies both the type to create
// and the Harmony id, and that type needs a parameterless constructor.
var assembly = Assembly.Load("QualityMod");
var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
// Initialization runs after the UserData folder exists, because it reads or writes the mod's
// config file there, as the tests show. It runs before the patches are applied.
mod.OnInitializeMelon();
new Harmony(info.Name).PatchAll(assembly);

// The game's part: the delivery window opens at noon of the day the contract was accepted.
const int windowStart = 1200;
// Each constructor registers its object as the singleton instance, so these objects need no
// variable. With --late the time is AddMinutesTo24HourTime(1200, 90): 720 + 90 = 810 minutes, or
// 1330, on day 0 like the acceptance.
new TimeManager { CurrentTime = args.Contains("--late") ? TimeManager.AddMinutesTo24HourTime(windowStart, 90) : windowStart };
new CurfewManager { IsCurrentlyActive = args.Contains("--curfew") };
// The screen and popup are kept so the output can read back what the settlement did to them.
var screen = new HandoverScreen();
var popup = new DealCompletionPopup();
var customer = new Customer();
customer.customerData.Standards = standard;
// The invariant culture makes a payment such as 99.5 parse the same on any locale. Acceptance is
// day 0 at 0800.
var contract = new Contract { Payment = float.Parse(words[1], CultureInfo.InvariantCulture), AcceptTime = new GameDateTime(0, 800) };
contract.DeliveryWindow.WindowStartTime = windowStart;
// This entry's quantity divides the number of products handed over to give satisfaction: ordering
// 4 and handing two products gives 0.5.
contract.ProductList.entries.Add(new ProductList.Entry { Quantity = int.Parse(words[2]) });
if (dealer)
{
    // The name lets the output show which dealer the server-side call received.
    contract.Dealer = new Dealer { NetworkObject = new NetworkObject { name = "Dealer" } };
}
var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
foreach (var word in words.Skip(3))
{
    // A word naming a quality, in any case, becomes a product of that quality with addictiveness
    // 0.5. Any other word becomes a plain item, which EvaluateDelivery skips, so it counts toward
    // no ordered unit.
    items.Add(Enum.GetNames<EQuality>().Contains(word, StringComparer.OrdinalIgnoreCase)
        ? new ProductItemInstance { Quality = Enum.Parse<EQuality>(word, true), Addictiveness = 0.5f }
        : new ItemInstance());
}
// RelationDelta starts at 2, so the change is printed as a difference from this value.
var relationBefore = customer.NPC.RelationData.RelationDelta;
// A handover without --dealer counts as the player's own, and bonuses are allowed here.
customer.ProcessHandover(HandoverScreen.EHandoverOutcome.Finalize, contract, items, !dealer, true);

Console.WriteLine();
Console.WriteLine($"Paid through the server-side call: {customer.PaidTotal:F2} (dealer: {customer.PaidDealer?.name ?? "none"})");
// A null SubmittedBonus means nothing was submitted.
Console.WriteLine($"Bonus submitted: {contract.SubmittedBonus?.ToString("F2") ?? "none"}; handover slots cleared: {screen.SlotsCleared}");
// A null list means the popup never played; an empty list means it played with no bonus.
Console.WriteLine(popup.Bonuses == null ? "Popup: not played" : $"Popup: played, bonuses: {string.Join(", ", popup.Bonuses.Select(bonus => $"{bonus.Title} {bonus.Amount:F2}"))}");
Console.WriteLine($"Addiction change: {customer.AddictionChange:F3}; affinity change: {customer.AffinityChange:F3}; relationship change: {customer.NPC.RelationData.RelationDelta - relationBefore:F3}");
return 0;
