using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// What a Belt Bag costs its wearer, and what's inside it costs too.
///
/// The bag's weight follows the host's pound setting (1 + pounds / 105). At vanilla's 16
/// the item keeps its own weight. Any change is applied to everyone wearing a bag.
///
/// Whatever a bag holds weighs on its wearer as well, scaled by the host's setting. See
/// <see cref="ApplyContentsWeight"/>. Both amounts pass through <see cref="BackMusclesCompat"/>.
/// </summary>
internal sealed class BagWeights : MonoBehaviour
{
    /// <summary>
    /// The host setting at which the bag keeps its own item weight instead of the formula.
    /// </summary>
    public const int VanillaBagPounds = 16;

    /// <summary>
    /// Carry weight per pound of setting, on top of the weightless 1: 16 gives about 1.152, 0 gives
    /// 1 (weightless), 105 gives 2.
    /// </summary>
    const float PoundsPerUnit = 105f;
    /// <summary>
    /// Weights closer than this count as equal, so the per-frame checks don't keep reapplying
    /// rounding noise.
    /// </summary>
    const float Epsilon = 0.0001f;

    /// <summary>The bag item's own weight, as it was first found.</summary>
    static float? vanillaWeight;

    /// <summary>What bag contents currently add to each player, already in their carry weight.</summary>
    static readonly Dictionary<PlayerControllerB, float> contentsApplied = new();

    /// <summary>
    /// Scratch set reused by every ContentsWeight call to avoid an allocation per player per frame;
    /// its contents mean nothing outside one call.
    /// </summary>
    static readonly HashSet<BeltBagItem> Visited = new();

    /// <summary>
    /// Drops the contents weight recorded for a player once the game has reset their carry
    /// weight, for when their equipment goes away without being unworn first, like being
    /// killed or dropping everything. Leaving it behind would make the next change stack on
    /// top of a value that's no longer there.
    /// </summary>
    public static void Forget(PlayerControllerB player)
    {
        // A carry weight back at 1 means the game has cleared it. While it is still above 1, the
        // recorded amount is still in there and must stay, so later changes remain differences.
        if (player != null && Mathf.Abs(player.carryWeight - 1f) < Epsilon)
        {
            contentsApplied.Remove(player);
        }
    }

    /// <summary>What bag contents currently add to a player's carry weight; 0 if nothing is being applied.</summary>
    public static float Applied(PlayerControllerB player) =>
        contentsApplied.TryGetValue(player, out float applied) ? applied : 0f;

    /// <summary>
    /// Drops every applied value, for anything that resets every player's carry weight at
    /// once - reviving everyone does it, leaving these behind would apply everything twice.
    /// </summary>
    public static void ForgetAll()
    {
        // The keys are copied first, since Forget removes entries from the dictionary being
        // walked.
        foreach (PlayerControllerB player in new List<PlayerControllerB>(contentsApplied.Keys))
        {
            Forget(player);
        }
    }

    Item bagItem;

    void Update()
    {
        // Without a round there's nothing to weigh; start over once one exists.
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            // No carry weight is touched here; the records are simply dropped for the next round's
            // players.
            contentsApplied.Clear();
            // Found again once a round exists.
            bagItem = null;
            return;
        }

        // Setup is cheap to ask again while the answer is still pending.
        BackMusclesCompat.Setup();

        if (bagItem == null)
        {
            bagItem = FindBagItem(round);
        }

        if (bagItem != null)
        {
            ApplyBagWeight(round, bagItem);
        }

