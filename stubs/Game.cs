// Stand-in for the game (its Il2Cpp assemblies and the FishNet networking they use): only what
// src/ModMain.cs uses. Its plain rules:
// - five quality tiers with scalars 0, 0.25, 0.5, 0.75 and 1; each of the five customer standards
//   corresponds to the quality of the same rank;
// - EvaluateDelivery counts the product units delivered, takes the highest addictiveness and the
//   first product's drug type, and rates the delivery as the share of the ordered units delivered;
// - GetRelationshipChange maps satisfaction 0..1 linearly onto -1..1;
// - times are HHMM; AddMinutesTo24HourTime wraps past midnight; IsCurrentDateWithinRange tells
//   whether the time manager's day and time lie between the two dates, both included;
// - the unpatched ProcessHandover is the game's own settlement: it evaluates the delivery and pays
//   the base payment through ProcessHandoverServerSide, with no bonus;
// - what the game receives is kept in public fields, for a run to print and a test to read.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Handover;
using UnityEngine;
using Il2CppItems = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>;

namespace Il2CppFishNet.Object
{
    public class NetworkObject
    {
        public string name;
    }
}

namespace Il2CppScheduleOne
{
    public static class Console
    {
        public static void Log(string text)
        {
            System.Console.WriteLine(text);
        }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // The scene's one instance of T registers itself when it is created.
    public abstract class Singleton<T> where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected Singleton()
        {
            Instance = (T)this;
        }
    }

    public abstract class NetworkSingleton<T> where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }

        protected NetworkSingleton()
        {
            Instance = (T)this;
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }

    public class ItemInstance
    {
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine }

    public class ProductItemInstance : ItemInstance
    {
        public EQuality Quality;
        public EDrugType DrugType;
        public float Addictiveness;
    }

    public class ProductList
    {
        public class Entry
        {
            public int Quantity;
        }

        public System.Collections.Generic.List<Entry> entries = new();

        public int GetTotalQuantity() => entries.Sum(entry => entry.Quantity);
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public struct GameDateTime
    {
        public int elapsedDays;
        public int time;

        public GameDateTime(int elapsedDays, int time)
        {
            this.elapsedDays = elapsedDays;
            this.time = time;
        }

        public int Minutes => elapsedDays * 1440 + time / 100 * 60 + time % 100;
    }

    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays;
        public int CurrentTime;

        public static int AddMinutesTo24HourTime(int time, int minsToAdd)
        {
            int minutes = ((time / 100 * 60 + time % 100 + minsToAdd) % 1440 + 1440) % 1440;
            return minutes / 60 * 100 + minutes % 60;
        }

        public bool IsCurrentDateWithinRange(GameDateTime start, GameDateTime end)
        {
            int now = new GameDateTime(ElapsedDays, CurrentTime).Minutes;
            return start.Minutes <= now && now <= end.Minutes;
        }
    }
}

namespace Il2CppScheduleOne.Law
{
    public class CurfewManager : NetworkSingleton<CurfewManager>
    {
        public bool IsCurrentlyActive;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPCRelationData
    {
        public float RelationDelta = 2f;

        public void ChangeRelationship(float deltaChange, bool network)
        {
            RelationDelta += deltaChange;
        }
    }

    public class NPC
    {
        public NPCRelationData RelationData = new();
        public string AnimationTrigger;

        public void SendAnimationTrigger(string trigger)
        {
            AnimationTrigger = trigger;
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class QuestWindowConfig
    {
        public int WindowStartTime;
    }

    public class Contract
    {
        public class BonusPayment
        {
            public string Title;
            public float Amount;

            public BonusPayment(string title, float amount)
            {
                Title = title;
                Amount = amount;
            }
        }

        public float Payment;
        public ProductList ProductList = new();
        public GameDateTime AcceptTime;
        public QuestWindowConfig DeliveryWindow = new();
        public Il2CppScheduleOne.Economy.Dealer Dealer;
        // Null until a bonus is submitted.
        public float? SubmittedBonus;

        public void SubmitPayment(float bonusTotal)
        {
            SubmittedBonus = (SubmittedBonus ?? 0f) + bonusTotal;
        }
    }
}

namespace Il2CppScheduleOne.UI.Handover
{
    public class HandoverScreen : Singleton<HandoverScreen>
    {
        public enum EHandoverOutcome { Cancelled, Finalize }

        public bool SlotsCleared;

        public void ClearCustomerSlots(bool returnToOriginals)
        {
            SlotsCleared = true;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class DealCompletionPopup : Singleton<DealCompletionPopup>
    {
        // Null until the popup plays.
        public Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> Bonuses;

        public void PlayPopup(Il2CppScheduleOne.Economy.Customer customer, float satisfaction, float originalRelationshipDelta, float basePayment, Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> bonuses)
        {
            Bonuses = bonuses;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public enum ECustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }

    public static class StandardsMethod
    {
        public static EQuality GetCorrespondingQuality(ECustomerStandard standard) => (EQuality)(int)standard;
    }

    public class CustomerData
    {
        public ECustomerStandard Standards;

        public static float GetQualityScalar(EQuality quality) => (int)quality * 0.25f;
    }

    public static class CustomerSatisfaction
    {
        public static float GetRelationshipChange(float satisfaction) => satisfaction * 2f - 1f;
    }

    public class Dealer
    {
        public NetworkObject NetworkObject;
    }

    public class Customer
    {
        public CustomerData customerData = new();
        public NPC NPC = new();
        public int TimeSinceLastDealCompleted;
        public float AddictionChange;
        public float AffinityChange;
        // The server-side call: the total paid and the dealer's network object.
        public float? PaidTotal;
        public NetworkObject PaidDealer;

        public float EvaluateDelivery(Contract contract, Il2CppItems providedItems, ref float highestAddiction, ref EDrugType mainDrugType, ref int matchedProductCount)
        {
            foreach (var item in providedItems)
            {
                var product = item.TryCast<ProductItemInstance>();
                if (product == null)
                {
                    continue;
                }
                if (matchedProductCount == 0)
                {
                    mainDrugType = product.DrugType;
                }
                highestAddiction = System.Math.Max(highestAddiction, product.Addictiveness);
                matchedProductCount++;
            }
            return (float)matchedProductCount / contract.ProductList.GetTotalQuantity();
        }

        public void ChangeAddiction(float change)
        {
            AddictionChange += change;
        }

        public void AdjustAffinity(EDrugType drugType, float change)
        {
            AffinityChange += change;
        }

        // Kept out of line so that callers always reach the method that Harmony patches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(HandoverScreen.EHandoverOutcome outcome, Contract contract, Il2CppItems items, bool handoverByPlayer, bool giveBonuses = true)
        {
            float addictiveness = 0f;
            EDrugType drugType = default;
            int numProducts = 0;
            float satisfaction = Mathf.Clamp01(EvaluateDelivery(contract, items, ref addictiveness, ref drugType, ref numProducts));
            ProcessHandoverServerSide(outcome, items, handoverByPlayer, contract.Payment, contract.ProductList, satisfaction, contract.Dealer?.NetworkObject);
        }

        public void ProcessHandoverServerSide(HandoverScreen.EHandoverOutcome outcome, Il2CppItems items, bool handoverByPlayer, float totalPayment, ProductList productList, float satisfaction, NetworkObject dealer)
        {
            PaidTotal = totalPayment;
            PaidDealer = dealer;
        }
    }
}
