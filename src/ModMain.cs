/*
 * Replaces the game's customer handover handling with a version that adds bonuses for each quality
 * tier the delivered product sits above the customer's standard. At mod start, percentages for
 * payment, addiction and affinity bonuses, plus a dealer toggle, are read from a key=value file in
 * the user data folder, or written out with defaults when the file is missing. A Harmony prefix on
 * Customer.ProcessHandover then evaluates the delivery and applies addiction, affinity and
 * relationship changes. It builds the curfew, generosity, quick-delivery and quality bonuses,
 * passes the total to the server-side handover and returns false so the game's own method is
 * skipped. The static settings fields are the only state shared between config loading and the
 * patch.
 */
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.ObjectScripts.Cash;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Law;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI;
using Il2CppFishNet.Component.Observing;
using Il2CppSystem.Collections;
using Il2CppFishNet.Object;
using Il2CppFishNet.Connection;
using Il2CppFishNet;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Dialogue;
using UnityEngine.Events;
using Random = System.Random;
using Console = Il2CppScheduleOne.Console;
using Il2CppScheduleOne.Messaging;
using Il2CppGameKit.Utilities;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Misc;

[assembly: MelonInfo(typeof(QualityMod.QualityMod), QualityMod.BuildInfo.Name, QualityMod.BuildInfo.Version, QualityMod.BuildInfo.Author, QualityMod.BuildInfo.DownloadLink)]

namespace QualityMod
{
    /// <summary>
    /// Constants read by the assembly-level MelonInfo attribute to register the mod's name,
    /// version, author and link with the loader.
    /// </summary>
    public static class BuildInfo
    {
        public const string Name = "Epicurean";
        public const string Description = "Adds percentage bonuses per quality tier above customer standards for payment, addiction, and affinity";
        public const string Author = "Alex Sample";
        public const string Company = null;
        public const string Version = "1.3.0";
        public const string DownloadLink = null;
    }

    public class QualityMod : MelonMod
    {
        /// <summary>
        /// The config file sits in MelonLoader's user data directory, so it is read from and
        /// written to the same place on every launch.
        /// </summary>
        private static string configPath = Path.Combine(MelonEnvironment.UserDataDirectory, "Epicurean.cfg");
        /// <summary>
        /// Each percentage applies once per tier above standard, so 10 means +10% of the base
        /// payment per tier. These defaults stay in effect when the file lacks a key or its value
        /// fails to parse.
        /// </summary>
        private static float qualityBonusPercent = 10f;
        private static float addictionBonusPercent = 20f;
        private static float affinityBonusPercent = 15f;

        /// <summary>
        /// When false, handovers not made by the player skip the prefix entirely and run the game's
        /// original logic.
        /// </summary>
        private static bool affectsDealers = true;

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg($"{BuildInfo.Name} v{BuildInfo.Version} loaded! :3");
            // Loading here, once at startup, means the patch reads the configured values for every
            // handover that follows.
            LoadConfig();
        }

        /// <summary>
        /// Lines that match no known prefix are ignored. Split('=')[1] takes the text after the
        /// first '='. If a key appears twice, the later line wins because each match overwrites the
        /// field.
        /// </summary>
        private void LoadConfig()
        {
            if (File.Exists(configPath))
            {
                string[] lines = File.ReadAllLines(configPath);
                foreach (var line in lines)
                {
                    if (line.StartsWith("BonusPercentage="))
                    {
                        if (float.TryParse(line.Split('=')[1].Trim(), out float val))
                        {
                            qualityBonusPercent = val;
                        }
                    }
                    else if (line.StartsWith("AddictionBonusPercentage="))
                    {
                        if (float.TryParse(line.Split('=')[1].Trim(), out float val))
                        {
                            addictionBonusPercent = val;
                        }
                    }
                    else if (line.StartsWith("AffinityBonusPercentage="))
                    {
                        if (float.TryParse(line.Split('=')[1].Trim(), out float val))
                        {
                            affinityBonusPercent = val;
                        }
                    }
                    else if (line.StartsWith("AffectsDealers="))
                    {
                        if (bool.TryParse(line.Split('=')[1].Trim(), out bool val))
                        {
                            affectsDealers = val;
                        }
                    }
                }
            }
            else
            {
                // Writing the defaults on first run gives the user a file listing every recognised
                // key to edit.
                SaveConfig();
            }
            MelonLogger.Msg("Config loaded.");
        }

        private static void SaveConfig()
        {
            // The bool is written as "True" or "False", which bool.TryParse accepts
            // case-insensitively when the file is read back.
            string config = $"BonusPercentage={qualityBonusPercent}\nAddictionBonusPercentage={addictionBonusPercent}\nAffinityBonusPercentage={affinityBonusPercent}\nAffectsDealers={affectsDealers}";
            File.WriteAllText(configPath, config);
            MelonLogger.Msg("Config file created.");
        }

