using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// The bag's goody: a little sticky note you can read off in your hand. It is a grabbable
/// <see cref="PhysicsProp"/> with the pocket dimension's note as its mesh.
/// </summary>
internal static class NoteItem
{
    // The sticky note's prefab hash. It's arbitrary as long as it doesn't collide with
    // another mod's hash.
    private const uint PrefabHash = 2963635230u;

    internal static GameObject Prefab;
    internal static Item Properties;
    internal const string NoteName = "Old sticky note";

    /// <summary>
    /// Build the prefab and add it to the network prefab list. Run from
    /// <c>GameNetworkManager.Start</c>; does nothing if it already exists or there is no
    /// network manager.
    /// </summary>
    internal static void Register()
    {
        NetworkManager network = NetworkManager.Singleton;
        // Repeat calls return early, so the prefab and its holder are built only once.
        if (Prefab != null || network == null)
        {
            return;
        }

        // The holder stays inactive, so the template never runs Awake, Start or Update and never
        // shows in a scene. It also survives scene loads.
        GameObject holder = new GameObject("BagOfHoldingPrefabs")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        GameObject prefab = new GameObject("BagOfHoldingStickyNote");
        prefab.transform.SetParent(holder.transform, false);

        // Match stock props: the "Props" layer and the PhysicsProp tag.
        int layer = LayerMask.NameToLayer("Props");
        // Falls back to layer 6 when no layer is named Props.
        prefab.layer = layer >= 0 ? layer : 6;
        prefab.tag = "PhysicsProp";

        NetworkObject networkObject = prefab.AddComponent<NetworkObject>();
        // The hash field isn't public, so write it through reflection.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, PrefabHash);

        prefab.AddComponent<MeshFilter>();
        MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();

        // A box collider so the note can rest on the ship and be grabbed; dressing sizes it.
        prefab.AddComponent<BoxCollider>();

        // Dressing copies the note's audio settings onto this.
        prefab.AddComponent<AudioSource>();

        GrabbableObject grabbable = (GrabbableObject)prefab.AddComponent<PhysicsProp>();
        grabbable.grabbable = true;
        grabbable.mainObjectRenderer = renderer;

        // Marks copies we build ourselves so the late-copy patch below can dress them.
        prefab.AddComponent<BagNoteMarker>();

        try
        {
            network.AddNetworkPrefab(prefab);
            // Prefab is set only after registration succeeds. On failure it stays null, so a later
            // Register call tries again.
            Prefab = prefab;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Couldn't register the sticky note item: " + e.Message);
            Object.Destroy(holder);
        }
    }

    /// <summary>
    /// Dress an instance (the prefab or a copy) as a sticky note. Returns false if the
    /// note isn't available.
    /// </summary>
    internal static bool Dress(GameObject target)
    {
        // Returning false leaves the target's itemProperties null, which lets the Start prefix
        // retry on a marked copy.
        if (!PocketDimension.EnsureNote(false) || PocketDimension.NoteSource == null)
        {
            return false;
        }

        GameObject source = PocketDimension.NoteSource;
        GrabbableObject sourceGrabbable = source.GetComponent<GrabbableObject>();

        // Built once and shared by every dressed instance; later calls only redo the per-object
        // setup below.
        if (Properties == null)
        {
            // Clone the note's own Item so scanning, display, and Read Note keep working.
            if (sourceGrabbable == null || sourceGrabbable.itemProperties == null)
            {
                return false;
            }

            Properties = Object.Instantiate(sourceGrabbable.itemProperties);
            Properties.name = "BagOfHoldingStickyNote";
            Properties.itemName = NoteName;
            Properties.spawnPrefab = Prefab;
            Properties.itemSpawnsOnGround = false;
            Properties.canBeGrabbedBeforeGameStart = true;
            Properties.isScrap = false;
        }

        // The note's world scale becomes our local scale, so sizes match while our parents are
        // unscaled.
        target.transform.localScale = source.transform.lossyScale;
        target.GetComponent<MeshFilter>().sharedMesh = PocketDimension.NoteMesh;
        ((Renderer)target.GetComponent<MeshRenderer>()).sharedMaterial = PocketDimension.NoteMaterial;

        BoxCollider collider = target.GetComponent<BoxCollider>();
        // Without a source collider, the box keeps its default size.
        if (source.TryGetComponent(out BoxCollider sourceCollider))
        {
            collider.size = sourceCollider.size;
            collider.center = sourceCollider.center;
        }

        BeerItem.CopyAudio(source.GetComponent<AudioSource>(), target.GetComponent<AudioSource>());

        target.GetComponent<GrabbableObject>().itemProperties = Properties;
        return true;
    }
}

/// <summary>Tags an item we built as a sticky note so the late-copy patch can dress it.</summary>
internal sealed class BagNoteMarker : MonoBehaviour { }

/// <summary>
/// Hooks the sticky note into the game.
/// </summary>
internal static class NoteItemPatches
{
    // Register the network prefab once the network manager starts.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    private static void RegisterPrefab() => NoteItem.Register();

    // Once the round starts and the note is available, dress the prefab.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void DressPrefab()
    {
        // Skips dressing when registration failed or the note can't be ensured.
        if (NoteItem.Prefab != null && PocketDimension.EnsureNote(true))
        {
            NoteItem.Dress(NoteItem.Prefab);
        }
    }

    // Safety net for the sticky note: a marked copy that never got its itemProperties
    // dressed is dressed before its own Start runs.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GrabbableObject), "Start")]
    private static void DressLateCopy(GrabbableObject __instance)
    {
        // Only marked copies still lacking itemProperties are dressed, so copies of an already
        // dressed prefab skip this. As a prefix, it runs before Start reads them.
        if (__instance.itemProperties == null && __instance.GetComponent<BagNoteMarker>() != null)
        {
            NoteItem.Dress(__instance.gameObject);
        }
    }
}