        ApplyContentsWeight(round);
    }

    /// <summary>
    /// Finds the item by what it is, not by its name or ID, and remembers the weight it
    /// had when first found.
    /// </summary>
    static Item FindBagItem(StartOfRound round)
    {
        List<Item> items = round.allItemsList != null ? round.allItemsList.itemsList : null;
        if (items == null)
        {
            return null;
        }

        foreach (Item item in items)
        {
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }

            if (item.spawnPrefab.GetComponent<BeltBagItem>() != null)
            {
                // Only the first sighting counts. After ApplyBagWeight has overwritten
                // item.weight, a later lookup would otherwise record the host's value as vanilla.
                vanillaWeight ??= item.weight;
                return item;
            }
        }

        return null;
    }

    /// <summary>What the bag should weigh now: vanilla's own weight at the standard setting.</summary>
    static float DesiredBagWeight()
    {
        int pounds = HostSync.Current.BagPounds;
        // Until the bag has been found there is no vanilla weight, so even 16 goes through the
        // formula.
        return vanillaWeight.HasValue && pounds == VanillaBagPounds
            ? vanillaWeight.Value
            : 1f + pounds / PoundsPerUnit;
    }

    /// <summary>
    /// Moves the carry weight of every living player wearing the bag by the change from
    /// what it weighed before, once per bag they hold, and only then changes the weight.
    /// </summary>
    static void ApplyBagWeight(StartOfRound round, Item bag)
    {
        float desired = DesiredBagWeight();
        // This runs every frame, so this is the usual path; work only happens when the setting
        // changes.
        if (Mathf.Abs(desired - bag.weight) < Epsilon)
        {
            return;
        }

        // What the bag costs a wearer, evaluated at the new weight and at the old,
        // each as Back Muscles counts it.
        float delta = BackMusclesCompat.Reduce(desired - 1f) - BackMusclesCompat.Reduce(bag.weight - 1f);

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            // Dead players are skipped here; ContentsWeight drops their contents as well.
            if (player == null || player.isPlayerDead)
            {
                continue;
            }

            int count = 0;
            // Every bag worn counts. The item-only slot and each regular slot holding one each add
            // one delta.
            if (player.ItemOnlySlot != null && player.ItemOnlySlot.itemProperties == bag)
            {
                count++;
            }

            foreach (GrabbableObject item in player.ItemSlots)
            {
                if (item != null && item.itemProperties == bag)
                {
                    count++;
                }
            }

            if (count > 0)
            {
                // 1 is the empty-handed carry weight, so the result never goes below it.
                player.carryWeight = Mathf.Max(1f, player.carryWeight + delta * count);
            }
        }

        // The item itself, so spawning a bag from now on weighs what the host set.
        bag.weight = desired;

        // Sent after the carry weights and the item weight have all moved, so listeners see the
        // final state.
        round.SendChangedWeightEvent();
    }

    /// <summary>
    /// Walks everyone's equipment and moves every player's carry weight by the change in
    /// what their bags' contents add, so items being put away or taken out follow on
    /// their own.
    ///
    /// The weight event fires once at the end, and only if the local player changed.
    /// </summary>
    static void ApplyContentsWeight(StartOfRound round)
    {
        bool changed = false;
        PlayerControllerB localPlayer = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            // Dead or uncontrolled players carry nothing from their bags.
            float target = player.isPlayerDead || !player.isPlayerControlled
                ? 0f
                : ContentsWeight(player);

            // A missing entry reads as 0, so the first pass applies the whole target.
            contentsApplied.TryGetValue(player, out float applied);
            float change = target - applied;
            if (Mathf.Abs(change) < Epsilon)
            {
                continue;
            }

            player.carryWeight = Mathf.Max(1f, player.carryWeight + change);
            contentsApplied[player] = target;
            // Only the local player's change raises the weight event; other players just have
            // their value moved.
            if (player == localPlayer)
            {
                changed = true;
            }
        }

        if (changed)
        {
            round.SendChangedWeightEvent();
        }
    }

    /// <summary>
    /// What a player's bags' contents weigh on them right now: everything inside every bag
    /// on them, with Back Muscles applied to the total, reduced by the host's setting.
    /// </summary>
    static float ContentsWeight(PlayerControllerB player)
    {
        SyncedSettings settings = HostSync.Current;
        if (!settings.CountContents)
        {
            return 0f;
        }

        // ContentsReduction is a percentage: 25 leaves 0.75 of the weight, and 100 or more removes
        // it entirely.
        float fraction = 1f - settings.ContentsReduction / 100f;
        if (fraction <= 0f)
        {
            return 0f;
        }

        HashSet<BeltBagItem> visited = Visited;
        // Cleared for each player, so a bag is counted at most once within one wearer's walk.
        visited.Clear();
        float raw = AddBag(player.ItemOnlySlot as BeltBagItem, visited);
        foreach (GrabbableObject item in player.ItemSlots)
        {
            raw += AddBag(item as BeltBagItem, visited);
        }

        // Back Muscles is applied once to the summed contents, not per item, and the host's
        // fraction comes after it.
        return BackMusclesCompat.Reduce(raw) * fraction;
    }

    /// <summary>
    /// Everything inside a bag, each item at <c>Item.weight - 1</c>, plus the contents of
    /// any bag nested inside it. Each bag is counted only once per player.
    /// </summary>
    static float AddBag(BeltBagItem bag, HashSet<BeltBagItem> visited)
    {
        // A bag already visited adds nothing, which also ends loops of bags nested inside each
        // other.
        if (bag == null || !visited.Add(bag) || bag.objectsInBag == null)
        {
            return 0f;
        }

        float total = 0f;
        foreach (GrabbableObject obj in bag.objectsInBag)
        {
            if (obj == null || obj.itemProperties == null)
            {
                continue;
            }

            // Only weight above the weightless 1 counts: an item at 1.2 adds 0.2, and anything at
            // or below 1 adds nothing.
            total += Mathf.Max(0f, obj.itemProperties.weight - 1f);

            // A nested bag's own contents count toward it, recursively.
            if (obj is BeltBagItem nested)
            {
                total += AddBag(nested, visited);
            }
        }

        return total;
    }
}
