using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// The host's config frozen into a message payload. The clients' configs have to agree, so
/// the host's wins whenever Bag of Holding is running on server and client alike. A different
/// mod version on either side means the host's behaviour isn't safe to follow, and the client
/// turns the mod off for that lobby instead.
/// </summary>
internal readonly struct SyncedSettings
{
    public readonly int BagPounds;
    public readonly bool CountContents;
    public readonly int ContentsReduction;
    public readonly bool AllowWeapons;
    public readonly bool PocketDimension;
    public readonly bool PortableCharger;
    public readonly float ChairHealRate;
    public readonly bool DisableLore;

    /// <summary>
    /// Every instance comes through here, both from the local config and from the host's payload,
    /// so out-of-range host values are clamped on the client too.
    /// </summary>
    public SyncedSettings(int bagPounds, bool countContents, int contentsReduction,
        bool allowWeapons, bool pocketDimension, bool portableCharger, float chairHealRate, bool disableLore)
    {
        DisableLore = disableLore;
        // Clamp passes NaN through because every comparison with it fails, so NaN is mapped to 1
        // first. For example, 25 becomes 10 and 0.5 becomes 1.
        ChairHealRate = Mathf.Clamp(float.IsNaN(chairHealRate) ? 1f : chairHealRate, 1f, 10f);
        PortableCharger = portableCharger;
        PocketDimension = pocketDimension;
        // For example, 150 becomes 100 and -5 becomes 0. ContentsReduction is held to 0..100, so
        // the "100 - reduction" in ToString stays within 0..100.
        BagPounds = Mathf.Clamp(bagPounds, 0, 100);
        CountContents = countContents;
        ContentsReduction = Mathf.Clamp(contentsReduction, 0, 100);
        AllowWeapons = allowWeapons;
    }

    /// <summary>
    /// Read fresh on each call, so a config edit shows up on the next frame.
    /// </summary>
    public static SyncedSettings FromConfig() => new(
        Plugin.BagWeight.Value,
        Plugin.CountContentsWeight.Value,
        Plugin.ContentsWeightReduction.Value,
        Plugin.AllowWeapons.Value,
        Plugin.PocketDimension.Value,
        Plugin.PortableCharger.Value,
        Plugin.ChairHealRate.Value,
        Plugin.DisableLore.Value);

    /// <summary>
    /// The values used while neither this machine's config nor the host's settings apply.
    /// </summary>
    public static readonly SyncedSettings Vanilla =
        new(16, false, 50, false, false, false, 1f, false);

    /// <summary>
    /// Used to detect config changes and to avoid repeat logging. Approximately lets a float that
    /// was sent unchanged compare equal.
    /// </summary>
    public bool Equals(SyncedSettings o) =>
        BagPounds == o.BagPounds && CountContents == o.CountContents
        && ContentsReduction == o.ContentsReduction && AllowWeapons == o.AllowWeapons
        && PocketDimension == o.PocketDimension && PortableCharger == o.PortableCharger
        && Mathf.Approximately(ChairHealRate, o.ChairHealRate) && DisableLore == o.DisableLore;

    public override string ToString() =>
        $"bag {BagPounds} lb, contents {(CountContents ? $"counted at {100 - ContentsReduction}%" : "weightless")}, " +
        $"weapons {(AllowWeapons ? "allowed" : "not allowed")}, pocket dimension {(PocketDimension ? "on" : "off")}, " +
        $"portable charger {(PortableCharger ? "on" : "off")}, chair heals {ChairHealRate:0.#} HP/s, lore {(DisableLore ? "off" : "on")}";
}
