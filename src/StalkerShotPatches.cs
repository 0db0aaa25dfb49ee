using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// The patchwork's hitbox lets shotgun hits through, so after a shot fired by
    /// the local player every living patchwork close enough to the line of fire,
    /// and not behind a wall, is struck and hurt - more the nearer it is.
    /// </summary>
    [HarmonyPatch]
    internal static class StalkerShotPatches
    {
        /// <summary>
        /// Shots only count out to this far along the aim, measured from the muzzle.
        /// </summary>
        const float Reach = 15f;
        /// <summary>
        /// The pattern's catch radius grows from 0.6 at the muzzle to this at Reach. Halfway, at
        /// 7.5, it's 1.6.
        /// </summary>
        const float Spread = 2.6f;

        [HarmonyPostfix, HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
        static void Shot(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            var holder = __instance.playerHeldBy;
            // Only the shooter's own client runs this, so each shot is counted once and not once
            // per client.
            if (holder == null || holder != WheelController.LocalPlayer) return;
            var aim = shotgunForward.normalized;
            // This loops over a copy, so the loop still works if striking or hurting one changes
            // All.
            foreach (var walk in PatchworkBody.All.ToArray())
            {
                if (walk == null || walk.Dying) continue;
                var hitbox = walk.GetComponentInChildren<StalkerHitbox>()?.GetComponent<BoxCollider>();
                if (hitbox == null) continue;
                var ahead = Vector3.Dot(hitbox.bounds.center - shotgunPosition, aim);
                // `ahead` is how far the hitbox centre is along the aim. Up to 0.5 behind the
                // muzzle still counts.
                if (ahead < -0.5f || ahead > Reach) continue;
                // This is clamped to the muzzle, so a point just behind it is tested from the
                // muzzle itself.
                var onLine = shotgunPosition + aim * Mathf.Max(0f, ahead);
                var point = hitbox.ClosestPoint(onLine);
                // only what's close to the centre of the pattern it could catch at that range
                if (Vector3.Distance(point, onLine) > Mathf.Lerp(0.6f, Spread, Mathf.Clamp01(ahead / Reach))) continue;
                // a wall between it and the gun is the same as missing
                if (Physics.Linecast(shotgunPosition, point, 2305,
                        QueryTriggerInteraction.Ignore)) continue;
                walk.Struck(holder, true);
                // The damage goes by distance to the nearest point of the hitbox, not its centre:
                // under 3.7 gives 5, under 6 gives 3, beyond that 2.
                var distance = Vector3.Distance(shotgunPosition, point);
                PocketDimension.Instance?.PatchworkHurt(walk, distance < 3.7f ? 5 : distance < 6f ? 3 : 2);
            }
        }
    }

    /// <summary>
    /// Which of the tapes have been found, kept for each save file as a set of bits.
    /// </summary>
    internal static class TapeSave
    {
        const string Key = "BagOfHolding_TapesFound";
        /// <summary>
        /// Kinds 0 to 8 are bits 0 to 8 of `found`.
        /// </summary>
        public static int Total => 9;
        public static event System.Action AllFound;
        static string SaveFile => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        static string loadedFor;
        static int found;

        static void Load()
        {
            var save = SaveFile;
            // This is cached by save file name, so switching saves reloads. No save file means
            // nothing is found.
            if (loadedFor == save) return;
            loadedFor = save;
            found = 0;
            if (string.IsNullOrEmpty(save)) return;
            try { if (ES3.KeyExists(Key, save)) found = ES3.Load<int>(Key, save, 0); }
            catch { found = 0; }
        }

        public static bool Has(int kind) { Load(); return kind >= 0 && kind < Total && (found & (1 << kind)) != 0; }
        public static int Count { get { Load(); var n = 0; for (int i = 0; i < Total; i++) if ((found & (1 << i)) != 0) n++; return n; } }
        public static bool All => Count >= Total;

        public static void Found(int kind)
        {
            // Has loads first, so the bit is added to the open save's set. A repeat or
            // out-of-range kind does nothing, so AllFound fires once, on the last new tape.
            if (kind < 0 || kind >= Total || Has(kind)) return;
            found |= 1 << kind;
            var n = Count;
            Plugin.Log.LogInfo($"A tape's been found: {n} of {Total} this save.");
            if (n < Total) return;
            Plugin.Log.LogInfo("Every tape's been found, this save.");
            // A handler's failure is caught, so the tape stays counted.
            try { AllFound?.Invoke(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Something waiting on every tape being found went wrong: {ex}"); }
        }

        public static void Save()
        {
            Load();
            var save = SaveFile;
            // An empty set is never written. Reset deletes the key instead.
            if (string.IsNullOrEmpty(save) || found == 0) return;
            try { ES3.Save(Key, found, save); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Couldn't save which tapes have been found: {ex.Message}"); }
        }

        public static void Reset()
        {
            var save = SaveFile;
            // Marking this as loaded stops the next Load from reading the key back before it's
            // deleted.
            loadedFor = save;
            found = 0;
            if (string.IsNullOrEmpty(save)) return;
            try { ES3.DeleteKey(Key, save); } catch { }
        }
    }

    /// <summary>
    /// Blinks a bead and its light on one of the tapes until that tape has been
    /// found; after that it stays dark and stops updating.
    /// </summary>
    internal sealed class TapeBlink : MonoBehaviour
    {
        const float Every = 1.4f;
        const float Lit = 0.35f;
        PocketDimension owner;
        int kind;
        MeshRenderer bead;
        Light glow;
        Material on, off;
        float phase;
        bool shown = true, wasOn;

        internal void Init(PocketDimension owner, int kind, MeshRenderer bead, Light glow, Material on, Material off)
        {
            this.owner = owner;
            this.kind = kind;
            this.bead = bead;
            this.glow = glow;
            this.on = on;
            this.off = off;
            // A random start in the cycle keeps the tapes from blinking in step.
            phase = Random.value * Every;
        }

        void Update()
        {
            if (owner == null || bead == null || glow == null) return;
            var done = owner.TapeFound(kind);
            // With Every 1.4 and Lit 0.35, the bead is lit for the first 0.35 s of each 1.4 s.
            var on = !done && (Time.time + phase) % Every < Lit;
            // `shown == done` catches the first frame after the tape is found, so the bead is
            // switched off even when `on` hasn't changed.
            if (on != wasOn || shown == done)
            {
                wasOn = on;
                shown = !done;
                bead.sharedMaterial = on ? this.on : off;
                glow.enabled = on;
            }
            // Once the tape's been found the bead stays dark.
            if (done) enabled = false;
        }
    }
}
