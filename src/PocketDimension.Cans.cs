using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace BagOfHolding
{
    /// <summary>Client-side pocket-dimension experience, one room per bag owner.</summary>
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>An aluminium pull-tab can: body, a label strip, lid, base, tab, and an
        /// opening that stays hidden until the can is opened.</summary>
        private GameObject MakeCan(GameObject parent, int layer)
        {
            var can = new GameObject("BeerCan") { layer = layer };
            can.transform.SetParent(parent.transform, false);
            const float r = CanRadius, h = 0.1150f;
            // Unity's cylinder primitive is 1 unit wide and 2 tall, so the body scale is r * 2
            // across and h * 0.5 up, which gives a can 0.066 wide and 0.115 tall.
            Round(can, "Body", Vector3.zero, new Vector3(r * 2f, h * 0.5f, r * 2f),
                PrimitiveType.Cylinder, canBody, layer);
            // The label is slightly wider than the body (0.067 against 0.066), so it shows over it
            // instead of competing for depth. A height scale of 0.040 makes it 0.08 tall.
            Round(can, "Label", new Vector3(0f, -0.004f, 0f),
                new Vector3(0.067f, LabelHalfHeight, 0.067f), PrimitiveType.Cylinder, canLabel, layer);
            Round(can, "Lid", new Vector3(0f, h * 0.5f + 0.001f, 0f),
                new Vector3(r * 1.8f, FridgeDoorInset, r * 1.8f), PrimitiveType.Cylinder, metal, layer);
            Round(can, "Base", new Vector3(0f, -h * 0.5f - 0.001f, 0f),
                new Vector3(r * 1.8f, FridgeDoorInset, r * 1.8f), PrimitiveType.Cylinder, metal, layer);
            Block(can, "Tab", new Vector3(0f, h * 0.5f + 0.005f, 0.008f),
                new Vector3(RugThick, 0.002f, 0.020f), metal, layer, false);
            // The opening on top stays hidden until the can is opened.
            Round(can, CanOpening, new Vector3(0f, h * 0.5f + 0.0044f, -0.0145f),
                new Vector3(0.017f, 0.0004f, 0.013f), PrimitiveType.Cylinder, canHole, layer)
                .SetActive(false);
            return can;
        }

        /// <summary>Show the opening on top: the can is open now, whoever is holding it.</summary>
        private static void OpenCan(GameObject can)
        {
            // The child is found by the CanOpening name given in MakeCan. A null can, or a can
            // without that child, is left as it is.
            var opening = can != null ? can.transform.Find(CanOpening) : null;
            if (opening != null) opening.gameObject.SetActive(true);
        }

        /// <summary>Materials for the fridge and its cans, made once.</summary>
        private void EnsureFridgeMaterials()
        {
            // If any one of these is missing, all four materials below are made again.
            // EnsureFridgeLooks fills in only the ones that are still null.
            if (fridgeBody != null && fridgeChrome != null && fridgeInside != null
                && canBody != null && canLabel != null
                && canHole != null) return;
            // These materials use the fabric material's shader, so fabric must exist first.
            var litShader = fabric.shader;
            EnsureFridgeLooks(litShader);
            fridgeInside = NewMaterial(litShader, "BagRoomFridgeInside", null,
                new Color(0.83f, 0.82f, TubWide), 0.25f);
            canBody = NewMaterial(litShader, "BagRoomCan", null,
                new Color(0.8f, 0.6f, 0.2f), 0.75f);
            if (canBody.HasProperty("_Metallic")) canBody.SetFloat("_Metallic", 0.85f);
            var label = LoadEmbeddedImage(LabelResource);
            // Without the embedded label image, the label is a plain colour. Repeat lets the image
            // wrap round the cylinder.
            if (label != null)
            {
                label.name = "BagRoomCanLabel";
                label.hideFlags = HideFlags.HideAndDontSave;
                label.wrapMode = TextureWrapMode.Repeat;
            }
            canLabel = NewMaterial(litShader, "BagRoomCanLabel", label,
                label != null ? Color.white : new Color(TubSide, 0.12f, 0.35f), 0.55f);
            canHole = NewMaterial(litShader, "BagRoomCanHole", null,
                new Color(ScreamChance, 0.008f, SeamWidth), 0.1f);
        }

        /// <summary>Crosshair text for the fridge the local player is looking at, if any.</summary>
        private bool FridgeLook(PlayerControllerB player, Collider looked)
        {
            // Only the fridge in the cell the player stands in counts, even if another fridge's
            // collider is under the crosshair.
            int cell = CellAt(player.transform.position);
            lookingAtFridge = cell >= 0 && fridges.TryGetValue(cell, out var fridge)
                && fridge.Colliders.Contains(looked);
            if (!lookingAtFridge) return false;
            // HandleFridgeInteract refuses with the same checks in the same order, so keep the two
            // in step. The daily limit is two cans.
            player.cursorTip.text = waitingForBeer ? "" : !roomPowered ? NoPowerTip :
                MyBeersToday >= BeersPerDay ? "That's enough for today" :
                GameAccess.FirstEmptyItemSlot(player, null) == -1 ? "Your inventory is full" :
                "Grab a drink : [" + InteractKey() + "]";
            return true;
        }

        /// <summary>Interact while looking at the fridge: take the can, unless we just did.</summary>
        private bool HandleFridgeInteract(PlayerControllerB player)
        {
            // This returns false only when no fridge is looked at. Every refusal below still
            // returns true, so the press is used up here.
            if (!lookingAtFridge) return false;
            if (!roomPowered) return true; // dark, cold and unplugged: nothing
            if (waitingForBeer || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation
                || player.isPlayerDead || MyBeersToday >= BeersPerDay
                || GameAccess.FirstEmptyItemSlot(player, null) == -1) return true;
            int cell = CellAt(player.transform.position);
            if (cell < 0 || !fridges.ContainsKey(cell)) return true;
            RequestBeer(cell, player);
            return true;
        }

        /// <summary>Four swallows at the can, for as long as it is still there.</summary>
        private IEnumerator Gulps(Transform can)
        {
            // The loop stops early once the can is destroyed. A gulp lasts 0.26 s, at most about
            // 0.29 s at pitch 0.9, so at 0.3 s apart they never overlap.
            for (int i = 0; i < 4 && can != null; i++)
            {
                PlayAt(can.position, GulpClip(), 0.9f, Random.Range(0.9f, 1.08f));
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>Turn the carried can loose, own physics body and a knock to make.</summary>
        private void Toss(GameObject can, Vector3 velocity)
        {
            // The can keeps its world position and rotation as it leaves the holder.
            can.transform.SetParent(null, true);
            // The whole can goes on the Props layer.
            var propLayer = LayerMask.NameToLayer("Props");
            // A missing Props layer (-1) leaves the layers as they were. The true argument also
            // reaches the hidden opening.
            if (propLayer >= 0)
                foreach (var t in can.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = propLayer;
            var col = can.AddComponent<CapsuleCollider>();
            col.radius = CanRadius; col.height = 0.123f;
            var body = can.AddComponent<Rigidbody>();
            body.mass = 0.05f;
            body.velocity = velocity;
            body.angularVelocity = Random.insideUnitSphere * 12f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // A light, fast-moving can could pass through thin geometry with discrete checks.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            can.AddComponent<CanClatter>().Owner = this;
            // The can is gone after 15 s whether or not it has landed.
            Destroy(can, 15f);
        }
    }
}
