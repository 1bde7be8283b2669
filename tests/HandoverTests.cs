// Loads the mod as the loader does and settles handovers through the real Harmony patch. The mod's
// config is static, so these tests do not run in parallel.
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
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
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test writes a config and re-runs the mod's initialization to read it. It then settles a
/// handover of 100 for 2 ordered units and checks payment, bonuses and the customer's changes
/// against numbers derived from the configured percentages.
/// </summary>
public class HandoverTests
{
    /// <summary>
    /// Noon is the delivery window's start. A quick handover happens at this time, any other at
    /// 1400.
    /// </summary>
    const int WindowStart = 1200;
    static readonly string ConfigPath = Path.Combine(MelonEnvironment.UserDataDirectory, "Epicurean.cfg");
    static string defaultsWritten;
    /// <summary>
    /// Lazy makes the load, first initialization and patching happen once for the whole run,
    /// whichever test comes first.
    /// </summary>
    static readonly Lazy<MelonMod> Mod = new(() =>
    {
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        // With no file present, the first initialization writes its defaults, which are captured
        // before any test overwrites them.
        File.Delete(ConfigPath);
        var assembly = Assembly.Load("QualityMod");
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();
        defaultsWritten = File.ReadAllText(ConfigPath);
        new Harmony(info.Name).PatchAll(assembly);
        return mod;
    });

    /// <summary>
    /// Extra text is appended after the baseline lines, so a repeated key overrides the baseline
    /// value, as BonusPercentage=30 does in the first test.
    /// </summary>
    static void Configure(string text = "")
    {
        // This forces the first load before writing. A first load after the write would delete the
        // file just written.
        _ = Mod.Value;
        File.WriteAllText(ConfigPath, "BonusPercentage=10\nAddictionBonusPercentage=20\nAffinityBonusPercentage=15\nAffectsDealers=True\n" + text);
        Mod.Value.OnInitializeMelon();
    }

    /// <summary>
    /// Addictiveness 0.5 is the base of the expected addiction changes, such as 0.5 / 5 = 0.1.
    /// </summary>
    static ProductItemInstance Product(EQuality quality) => new() { Quality = quality, Addictiveness = 0.5f };

    // Settles a handover of 100 for the items, 2 units ordered, after the quick-delivery hour unless quick.
    static (Customer, Contract) Handover(ECustomerStandard standard, params ItemInstance[] items) => Handover(standard, true, true, false, false, items);

    static (Customer, Contract) Handover(ECustomerStandard standard, bool byPlayer, bool giveBonuses, bool curfew, bool quick, params ItemInstance[] items)
    {
        // New singletons are created for each handover, so SlotsCleared and Bonuses start unset
        // every time.
        new TimeManager { CurrentTime = quick ? WindowStart : 1400 };
        new CurfewManager { IsCurrentlyActive = curfew };
        new HandoverScreen();
        new DealCompletionPopup();
        var customer = new Customer();
        customer.customerData.Standards = standard;
        // Only a dealer handover gets a Dealer.
        var contract = new Contract { Payment = 100f, AcceptTime = new(0, 800), Dealer = byPlayer ? null : new Dealer { NetworkObject = new NetworkObject() } };
        contract.DeliveryWindow.WindowStartTime = WindowStart;
        contract.ProductList.entries.Add(new ProductList.Entry { Quantity = 2 });
        var list = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        list.AddRange(items);
        customer.ProcessHandover(HandoverScreen.EHandoverOutcome.Finalize, contract, list, byPlayer, giveBonuses);
        return (customer, contract);
    }

    /// <summary>
    /// This throws when the popup never played, so it is used only where the popup is expected to
    /// have played.
    /// </summary>
    static string[] PopupLines() => Singleton<DealCompletionPopup>.Instance.Bonuses.Select(bonus => $"{bonus.Title} {bonus.Amount:F2}").ToArray();

    [Fact]
    public void LoadingWritesDefaultsReadsTheFileAndPatches()
    {
        Configure("BonusPercentage=30\n");
        Assert.Equal("BonusPercentage=10\nAddictionBonusPercentage=20\nAffinityBonusPercentage=15\nAffectsDealers=True", defaultsWritten);
        File.WriteAllText(ConfigPath, "BonusPercentage=thirty\n");
        // The unreadable value leaves 30 in effect: 160 is 100 plus two tiers, Moderate to
        // Heavenly, at 30 each.
        Mod.Value.OnInitializeMelon();

        var (customer, _) = Handover(ECustomerStandard.Moderate, Product(EQuality.Heavenly), Product(EQuality.Heavenly));

        Assert.Equal(160f, customer.PaidTotal.Value, 3);
    }

