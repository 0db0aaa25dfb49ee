/*
 * Forwards hard collisions of the object it is attached to as clinks through its PocketDimension
 * owner, rate-limited so one bouncing impact yields few sounds.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    // ---------------------------------------------------------------
    //  Clinks when the object it sits on hits something hard enough.
    // ---------------------------------------------------------------
    internal sealed class CanClatter : MonoBehaviour
    {
        public PocketDimension Owner;
        private float quietUntil;

        private void OnCollisionEnter(Collision collision)
        {
            float impact = collision.relativeVelocity.magnitude;
            if (Owner == null || impact < 0.6f || Time.time < quietUntil) return;

            quietUntil = Time.time + 0.08f;
            // Loudness is impact over four, so a 2.0 relative speed clinks at 0.5.
            Owner.Clink(transform.position, impact / 4f);
        }
    }
}
