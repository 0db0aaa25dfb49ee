/*
 * Manages two parts of the pocket dimension: an offscreen peek camera that renders into a texture
 * shown by a screen material, and per-cell linen pools areas that are built on demand and torn
 * down when idle. Each UpdatePools call stamps the last-use time of every cell a live player
 * stands in and builds any missing area through EnsurePools. It then destroys areas unused for
 * over ten unscaled seconds before calling UpdateWading. EnsurePools reads zipBuilt, slideBuilt
 * and lootSpotsBuilding as side outputs of BuildPools, so it resets them before and after each
 * build.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    private void DestroyPeek()
    {
        ClosePeek(true);
        peepholes.Clear();
    }

    private bool EnsurePeekCamera(PlayerControllerB player)
    {
        // Returns early only when both the camera and the material exist.
        if (peekCamera != null && peekMaterial != null) return true;
        var eye = player.gameplayCamera;
        // Without the player's gameplay camera there are no settings to copy, so nothing is
        // created and the caller gets false.
        if (eye == null) return false;
        if (peekTexture == null)
        {
            peekTexture = new RenderTexture(PeekTextureWidth, PeekTextureHeight, 24) { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
            peekTexture.Create();
        }
        if (peekCamera == null)
        {
            var go = new GameObject("BagOfHolding.PeekCamera") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            peekCamera = go.AddComponent<Camera>();
            // The eye camera's settings are copied first, then the target texture, field of view
            // and near plane are overridden.
            peekCamera.CopyFrom(eye);
            peekCamera.targetTexture = peekTexture;
            peekCamera.fieldOfView = HomeArrivalYaw;
            peekCamera.nearClipPlane = 0.05f;
            var hd = go.AddComponent<HDAdditionalCameraData>();
            var srcHd = eye.GetComponent<HDAdditionalCameraData>();
            // If copying the HDRP camera data fails, the failure is logged at debug level and the
            // new camera keeps its default HD data.
            if (srcHd != null) try { srcHd.CopyTo(hd); } catch (System.Exception e) { Plugin.Log.LogDebug($"Couldn't copy the camera settings for peeking: {e.Message}"); }
            // A disabled camera is not rendered automatically by Unity each frame.
            peekCamera.enabled = false;
        }
        if (peekMaterial == null) peekMaterial = MakePeekMaterial();
        // False when no material could be made, for example when neither a monitor material nor
        // the HDRP/Unlit shader is available.
        return peekMaterial != null;
    }

    private Material? MakePeekMaterial()
    {
        var monitor = StartOfRound.Instance != null ? StartOfRound.Instance.securityCameraScreen : null;
        Material? src = null;
        Texture? onCam = null;
        if (monitor != null)
        {
            src = monitor.onScreenMat;
            // Falls back to the first camera view's material when the monitor has no on-screen
            // material.
            if (src == null && monitor.cameraViews != null && monitor.cameraViews.Length > 0) src = monitor.cameraViews[0].cameraMaterial;
            onCam = monitor.cam != null ? monitor.cam.targetTexture : null;
        }
        Material mat;
        bool swapped = false;
        if (src != null)
        {
            mat = new Material(src) { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
            foreach (var prop in mat.GetTexturePropertyNames())
            {
                var tex = mat.GetTexture(prop);
                // Every texture slot that holds the monitor camera's output, or any render
                // texture, is pointed at the peek texture.
                if (tex != null && (tex == onCam || tex is RenderTexture)) { mat.SetTexture(prop, peekTexture); swapped = true; }
            }
        }
        else
        {
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null) return null;
            mat = new Material(shader) { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
        }
        // When no slot was swapped, including the fresh Unlit material, the picture goes into
        // whichever common color-map slots the shader has.
        if (!swapped) foreach (var prop in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex", "_EmissiveColorMap" })
            if (mat.HasProperty(prop)) mat.SetTexture(prop, peekTexture);
        Plugin.Log.LogDebug($"Peek screen: {(src != null ? src.name + " / " + src.shader.name : "HDRP/Unlit")}, picture {(swapped ? "swapped" : "set")}");
        return mat;
    }

    private static Vector3 PoolsCenter(int cell) => new Vector3(GridOrigin + cell * LiningSpacing, RoomHeight, PoolsZ);

    internal static int PoolsAt(Vector3 p)
    {
        // Rejects points outside the height band 1495 to 1510, or more than 39 units from the
        // pools' z line.
        if (p.y < 1495f || p.y > 1510f || Mathf.Abs(p.z - PoolsZ) > 39f) return -1;
        // Rounds to the nearest cell, so x = GridOrigin + 2.4 * LiningSpacing gives cell 2. Only
        // cells 0 to 7 count, and x must lie within 39 units of that cell's center.
        int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
        if (cell < 0 || cell >= 8 || Mathf.Abs(p.x - PoolsCenter(cell).x) > 39f) return -1;
        return cell;
    }

    /// <summary>
    /// Tiles are 5 units wide on a grid centered at the origin, so tile (0,0) sits at (-27.5, 0,
    /// -27.5) and tile (6,0) at (2.5, 0, -27.5).
    /// </summary>
    private static Vector3 PoolTileCenter(int i, int j) => new Vector3((i + 0.5f) * 5f - 30f, 0f, (j + 0.5f) * 5f - 30f);

    private static Vector3 PoolsArrival(int cell) => PoolsCenter(cell) + PoolTileCenter(6, 0) + new Vector3(0f, 0.1f, -1.2f);

    private void UpdatePools()
    {
        StartOfRound round = StartOfRound.Instance;
        var players = round != null ? round.allPlayerScripts : null;
        if (players != null) foreach (var p in players)
        {
            // Only living, player-controlled players keep a cell alive.
            if (p != null && p.isPlayerControlled && !p.isPlayerDead
                && PoolsAt(p.transform.position) is var cell && cell >= 0) { poolsLastUsed[cell] = Time.unscaledTime; EnsurePools(cell); }
        }
        List<int>? gone = null;
        // Expired cells are collected first because poolSpaces cannot be changed while it is being
        // enumerated.
        foreach (var (cell, p) in poolSpaces)
        {
            // A cell with no recorded timestamp is removed as well.
            if (!poolsLastUsed.TryGetValue(cell, out float last) || Time.unscaledTime - last > 10f)
                (gone ??= new()).Add(cell);
        }
        if (gone != null) foreach (var cell in gone)
        {
            if (poolSpaces[cell].Root != null) Destroy(poolSpaces[cell].Root);
            poolSpaces.Remove(cell);
            poolsLastUsed.Remove(cell);
        }
        UpdateWading();
    }

    private void DestroyPools()
    {
        foreach (var cell in poolSpaces)
        {
            var pools = cell.Value;
            if (pools.Root != null) Destroy(pools.Root);
        }
        poolSpaces.Clear();
        poolsLastUsed.Clear();
    }

    private void EnsurePools(int cell)
    {
        // An entry whose Root has been destroyed is rebuilt.
        if (poolSpaces.TryGetValue(cell, out var existing) && existing.Root != null) return;
        if (NoLore) return;
        EnsureMaterials();
        EnsureCutEdge();
        EnsureLiningMaterials();
        EnsureLampMaterials();
        EnsurePoolMaterials();
        if (roomRoot == null)
        {
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            DontDestroyOnLoad(roomRoot);
        }
        var layer = RoomLayer;
        var root = new GameObject($"BagLinenPools{cell}") { layer = layer };
        root.transform.SetParent(roomRoot.transform, false);
        root.transform.position = PoolsCenter(cell);
        AddPoolsReverb(root);
        // Seeding from the cell index rebuilds the same layout each time; cell 2 gives 31337 +
        // 15838 = 47175.
        var rng = new System.Random(31337 + cell * 7919);
        Pools p = new() { Root = root };
        // Cleared so that leftovers from an earlier build are not attached to this cell.
        zipBuilt = null; slideBuilt = null;
        lootSpotsBuilding.Clear();
        p.Hole = BuildPools(root, rng, layer, p.Water, cell);
        p.Zip = zipBuilt; p.Slide = slideBuilt;
        zipBuilt = null; slideBuilt = null;
        // Restores the open zip for cells listed in poolZip.
        if (p.Zip != null && poolZip.Contains(cell)) ShowZipOpen(p.Zip);
        poolSpaces[cell] = p;
        // Passes a copy because the shared list is cleared on the next line.
        HostPoolsLoot(cell, root, new List<Vector3>(lootSpotsBuilding));
        lootSpotsBuilding.Clear();
        Plugin.Log.LogInfo($"Built the linen pools behind room {cell}.");
    }
}
