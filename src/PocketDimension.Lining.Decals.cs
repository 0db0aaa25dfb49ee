/*
 * Builds the bag lining's dressing and sound. UpdateLiningAmbience is meant to be called
 * repeatedly, since it moves values by Time.deltaTime. From the audio listener's position it fades
 * one shared, unpositioned drone source in and out, and it schedules Knocks coroutines that play
 * at random points around the listener. The drone and knock clips are synthesised once from fixed
 * seeds and cached in droneClip and knockClip. The Ensure methods fill their material fields on
 * first call; every decal material comes from DecalMaterial, which uses the cached shader from
 * LitShader. ChooseLiningHoles yields the floor rectangles that LiningBlood keeps its floor
 * splashes off, and the static markLift is shared by every PlaceDecal call.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Instantiates the template under root at a local position and yaw, puts every transform in
    /// its hierarchy on the layer, then lifts it so the lowest mesh point, measured in root's space
    /// by BoundsIn, ends up at FridgeDoorGap. For example, a prop whose bounds reach down to -0.4
    /// is raised by FridgeDoorGap + 0.4.
    /// </summary>
    private static GameObject DropProp(GameObject root, GameObject template, Vector3 at, float yaw, int layer)
    {
        // false keeps the template's local transform values under the new parent instead of
        // holding its world pose.
        var inst = Object.Instantiate(template, root.transform, false);
        inst.transform.localPosition = at;
        inst.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        var filters = new List<MeshFilter>(inst.GetComponentsInChildren<MeshFilter>());
        foreach (var t in inst.GetComponentsInChildren<Transform>())
        {
            t.gameObject.layer = layer;
        }

        var bounds = BoundsIn(root.transform, filters);
        // sit it on the floor by its lowest point
        inst.transform.localPosition += Vector3.up * (FridgeDoorGap - bounds.min.y);
        return inst;
    }

    /// <summary>
    /// Returns the piece's footprint on the XZ plane, taken from its renderers' world bounds,
    /// measured relative to origin and grown by margin on every side; the Rect's y fields hold z.
    /// Example: bounds spanning x 2 to 4 with origin.x 1 and margin 0.5 give xMin 0.5 and width 3.
    /// </summary>
    private static Rect FloorArea(GameObject piece, Vector3 origin, float margin)
    {
        var any = false;
        var bounds = new Bounds();
        foreach (var renderer in piece.GetComponentsInChildren<Renderer>())
        {
            // The first renderer seeds the bounds, because encapsulating into a default Bounds
            // would drag the box out to the world origin.
            if (!any)
            {
                bounds = renderer.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        if (!any)
        {
            // With no renderers the footprint shrinks to a square 2 × margin wide, centred on the
            // piece's position.
            bounds = new Bounds(piece.transform.position, Vector3.zero);
        }

        return new Rect(bounds.min.x - origin.x - margin, bounds.min.z - origin.z - margin,
            bounds.size.x + 2f * margin, bounds.size.z + 2f * margin);
    }

    // the lining's sound: a low drone while you're in it (louder and deeper in a pocket, faint past the far
    // end), and now and then a few knocks from somewhere off to the side
    private void UpdateLiningAmbience()
    {
        // With no round or no listener, locus stays null, so lining is -1, underwater is false and
        // wanted is 0: the drone simply fades out.
        var locus = StartOfRound.Instance != null && StartOfRound.Instance.audioListener != null
            ? StartOfRound.Instance.audioListener.transform.position
            : (Vector3?)null;
        var lining = locus.HasValue && Enabled ? LiningAt(locus.Value) : -1;
        // Set only outside the lining while the listener stands in a pocket, as PocketAt reports
        // it.
        var underwater = lining < 0 && locus.HasValue && Enabled && PocketAt(locus.Value) >= 0;
        // The locus! read is only reached when lining is 0 or more, which requires locus to have a
        // value. The 2430 test uses world z.
        var wanted = underwater ? PocketDroneVolume
            : lining < 0 ? 0f
            : locus!.Value.z > 2430f ? ClosetDroneVolume
            : DroneVolume;
        // The source is made on the first call that wants sound and is kept across scene loads;
        // the clip is built once and shared through droneClip.
        if (wanted > 0f && drone == null)
        {
            var go = new GameObject("BagLiningDrone");
            DontDestroyOnLoad(go);
            drone = go.AddComponent<AudioSource>();
            drone.clip = droneClip ??= MakeDrone();
            drone.loop = true;
            drone.spatialBlend = 0f; // not positioned: heard the same everywhere
            // Starts silent so the first play fades in rather than jumping to full volume.
            drone.volume = 0f;
            if (sfxMixer != null)
            {
                drone.outputAudioMixerGroup = sfxMixer;
            }
        }

        if (drone != null)
        {
            // Volume moves 0.12 per second toward its target, so a change of 0.24 takes two
            // seconds.
            drone.volume = Mathf.MoveTowards(drone.volume, wanted, Time.deltaTime * 0.12f);
            // Pitch only moves while sound is wanted, so a fading drone keeps whatever pitch it
            // last had.
            if (wanted > 0f)
            {
                drone.pitch = Mathf.MoveTowards(drone.pitch, underwater ? PocketDronePitch : 1f,
                    Time.deltaTime * 0.5f);
            }

            if (wanted > 0f && !drone.isPlaying)
            {
                drone.Play();
            }

            // Stopped only after the fade reaches zero, so leaving the lining never cuts the drone
            // off abruptly.
            if (wanted <= 0f && drone.volume <= 0f && drone.isPlaying)
            {
                drone.Stop();
            }
        }

        // knocks only while in the lining with the drone at full strength
        if (lining < 0 || wanted < DroneVolume)
        {
            // Resetting to 0 marks "not scheduled", so the next stretch at full strength begins
            // with a fresh 12 to 30 second wait instead of knocking at once. The test uses the
            // target volume, not drone.volume.
            nextKnock = 0f;
            return;
        }

        if (nextKnock <= 0f)
        {
            nextKnock = Time.time + Random.Range(12f, 30f);
        }

        if (Time.time < nextKnock)
        {
            return;
        }

        // The next knock is booked before this one starts, with a gap from ScreamAway up to 50
        // seconds.
        nextKnock = Time.time + Random.Range(ScreamAway, 50f);
        // somewhere 14 to 24 metres off in any direction
        var toward = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward *
                     Random.Range(14f, 24f);
        // The point is placed relative to the listener, at a height of 0.2 to 1.8 metres above it.
        var at = locus!.Value + toward + Vector3.up * Random.Range(0.2f, 1.8f);
        // 30% of the time a single heavy knock; otherwise Random.Range with int arguments excludes
        // the top, giving 2, 3 or 4 knocks.
        StartCoroutine(Knocks(at, Random.value < 0.3 ? 1 : Random.Range(2, 5)));
    }

    // the knocking itself: one heavy knock, or two to four lighter ones, from a point in the room
    private IEnumerator Knocks(Vector3 at, int count)
    {
        // Built on first use and shared by every knock after that.
        knockClip ??= MakeKnock();
        var go = new GameObject("BagLiningKnock");
        go.transform.position = at;
        var source = go.AddComponent<AudioSource>();
        // Fully 3D: full loudness within 6 metres, fading linearly to silence at CellSize. Doppler
        // is off so a moving listener doesn't bend the pitch.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 6f;
        source.maxDistance = CellSize;
        source.dopplerLevel = 0f;
        if (sfxMixer != null)
        {
            source.outputAudioMixerGroup = sfxMixer;
        }

        var heavy = count == 1; // a lone knock: lower and louder
        for (var k = 0; k < count; k++)
        {
            // Lighter knocks each get their own pitch between SmallChairBackTop and 1.06, so a run
            // of them doesn't sound copied.
            source.pitch = heavy ? 0.55f : Random.Range(SmallChairBackTop, 1.06f);
            source.PlayOneShot(knockClip, heavy ? 1f : 0.75f);
            // The wait also follows the last knock, so the source lives on for a little while
            // after it.
            yield return new WaitForSeconds(Random.Range(0.28f, 0.45f));
        }

        // The extra 1.5 seconds lets the last 0.25-second clip finish, including when it is
        // stretched by the heavy knock's 0.55 pitch.
        Destroy(go, 1.5f);
    }



    /// <summary>
    /// Fixed seeds and fixed frequencies, so every run builds the same 8-second mono clip at Rate
    /// samples per second.
    /// </summary>
    private static AudioClip MakeDrone()
    {
        // 9s of brown noise, then 8s of three low partials under a slow swell, with the noise mixed in under them
        var spare = new float[Rate * 9];
        var rng = new System.Random(11);
        var w = 0f;
        var low = 0f;
        for (var i = 0; i < spare.Length; i++)
        {
            // A leaky random walk: each step adds a little white noise and divides by 1.02,
            // pulling w back toward zero; low then smooths it further with a one-pole filter.
            w = (w + 0.02f * ((float)rng.NextDouble() * 2f - 1f)) / 1.02f;
            low += (w - low) * 0.05f;
            spare[i] = low * 9f;
        }

        var data = new float[Rate * 8];
        for (var i = 0; i < Rate * 8; i++)
        {
            var t = i / (float)Rate;
            var tau = 2f * Mathf.PI * t;
            // the first second crossfades with the ninth, so the noise loops without a seam
            var noise = i < Rate ? spare[i] * (i / (float)Rate) + spare[Rate * 8 + i] * (1f - i / (float)Rate) : spare[i];
            // The swell has an 8-second period, one cycle per clip, and runs between 0.5 and 1.
            var swell = 0.75f + 0.25f * Mathf.Sin(tau / 8f);
            // 41, 41.5 and 82.125 Hz each complete a whole number of cycles in 8 seconds (328, 332
            // and 657), so the tones loop seamlessly. The first two beat against each other twice
            // a second.
            var s = 0.32f * Mathf.Sin(tau * 41f) + 0.22f * Mathf.Sin(tau * 41.5f + 0.7f) +
                    0.12f * Mathf.Sin(tau * 82.125f);
            data[i] = swell * s + 0.5f * noise;
        }

        // normalised to a peak of 0.9
        var peak = 0.001f;
        foreach (var v in data)
        {
            peak = Mathf.Max(peak, Mathf.Abs(v));
        }

        for (var i = 0; i < data.Length; i++)
        {
            data[i] *= 0.9f / peak;
        }

        var clip = AudioClip.Create("BagLiningDrone", data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A quarter second of mono audio from seed 3, so it is identical every run. By the clip's end
    /// the thud has decayed to about e^-7 of its start, and the ring and the rumble fade faster
    /// still. The clip is scaled by 0.8 rather than normalised.
    /// </summary>
    private static AudioClip MakeKnock()
    {
        // a quarter second: a low thud, a higher ring, and a short rumble
        var data = new float[(int)(Rate / 4f)];
        var rng = new System.Random(3);
        var low = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            var t = i / (float)Rate;
            // Filtered white noise: each sample moves 15% of the way toward a fresh random value.
            low += ((float)rng.NextDouble() * 2f - 1f - low) * 0.15f; // some low rumbling in it
            var body = Mathf.Sin(2f * Mathf.PI * 95f * t) * Mathf.Exp(-t * 28f); // the knuckle
            var ring = Mathf.Sin(2f * Mathf.PI * 230f * t) * Mathf.Exp(-t * 55f) * 0.4f; // and what it rings off
            var rumble = low * Mathf.Exp(-t * 90f) * 0.6f;
            data[i] = 0.8f * (body + ring + rumble);
        }

        var clip = AudioClip.Create("BagLiningKnock", data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// The next UpdateLiningAmbience that wants sound makes a new source; droneClip stays cached,
    /// so the clip isn't rebuilt.
    /// </summary>
    private void DestroyLiningAmbience()
    {
        if (drone != null)
        {
            Destroy(drone.gameObject);
        }

        drone = null;
    }

    // a decal material on HDRP/Lit: a solid mark is cut at half alpha, anything else is made transparent,
    // alpha-blended and cut only at its faintest edge
    private Material DecalMaterial(string name, Texture2D texture, Color tint, bool solid = false)
    {
        // A null return reaches the Ensure methods, which leave it out of their arrays.
        var shader = LitShader();
        // no shader simply means no marks
        if (shader == null)
        {
            return null;
        }

        var mat = NewMaterial(shader, name, texture, tint, 0f);

        // Applies tint and base map to whichever of these properties the shader has. It runs after
        // ValidateMaterial in both branches, so tint and texture are the last values set.
        void Colour()
        {
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", tint);
            }

            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", tint);
            }

            if (mat.HasProperty("_BaseColorMap"))
            {
                mat.SetTexture("_BaseColorMap", texture);
            }
        }

        if (solid)
        {
            // pixels kept or cut, none in between
            try
            {
                if (mat.HasProperty("_AlphaCutoffEnable"))
                {
                    mat.SetFloat("_AlphaCutoffEnable", 1f);
                }

                if (mat.HasProperty("_AlphaCutoff"))
                {
                    mat.SetFloat("_AlphaCutoff", 0.5f);
                }

                HDMaterial.ValidateMaterial(mat);
                Colour();
            }
            catch (System.Exception ex)
            {
                // On failure the material is still returned, in whatever state it had reached.
                Plugin.Log.LogWarning($"Couldn't cut {name} out: {ex.Message}");
            }

            return mat;
        }

        try
        {
            HDMaterial.SetSurfaceType(mat, true); // transparent queue
            if (mat.HasProperty("_BlendMode"))
            {
                mat.SetFloat("_BlendMode", 0f); // alpha blend
            }

            if (mat.HasProperty("_EnableBlendModePreserveSpecularLighting"))
            {
                mat.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
            }

            if (mat.HasProperty("_ReceivesSSRTransparent"))
            {
                mat.SetFloat("_ReceivesSSRTransparent", 0f);
            }

            if (mat.HasProperty("_AlphaCutoffEnable"))
            {
                mat.SetFloat("_AlphaCutoffEnable", 1f);
            }

            if (mat.HasProperty("_AlphaCutoff"))
            {
                // A cutoff of 0.03 drops only texels that are nearly fully clear, leaving the soft
                // fade to blending.
                mat.SetFloat("_AlphaCutoff", 0.03f);
            }

            // let HDRP set keywords and queue from the properties
            HDMaterial.ValidateMaterial(mat);
            // Turned off after ValidateMaterial has rebuilt the keywords, so it stays off whatever
            // validation chose.
            mat.DisableKeyword("_BLENDMODE_PRESERVE_SPECULAR_LIGHTING");
            Colour();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Couldn't make {name} see-through: {ex.Message}");
        }

        return mat;
    }

    // HDRP/Lit, taken from a loaded material if there is one and found by name otherwise; cached, and logged once
    private UnityEngine.Shader LitShader()
    {
        // The loaded materials are searched first, taking the first HDRP/Lit shader found, with
        // Shader.Find as the fallback. If both fail, the field stays null and the search repeats
        // on the next call.
        if (litShader == null)
        {
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material != null && material.shader != null && material.shader.name == "HDRP/Lit")
                {
                    litShader = material.shader;
                    break;
                }
            }

            if (litShader == null)
            {
                litShader = Shader.Find("HDRP/Lit");
            }
        }

        // Logs once per instance even when no shader was found; with fabric unset the lining's
        // shader shows as "?".
        if (!litLogged)
        {
            litLogged = true;
            Plugin.Log.LogInfo(
                $"Lining marks: drawn with {(litShader != null ? litShader.name : "nothing (no HDRP/Lit found)")}; the lining itself is {(fabric != null ? fabric.shader.name : "?")}.");
        }

        return litShader;
    }

    // one decal, any size: a quad with the mark on it, shifted a hair per call so marks that overlap don't
    // fight for the same pixels
    private static void PlaceDecal(GameObject parent, string name, Vector3 at, Quaternion rotation,
        float w, float h, float depth, Material mat, int layer)
    {
        // markLift is static, so every decal from every call shares one counter. It rises 0.3 mm
        // per decal and wraps to 0 once it passes SeamWidth.
        const float depthStep = 0.0003f;
        markLift += depthStep;
        if (markLift > SeamWidth)
        {
            markLift = 0f;
        }

        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = name;
        quad.layer = layer;
        quad.transform.SetParent(parent.transform, false);
        // The quad sits 0.048 - markLift along its forward from at. Floor rotations point forward
        // straight down, so a splash given y 0.05 lands at y 0.002 + markLift. Wall marks are
        // passed hit + normal × 0.05 and face -normal, so they land 0.002 + markLift off the wall.
        // A Unity quad's visible face points along its local -z, which here is out of the surface.
        quad.transform.localPosition = at + rotation * Vector3.forward * (0.048f - markLift);
        quad.transform.localRotation = rotation;
        quad.transform.localScale = new Vector3(w, h, 1f);
        // DestroyImmediate rather than Destroy, so the collider is already gone when LiningBlood
        // casts its wall rays later in the same frame.
        DestroyImmediate(quad.GetComponent<Collider>());
        var renderer = quad.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = true;
    }

    // a blood mark's alpha: a pool of blots, specks around it and smears out of it, and for a wall mark drips
    // running down from it
    private static Texture2D MakeBloodTexture(int seed, bool drips)
    {
        // The texture is 128 × 128 with mipmaps. Clamp keeps marks from repeating at their edges,
        // and the hide flags keep it out of saves and scene unloads.
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
        {
            name = $"BagLiningBlood{seed}", wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        // The seed differs for each variant and for drip versus floor, so the six textures differ
        // but come out the same every run.
        var rng = new System.Random(4421 + seed * 197 + (drips ? 50 : 0));
        var alpha = new float[128 * 128];

        float R()
        {
            return (float)rng.NextDouble();
        }

        // a blot: a disc with a soft rim, only ever darkening what's already there
        void Blot(float cx, float cy, float radius, float strength)
        {
            // Blot coordinates are in 0 to 1 across the texture. Example: cx 0.5 with radius 0.1
            // scans x from (int)(0.37 × 128) = 47 to 80, clipped to the image.
            var x0 = Mathf.Max(0, (int)((cx - radius * 1.3f) * 128f));
            var x1 = Mathf.Min(127, (int)((cx + radius * 1.3f) * 128f));
            var y0 = Mathf.Max(0, (int)((cy - radius * 1.3f) * 128f));
            var y1 = Mathf.Min(127, (int)((cy + radius * 1.3f) * 128f));
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var dx = (x + 0.5f) / 128f - cx;
                    var dy = (y + 0.5f) / 128f - cy;
                    var d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                    // Full strength inside, falling off across the rim between 0.8 and 1.05 radii
                    // per Edge. Taking the max means overlapping blots never add up past the
                    // strongest.
                    var v = (1f - Edge(0.8f, 1.05f, d)) * strength;
                    alpha[y * 128 + x] = Mathf.Max(alpha[y * 128 + x], v);
                }
            }
        }
        const float cx = 0.5f;
        var z0 = drips ? 0.62f : 0.5f; // a drip mark's pool sits above the middle, leaving room for the drips
        for (var b = 0; b < 6; b++)
        {
            // The pool is six overlapping discs, each within ±0.07 of the centre, with radii from
            // 0.05 to 0.12.
            Blot(cx + (R() - 0.5f) * 0.14f, z0 + (R() - 0.5f) * 0.14f, 0.05f + R() * 0.07f, 0.9f + R() * 0.1f);
        }

        // 30 to 54 specks, lying 0.16 to 0.42 out from the pool, with farther specks drawn
        // smaller.
        var specks = 30 + rng.Next(25);
        for (var i = 0; i < specks; i++)
        {
            var a = R() * 2f * Mathf.PI;
            var dist = 0.16f + R() * R() * 0.26f; // squared toward the middle: specks crowd close to the pool
            Blot(cx + Mathf.Cos(a) * dist, z0 + Mathf.Sin(a) * dist,
                0.006f + R() * 0.02f * (1f - dist), 0.85f);
        }

        // 3 to 6 smears, each a line of 25 blots from a quarter of its reach to its full reach.
        var smears = 3 + rng.Next(4);
        for (var s = 0; s < smears; s++)
        {
            var a = R() * 2f * Mathf.PI;
            var reach = 0.2f + R() * 0.15f;
            for (var r = 0.25f; r < 1f; r += 0.03f)
            {
                Blot(cx + Mathf.Cos(a) * reach * r, z0 + Mathf.Sin(a) * reach * r,
                    0.013f * (1.1f - r) /* a smear thins out as it goes */, 0.8f);
            }
        }

        if (drips)
        {
            // 2 to 5 drips running down from the pool in 0.008 steps, stopping above 0.03.
            // Example: with z0 0.62 and the largest reach of 0.56, the drip ends and beads at
            // 0.06.
            var tubes = 2 + rng.Next(4);
            for (var s = 0; s < tubes; s++)
            {
                var x = cx + (R() - 0.5f) * 0.2f;
                var reach = 0.2f + R() * 0.36f; // kept clear of the mark quad's own bottom row
                var thick = 0.007f + R() * 0.007f;
                for (var y = z0; y > z0 - reach && y > 0.03f; y -= 0.008f)
                {
                    Blot(x + Mathf.Sin(y * 40f + s) * 0.003f /* a hair's waver */, y,
                        thick, 0.9f);
                }

                Blot(x, Mathf.Max(0.035f, z0 - reach), thick * 1.7f /* a bead at the end */,
                    0.95f);
            }
        }

        var pixels = new Color32[128 * 128];
        var noiseX = R() * 40f;
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var a = alpha[y * 128 + x];
                // RGB is a faint grey mottle between 204 and 255, leaving the material's tint to
                // supply the colour; alpha carries the shape.
                var v = (byte)(255f * Mathf.Lerp(0.8f, 1f, Mathf.PerlinNoise(noiseX + x * 0.09f, y * 0.09f)));
                pixels[y * 128 + x] = new Color32(v, v, v, (byte)(Mathf.Clamp01(a) * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Builds mipmaps and then frees the CPU copy, so the texture can't be read or edited
        // afterwards.
        texture.Apply(true, true);
        return texture;
    }

    private void EnsureBloodMaterials()
    {
        // The arrays are assigned even when empty, so this runs once; without a shader the blood
        // stays empty and LiningBlood skips itself from then on.
        if (bloodFloor != null)
        {
            return;
        }

        // two tints, a deep red and a near-black, over three floor marks and three dripping wall marks
        var brownTints = new[]
        {
            new Color(0.16f, 0.015f, 0.012f, 1f),
            new Color(0.09f, 0.008f, 0.008f, 1f)
        };
        var floorMaterials = new List<Material>();
        var wallMaterials = new List<Material>();
        // 3 shapes × 2 tints give up to six floor and six wall materials, all cut at half alpha.
        for (var variant = 0; variant < 3; variant++)
        {
            var floor = MakeBloodTexture(variant, false);
            var wall = MakeBloodTexture(variant, true);
            foreach (var tint in brownTints)
            {
                var floorMat = DecalMaterial("BagLiningBlood", floor, tint, true);
                var wallMat = DecalMaterial("BagLiningBloodWall", wall, tint, true);
                if (floorMat != null)
                {
                    floorMaterials.Add(floorMat);
                }

                if (wallMat != null)
                {
                    wallMaterials.Add(wallMat);
                }
            }
        }

        bloodFloor = floorMaterials.ToArray();
        bloodWall = wallMaterials.ToArray();
        if (floorMaterials.Count > 0)
        {
            var mark = floorMaterials[0];
            Plugin.Log.LogDebug(
                $"Lining marks: blood is {(mark.HasProperty("_BaseColor") ? mark.GetColor("_BaseColor").ToString() : "?")}, texture {(mark.HasProperty("_BaseColorMap") && mark.GetTexture("_BaseColorMap") != null ? mark.GetTexture("_BaseColorMap").name : "none")}, keywords [{string.Join(" ", mark.shaderKeywords)}].");
        }
    }

    // splashes on the floor, kept off the holes, and smears on the walls wherever a ray cast from inside the
    // room meets one at a height the mark fits
    private void LiningBlood(GameObject root, List<Rect> holes, System.Random rng, int layer)
    {
        // Local helpers share the caller's rng, so the marks follow from its seed and from how far
        // it has been drawn.
        float R()
        {
            return (float)rng.NextDouble();
        }

        // A point is on a hole if it lies inside a hole's rectangle grown by margin; the Rects
        // hold x and z.
        bool OnHole(float x, float z, float margin)
        {
            foreach (var hole in holes)
            {
                if (x > hole.xMin - margin && x < hole.xMax + margin && z > hole.yMin - margin &&
                    z < hole.yMax + margin)
                {
                    return true;
                }
            }

            return false;
        }

        EnsureBloodMaterials();
        if (bloodFloor == null || bloodFloor.Length == 0 || bloodWall == null || bloodWall.Length == 0)
        {
            return;
        }

        var group = Group(root, "Blood", Vector3.zero, 0f, layer);
        // Marks are scattered over ±29.1 on x and z in root's local space.
        const float reach = 29.1f;
        for (var n = 0; n < BloodOnFloor; n++)
        {
            var x = (R() * 2f - 1f) * reach;
            var z = (R() * 2f - 1f) * reach;
            var size = 0.6f + R() * 0.9f;
            // A skipped splash isn't retried, so fewer than BloodOnFloor may appear.
            if (OnHole(x, z, size * 0.5f))
            {
                continue;
            }

            PlaceDecal(group, "Splash", new Vector3(x, 0.05f, z),
                Quaternion.Euler(0f, R() * 360f, 0f) * Quaternion.Euler(90f, 0f, 0f), size, size, 0.15f,
                bloodFloor[rng.Next(bloodFloor.Length)], layer);
        }

        // Makes freshly placed and moved colliders visible to the raycasts below.
        Physics.SyncTransforms();
        var placed = 0;
        // Stops at BloodOnWalls marks or 800 rays, whichever comes first, so a room with few walls
        // ends with fewer marks.
        for (var tries = 0; placed < BloodOnWalls && tries < 800; tries++)
        {
            var x = (R() * 2f - 1f) * reach;
            var z = (R() * 2f - 1f) * reach;
            var y = 0.5f + R() * 1.5f;
            var angle = R() * Mathf.PI * 2f;
            var from = root.transform.TransformPoint(new Vector3(x, y, z));
            var direction = root.transform.TransformDirection(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            // A 3-metre horizontal ray, cast from 0.5 to 2 metres up, hitting only the given layer
            // and ignoring triggers. It must hit a collider named "Wall" whose normal is within
            // 0.1 of horizontal.
            if (!Physics.Raycast(from, direction, out var hit, 3f, 1 << layer, QueryTriggerInteraction.Ignore) ||
                hit.collider == null || hit.collider.name != "Wall" || Mathf.Abs(hit.normal.y) > 0.1f)
            {
                continue;
            }

            var size = 0.55f + R() * 0.6f;
            var at = root.transform.InverseTransformPoint(hit.point);
            var normal = root.transform.InverseTransformDirection(hit.normal);
            // The mark must clear the floor by 0.45 of its size and the top by half its size, and
            // FitsOnWall must accept it.
            if (at.y < size * 0.45f || at.y > LiningTall - size * 0.5f || !FitsOnWall(hit, size, 1 << layer))
            {
                continue;
            }

            PlaceDecal(group, "Smear", at + normal * 0.05f, Quaternion.LookRotation(-normal, Vector3.up), size,
                size, 0.15f, bloodWall[rng.Next(bloodWall.Length)], layer);
            placed++;
        }
    }

    // a stain's alpha: a wobbly ring-edged blot, mottled inside, with a darker tide line near its rim
    private static Texture2D MakeStainTexture(int seed)
    {
        // Mipmapped, clamped and hidden like the blood textures, but with its own seed per stain.
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
        {
            name = $"BagLiningStain{seed}", wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var rng = new System.Random(7717 + seed * 131);
        var lobes = new (float Count, float Depth, float Phase)[5];
        for (var i = 0; i < lobes.Length; i++)
        {
            // Five lobe waves of 2 to 6 bumps around the rim, with depth shrinking for the higher
            // counts, bend the edge into a wobble.
            lobes[i] = (i + 2, 0.12f / (i + 1) + (float)rng.NextDouble() * 0.06f, (float)rng.NextDouble() * 6.3f);
        }

        var noiseX = (float)rng.NextDouble() * 50f;
        var noiseY = (float)rng.NextDouble() * 50f;
        var pixels = new Color32[128 * 128];
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var u = (x + 0.5f) / 128f * 2f - 1f;
                var v = (y + 0.5f) / 128f * 2f - 1f;
                var r = Mathf.Sqrt(u * u + v * v);
                var angle = Mathf.Atan2(v, u);
                var radius = 0.62f;
                foreach (var lobe in lobes)
                {
                    radius += Mathf.Sin(angle * lobe.Count + lobe.Phase) * lobe.Depth;
                }

                radius += (Mathf.PerlinNoise(noiseX + u * 6f, noiseY + v * 6f) - 0.5f) * 0.12f;
                // Max(0.2) keeps the division sane if the lobes pull the radius near or below
                // zero.
                var d = r / Mathf.Max(0.2f, radius);
                var cover = 1f - Edge(0.78f, 1.02f, d);
                // A Gaussian band peaking at 0.9 of the radius, which forms the tide line.
                var rim = Mathf.Exp(-Mathf.Pow((d - 0.9f) / 0.07f, 2f)) * 0.45f;
                var blotch = Mathf.Lerp(0.45f, 1f, Mathf.PerlinNoise(noiseX + 20f + u * 3.5f, noiseY + v * 3.5f));
                var grain = Mathf.Lerp(0.75f, 1f, Mathf.PerlinNoise(noiseX + u * 22f, noiseY + 40f + v * 22f));
                // At the tide line, with full blotch and grain, cover is 0.65 + 0.45 = 1.1,
                // clamped to 1. Near the centre the rim term is about 0, so cover ranges from
                // roughly 0.22 to 0.65.
                cover = Mathf.Clamp01(cover * (blotch * grain * 0.65f + rim));
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(cover * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }

    // the lining's furniture and floor materials, all on the lining's own shader: the cooler, its water, the
    // couch, the holes, the floor's stains and scuffs, and the cloth patches
    private void EnsureLiningClutterMaterials()
    {
        // Guarded on coolerWhite, so this runs once; it needs fabric to be set, since its shader
        // is read straight away.
        if (coolerWhite != null)
        {
            return;
        }

        var shader = fabric.shader;
        coolerWhite = NewMaterial(shader, "BagLiningCooler", null, new Color(0.78f, 0.77f, 0.72f), 0.35f);
        coolerWater = NewMaterial(shader, "BagLiningCoolerWater", null, new Color(0.32f, 0.5f, 0.68f), 0.85f);
        couchFabric = NewMaterial(shader, "BagLiningCouch", null, new Color(0.3f, 0.33f, 0.22f), 0.03f);
        liningHoleDark = NewMaterial(shader, "BagLiningHole", null, new Color(0.004f, 0.003f, 0.003f), 0f);
        var stains = new Texture2D[4];
        for (var i = 0; i < stains.Length; i++)
        {
            stains[i] = MakeStainTexture(i);
        }

        var tints = new[]
        {
            new Color(0.06f, 0.05f, 0.04f, 0.5f),
            new Color(0.16f, 0.07f, 0.04f, 0.42f),
            new Color(0.12f, 0.11f, 0.06f, 0.4f),
            new Color(0.03f, 0.03f, 0.04f, 0.35f)
        };
        var materials = new List<Material>();
        foreach (var stain in stains)
        {
            foreach (var tint in tints)
            {
                // 4 shapes × 4 tints, whose alpha of 0.35 to 0.5 keeps the blended stains faint.
                var mat = DecalMaterial("BagLiningStain", stain, tint);
                if (mat != null)
                {
                    materials.Add(mat);
                }
            }
        }

        if (materials.Count == 0)
        {
            Plugin.Log.LogWarning("No decal shader found: the lining's floor goes without its stains.");
        }

        floorStains = materials.ToArray();
        floorScuffDark = NewMaterial(shader, "BagLiningScuffDark", null, new Color(0.07f, 0.055f, 0.05f), 0.05f);
        floorScuff = NewMaterial(shader, "BagLiningScuff", null, new Color(0.62f, 0.6f, 0.58f), 0.02f);
        // The fabric's base map is reused as the patches' weave when it is a Texture2D, and left
        // out otherwise.
        var weave = fabric.HasProperty("_BaseColorMap") ? fabric.GetTexture("_BaseColorMap") as Texture2D : null;

        Material Cloth(string name, Color tint)
        {
            return NewMaterial(shader, name, weave, tint, 0.04f);
        }

        // Must run before patchCloth is built, since the array includes stalkerCanvas and
        // stalkerCanvasDark.
        EnsureStalkerMaterials();
        patchCloth = new[]
        {
            Cloth("BagLiningPatchDark", new Color(0.5f, 0.52f, 0.62f)),
            Cloth("BagLiningPatchFaded", new Color(1.25f, 1.2f, 1.15f)),
            Cloth("BagLiningPatchGrey", new Color(0.75f, 0.72f, 0.68f)),
            stalkerCanvas,
            stalkerCanvasDark
        };
    }

    // 16 to 22 holes, one per tile at most, each shifted at random within its tile; none by the entrance's
    // tiles or by the secret's
    private static List<Rect> ChooseLiningHoles(System.Random rng, int secretI)
    {
        var holes = new List<Rect>();
        var taken = new HashSet<(int, int)>();
        // The target is 16 to 22 holes, but with only 200 tries and refused tiles, fewer can come
        // out.
        var wanted = 16 + rng.Next(7);
        for (var tries = 0; tries < 200 && holes.Count < wanted; tries++)
        {
            var i = rng.Next(LiningTiles);
            var j = rng.Next(LiningTiles);
            // Keeps clear of the entrance: the first two rows, within one column of
            // LiningEntranceTile. The second test does the same for rows 13 and up around the
            // secret's column.
            if (j <= 1 && Mathf.Abs(i - LiningEntranceTile) <= 1)
            {
                continue;
            }

            if (j >= 13 && Mathf.Abs(i - secretI) <= 1)
            {
                continue;
            }

            // HashSet.Add returns false for a tile already used, which keeps it to one hole per
            // tile.
            if (!taken.Add((i, j)))
            {
                continue;
            }

            var w = 1f + (float)rng.NextDouble() * 0.5f;
            var h = 1f + (float)rng.NextDouble() * 0.4f;
            var centre = LiningTileCenter(i, j);
            const float slack = 1.55f;
            // Shifting the centre by at most slack - w/2 keeps both edges within 1.55 of the tile
            // centre. Example: w 1.5 allows ±0.8, so an edge reaches at most 0.8 + 0.75 = 1.55.
            var x = centre.x + ((float)rng.NextDouble() * 2f - 1f) * (slack - w / 2f);
            var z = centre.z + ((float)rng.NextDouble() * 2f - 1f) * (slack - h / 2f);
            holes.Add(new Rect(x - w / 2f, z - h / 2f, w, h));
        }

        return holes;
    }
}