        [HarmonyPatch(typeof(Customer), nameof(Customer.ProcessHandover))]
        public static class Customer_ProcessHandover_Patch
        {
            /// <summary>
            /// Parameter names match the original method so Harmony can bind them. Returning true
            /// runs the original method, and returning false suppresses it.
            /// </summary>
            public static bool Prefix(
                Customer __instance,
                HandoverScreen.EHandoverOutcome outcome,
                Contract contract,
                Il2CppSystem.Collections.Generic.List<ItemInstance> items,
                bool handoverByPlayer,
                bool giveBonuses)
            {
                if (!handoverByPlayer)
                {
                    if (!affectsDealers)
                    {
                        return true;
                    }
                }

                float addictiveness = 0f;
                EDrugType drugType = default;
                int numProductsSubmitted = 0;

                // EvaluateDelivery fills addictiveness, drug type and submitted count through ref.
                // Satisfaction is clamped to the 0 to 1 range before it is used in the
                // relationship and popup calls.
                var satisfaction = Mathf.Clamp01(__instance.EvaluateDelivery(contract, items, ref addictiveness, ref drugType, ref numProductsSubmitted));

                // Calculate lowest quality dynamically from submitted items
                float lowestScalar = 1.0f;
                // The bonus is based on the worst item delivered. The scan starts at 1.0, so a
                // list with no product items leaves the scalar at 1.0. Non-product items are
                // logged and skipped.
                foreach (var item in items)
                {
                    var productItem = item.TryCast<ProductItemInstance>();
                    if (productItem != null)
                    {
                        float scalar = CustomerData.GetQualityScalar(productItem.Quality);
                        if (scalar < lowestScalar)
                        {
                            lowestScalar = scalar;
                        }
                    }
                    else
                    {
                        MelonLogger.Msg("Found null product item! Please report this bug.");
                    }
                }
                // Tiers come from the gap between scalars in steps of 0.25. For example, lowest
                // 1.0 minus required 0.5 gives 0.5, and 0.5 / 0.25 rounds to 2 tiers. Rounding
                // absorbs small float error.
                float requiredScalar = CustomerData.GetQualityScalar(StandardsMethod.GetCorrespondingQuality(__instance.customerData.Standards));
                float tierDifference = lowestScalar - requiredScalar;

                // Calculate tiers above required quality
                int tiersAboveStandard = 0;
                if (tierDifference > 0)
                {
                    tiersAboveStandard = Mathf.RoundToInt(tierDifference / 0.25f);
                }

                // Calculate addiction multiplier (only tiers above standard give boost)
                float addictionMultiplier = 1.0f;
                if (tiersAboveStandard > 0)
                {
                    // With 2 tiers and the default 20%, the multiplier is 1 + 2 × 20 / 100 = 1.4,
                    // so addiction rises by addictiveness / 5 × 1.4.
                    addictionMultiplier = 1.0f + (tiersAboveStandard * addictionBonusPercent / 100f);
                }

                // Calculate quality addiction bonus
                __instance.ChangeAddiction(addictiveness / 5f * addictionMultiplier);

                // Captured before ChangeRelationship runs, so the completion popup receives the
                // delta from before this deal.
                var originalRelationshipDelta = __instance.NPC.RelationData.RelationDelta;
                var relationshipChange = CustomerSatisfaction.GetRelationshipChange(satisfaction);

                // Calculate affinity bonus
                float baseAffinityChange = relationshipChange * 0.2f * Mathf.Lerp(0.75f, 1.5f, addictiveness);
                // The base affinity change is the relationship change × 0.2, scaled between 0.75
                // and 1.5 by addictiveness. With 2 tiers at 15%, it is multiplied by 1.3.
                float affinityMultiplier = 1.0f;
                if (tiersAboveStandard > 0)
                {
                    affinityMultiplier = 1.0f + (tiersAboveStandard * affinityBonusPercent / 100f);
                }
                float affinityChange = baseAffinityChange * affinityMultiplier;
                __instance.AdjustAffinity(drugType, affinityChange);

                float relationshipImpact = relationshipChange;
                // The relationship change reuses the affinity multiplier, but only when there are
                // tiers above standard and the affinity percent is positive. A negative
                // relationship change is scaled up by the same factor.
                if (tiersAboveStandard > 0 && affinityBonusPercent > 0f)
                {
                    relationshipImpact = relationshipChange * affinityMultiplier;
                }
                __instance.NPC.RelationData.ChangeRelationship(relationshipImpact, true);

                // This list is both summed into the payment and passed to the popup, so each entry
                // appears in both places.
                var bonusPayments = new Il2CppSystem.Collections.Generic.List<Contract.BonusPayment>();
                var curfewActive = NetworkSingleton<CurfewManager>.Instance.IsCurrentlyActive;
                if (curfewActive && giveBonuses)
                {
                    // The curfew bonus is 20% of the base contract payment.
                    bonusPayments.Add(new Contract.BonusPayment("Curfew Bonus", contract.Payment * 0.2f));
                }

                var totalQuantityInList = contract.ProductList.GetTotalQuantity();
                if (numProductsSubmitted > totalQuantityInList && giveBonuses)
                {
                    // The generosity bonus pays 10 per unit beyond the contract quantity. For
                    // example, 7 submitted against 5 ordered gives 20.
                    bonusPayments.Add(new Contract.BonusPayment("Generosity Bonus", 10f * (numProductsSubmitted - totalQuantityInList)));
                }

                var acceptTime = contract.AcceptTime;
                // The quick-delivery window runs from acceptance until 60 minutes after the
                // delivery window's start time, on the day the contract was accepted.
                var quickDeliveryEnd = new GameDateTime(acceptTime.elapsedDays, TimeManager.AddMinutesTo24HourTime(contract.DeliveryWindow.WindowStartTime, 60));
                var currentDateWithinRange = NetworkSingleton<TimeManager>.Instance.IsCurrentDateWithinRange(acceptTime, quickDeliveryEnd);
                if (currentDateWithinRange && giveBonuses)
                {
                    bonusPayments.Add(new Contract.BonusPayment("Quick Delivery Bonus", contract.Payment * 0.1f));
                }

                MelonLogger.Msg($"Contract payment: ${contract.Payment.ToString("F2")}, Items quantity: {contract.ProductList.GetTotalQuantity()}");

                // Quality payment bonus calculation
                if (tierDifference > 0)
                {
                    // For example, a payment of 100 with 2 tiers at 10% adds 100 × 0.2 = 20. A gap
                    // of less than half a step rounds to zero tiers and adds a zero-amount entry.
                    float qualityBonusFraction = tiersAboveStandard * qualityBonusPercent / 100f;
                    float qualityBonusAmount = contract.Payment * qualityBonusFraction;
                    bonusPayments.Add(new Contract.BonusPayment("Quality Bonus", qualityBonusAmount));

                    MelonLogger.Msg($"Tiers above standard: {tiersAboveStandard} ({tiersAboveStandard * qualityBonusPercent}% bonus), Bonus: ${qualityBonusAmount.ToString("F2")}");
                }

                // The bonuses are summed separately from the base payment because SubmitPayment
                // and the popup take them apart from it.
                float totalBonus = 0f;
                foreach (var bonusPayment in bonusPayments)
                {
                    Console.Log($"Bonus: {bonusPayment.Title} Amount: {bonusPayment.Amount}");
                    totalBonus += bonusPayment.Amount;
                }

                // UI slot clearing and payment submission only apply to player handovers, since
                // dealer handovers have no handover screen open.
                if (handoverByPlayer)
                {
                    Singleton<HandoverScreen>.Instance.ClearCustomerSlots(false);
                }

                if (handoverByPlayer)
                {
                    contract.SubmitPayment(totalBonus);
                }

                if (outcome == HandoverScreen.EHandoverOutcome.Finalize && handoverByPlayer)
                {
                    // The popup plays only when the player finalises the deal, not for other
                    // outcomes.
                    Singleton<DealCompletionPopup>.Instance.PlayPopup(__instance, satisfaction, originalRelationshipDelta, contract.Payment, bonusPayments);
                }

                // Resets the customer's time-since-last-deal counter to zero.
                __instance.TimeSinceLastDealCompleted = 0;

                __instance.NPC.SendAnimationTrigger("GrabItem");

                NetworkObject networkObject = null;
                // A dealer's network object is forwarded to the server side. It stays null for
                // direct player deals.
                if (contract.Dealer != null)
                {
                    networkObject = contract.Dealer.NetworkObject;
                }
                Console.Log($"Base payment: {contract.Payment} Total Bonus: {totalBonus} Satisfaction: {satisfaction} Dealer: {networkObject?.name}");

                // The sum is clamped so the total payment is never below zero.
                float totalPayment = Mathf.Clamp(contract.Payment + totalBonus, 0f, float.MaxValue);
                __instance.ProcessHandoverServerSide(outcome, items, handoverByPlayer, totalPayment, contract.ProductList, satisfaction, networkObject);

                // Returning false stops the game's ProcessHandover from running, so its effects
                // are not applied a second time.
                return false;
            }
        }
    }
}