    [Fact]
    public void PlayerHandoverAboveStandardAddsTheTierBonuses()
    {
        Configure();
        var (customer, contract) = Handover(ECustomerStandard.Moderate, Product(EQuality.Heavenly), Product(EQuality.Heavenly));

        // Moderate ranks 2 and Heavenly 4, so two tiers at 10 percent of 100 give 20.
        Assert.Equal(new[] { "Quality Bonus 20.00" }, PopupLines());
        // Each factor is 1 plus tiers times the percentage: 1.4 = 1 + 2 × 0.20 for addiction, and
        // 1.3 = 1 + 2 × 0.15 for affinity and for the relationship change at satisfaction 1.
        Assert.Equal(0.5f / 5f * 1.4f, customer.AddictionChange, 4);
        Assert.Equal(0.2f * 1.125f * 1.3f, customer.AffinityChange, 4);
        Assert.Equal(1.3f, customer.NPC.RelationData.RelationDelta - 2f, 4);
        Assert.True(Singleton<HandoverScreen>.Instance.SlotsCleared);
        Assert.Equal(20f, contract.SubmittedBonus.Value, 3);
        // The total is the base 100 plus the submitted 20.
        Assert.Equal(120f, customer.PaidTotal.Value, 3);
        Assert.Equal("GrabItem", customer.NPC.AnimationTrigger);
    }

    [Fact]
    public void LowestProductSetsTheTierAndAtStandardNothingIsAdded()
    {
        Configure();
        // The lowest product, Premium at rank 3, against Low at rank 1 sets two tiers. The plain
        // item is ignored.
        var (customer, _) = Handover(ECustomerStandard.Low, Product(EQuality.Heavenly), Product(EQuality.Premium), new ItemInstance());
        Assert.Equal(new[] { "Quality Bonus 20.00" }, PopupLines());

        (customer, _) = Handover(ECustomerStandard.High, Product(EQuality.Premium), Product(EQuality.Heavenly));
        Assert.Empty(PopupLines());
        Assert.Equal(0.1f, customer.AddictionChange, 4);
        Assert.Equal(0.225f, customer.AffinityChange, 4);
        Assert.Equal(100f, customer.PaidTotal.Value, 3);
    }

    [Fact]
    public void CurfewGenerosityAndQuickDeliveryOnlyWithGiveBonuses()
    {
        Configure();
        var items = new ItemInstance[] { Product(EQuality.Standard), Product(EQuality.Standard), Product(EQuality.Standard) };
        // Three Standard units go against two ordered, under curfew, at the window's start.
        // Standard meets Moderate, so there is no quality bonus.
        var (customer, _) = Handover(ECustomerStandard.Moderate, true, true, true, true, items);
        Assert.Equal(new[] { "Curfew Bonus 20.00", "Generosity Bonus 10.00", "Quick Delivery Bonus 10.00" }, PopupLines());
        // 20 + 10 + 10 is added to the base of 100.
        Assert.Equal(140f, customer.PaidTotal.Value, 3);

        (customer, _) = Handover(ECustomerStandard.Moderate, true, false, true, true, items);
        Assert.Empty(PopupLines());
        Assert.Equal(100f, customer.PaidTotal.Value, 3);
    }

    [Fact]
    public void DealerHandoverIsSettledByTheModOnlyWhenAffectsDealers()
    {
        Configure();
        // The dealer's handover is paid 120 through the server-side call. The slots, submitted
        // bonus and popup stay untouched.
        var (customer, contract) = Handover(ECustomerStandard.Moderate, false, true, false, false, Product(EQuality.Heavenly), Product(EQuality.Heavenly));
        Assert.Equal(120f, customer.PaidTotal.Value, 3);
        Assert.Same(contract.Dealer.NetworkObject, customer.PaidDealer);
        Assert.False(Singleton<HandoverScreen>.Instance.SlotsCleared);
        Assert.Null(contract.SubmittedBonus);
        Assert.Null(Singleton<DealCompletionPopup>.Instance.Bonuses);

        // With the mod turned off for dealers, the game's own settlement pays the base and changes
        // no addiction.
        Configure("AffectsDealers=False\n");
        (customer, _) = Handover(ECustomerStandard.Moderate, false, true, false, false, Product(EQuality.Heavenly), Product(EQuality.Heavenly));
        Assert.Equal(100f, customer.PaidTotal.Value, 3);
        Assert.Equal(0f, customer.AddictionChange);
    }

    [Fact]
    public void NegativePercentagesClampTheTotalAndLeaveRelationshipUnscaled()
    {
        // VeryLow ranks 0, so Heavenly is four tiers. That gives -100 × 4 = -400 percent, clamped
        // to a total of 0, and an affinity factor of 1 - 4 × 0.10 = 0.6.
        Configure("BonusPercentage=-100\nAffinityBonusPercentage=-10\n");
        var (customer, _) = Handover(ECustomerStandard.VeryLow, Product(EQuality.Heavenly), Product(EQuality.Heavenly));

        Assert.Equal(0f, customer.PaidTotal.Value);
        Assert.Equal(0.2f * 1.125f * 0.6f, customer.AffinityChange, 4);
        // The negative affinity factor leaves the relationship change at satisfaction 1 unscaled.
        Assert.Equal(1f, customer.NPC.RelationData.RelationDelta - 2f, 4);
    }
}
