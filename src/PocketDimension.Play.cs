/*
 * Loads the radio stations' music and the mod's sound effects from disk, then runs each room's
 * radio every frame from dictionaries keyed by room cell: on/off clicks, station changes with a
 * burst of static, the dial's light and needle, and play or pause by occupancy and power.
 * LoadMusic is a coroutine, and until it finishes, or if a file fails to load, a station's clip
 * stays null and its radio stays quiet. RadioLook sets lookingAtRadio, which UpdateRadioTuning and
 * HandleRadioInteract read afterwards. The static and click sounds are synthesised on first use
 * and then cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Loads one file at a time, yielding on each request, so clips arrive over several frames. A
    /// failure only logs a warning and leaves that field null.
    /// </summary>
    private IEnumerator LoadMusic()
    {
        // If the assembly's directory can't be found, the empty string makes the paths below
        // relative to the process's working directory.
        var folder = Path.GetDirectoryName(typeof(PocketDimension).Assembly.Location) ?? "";
        var audio = Path.Combine(folder, "audio");
        // An "audio" subfolder is used when it exists; otherwise the files are looked for beside
        // the assembly.
        if (Directory.Exists(audio)) folder = audio;

        // The radio-station music tracks.
        for (var i = 0; i < Stations.Length; i++)
        {
            var path = Path.Combine(folder, Stations[i].File);
            // A missing track leaves stationClips[i] null. UpdateRadios then gives that station no
            // clip and keeps its radio silent.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(
                    $"{Stations[i].File} wasn't found in the mod's audio folder ({path}); that radio station will be silent.");
                continue;
            }

            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
            // Keeps the clip compressed in memory instead of decoding the whole track to PCM.
            if (request.downloadHandler is DownloadHandlerAudioClip handler) handler.compressed = true;
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning($"Couldn't load {Stations[i].File}: {request.error}");
                continue;
            }

            var clip = DownloadHandlerAudioClip.GetContent(request);
            // The clip is named after the station, not the file.
            clip.name = Stations[i].Name;
            stationClips[i] = clip;
        }

        // The sound effects.
        yield return LoadEffect(folder, DrinkFile, clip => drinkClip = clip);
        yield return LoadEffect(folder, CommercialFile, clip => commercialClip = clip);
        yield return LoadEffect(folder, JingleFile, clip => jingleClip = clip);

        // The monster sounds.
        yield return LoadEffect(folder, CanOpenFile, clip => canOpenClip = clip);
        yield return LoadEffect(folder, CanDropFile, clip => canDropClip = clip);
        yield return LoadEffect(folder, ScreamFile, clip => screamClip = clip);
        yield return LoadEffect(folder, MonsterStepFile, clip => monsterStepClip = clip);
        yield return LoadEffect(folder, LiningStingFile, clip => liningSting = clip);
        yield return LoadEffect(folder, PocketStingFile, clip => pocketSting = clip);
        yield return LoadEffect(folder, MonsterRunFile, clip => monsterRunClip = clip);
        yield return LoadEffect(folder, MonsterBreathFile, clip => monsterBreathClip = clip);
        yield return LoadEffect(folder, MonsterScreamFile, clip => monsterScreamClip = clip);
        yield return LoadEffect(folder, GoreFile, clip => goreClip = clip);
        yield return LoadEffect(folder, GapingMawFile, clip => gapingMawClip = clip);
        yield return LoadEffect(folder, OpeningMawFile, clip => openingMawClip = clip);
        yield return LoadEffect(folder, StrangleFile, clip => strangleClip = clip);
        yield return LoadEffect(folder, StrangleBreathFile, clip => strangleBreathClip = clip);
        // The entrance sounds.
        yield return LoadEffect(folder, FabricDoorFile, clip => fabricDoorClip = clip);
        yield return LoadEffect(folder, StreamFile, clip => streamClip = clip);
        yield return LoadEffect(folder, SplashFile, clip => splashFileClip = clip);
        yield return LoadEffect(folder, BubblesFile, clip => bubblesClip = clip);

        // The movement sounds.
        yield return LoadEffect(folder, SteppingFile, clip => steppingClip = clip);
        yield return LoadEffect(folder, SlidingFile, clip => slidingClip = clip);

        yield return LoadEffect(folder, ClockTickFile, clip => clockTickClip = clip);
        yield return LoadEffect(folder, BirdsFile, clip => birdsClip = clip);
        yield return LoadEffect(folder, SnowFile, clip => snowClip = clip);

        yield return LoadEffect(folder, SipFile, clip => sipFileClip = clip);
        yield return LoadEffect(folder, TeaFile, clip => teaFileClip = clip);

        yield return LoadEffect(folder, GlobeSetFile, clip => globeSetClip = clip);
        yield return LoadEffect(folder, RippingFile, clip => rippingClip = clip);
        yield return LoadEffect(folder, DoorCreakFile, clip => doorCreakClip = clip);

        // The tape player's ad tapes.
        for (var kind = 0; kind < TapeKinds; kind++)
        {
            var file = TapeFiles[kind];
            // A null entry means that tape kind has no file, so its tapeClips slot is left as it
            // was.
            if (file == null) continue;
            // A for-loop variable is shared by every pass, so it is copied here. Without the copy,
            // each callback would write to the slot of the last kind instead of its own.
            var index = kind;
            yield return LoadEffect(folder, file, clip => tapeClips[index] = clip);
        }
    }

    /// <summary>
    ///     Tunes each radio (turned on or off, and which station), turns its dial, and plays it while
    ///     its room is occupied and has power.
    /// </summary>
    private void UpdateRadios(HashSet<int> occupiedCells)
    {
        // Each entry is keyed by room cell. The radioWasOn, radioTuned and radioDials dictionaries
        // use the same key.
        foreach (var pair in radios)
        {
            var radio = pair.Value;
            if (radio == null) continue;

            // Only heard while someone's in that room.
            var occupied = occupiedCells.Contains(pair.Key);

            // Toggled on its own: a click if anyone's home.
            var on = RadioOn(pair.Key);
            // The first time a cell is seen, its state is only recorded. A toggle while nobody is
            // in the room is recorded silently too.
            if (radioWasOn.TryGetValue(pair.Key, out var wasOn) && wasOn != on && occupied)
                Click(radio);
            radioWasOn[pair.Key] = on;

            // Tuned to another station: into a noise burst, then the new station.
            var station = RadioStation(pair.Key);
            // This can be null if the station's track didn't load. It is still assigned below, so
            // the radio stops rather than keep playing the old station.
            var clip = stationClips[station];
            if (radio.clip != clip)
            {
                // Static plays only when a different station was recorded before. So the first
                // tuning, or a clip that arrives late from LoadMusic for the same station, makes
                // no burst.
                var wasTuned = radioTuned.TryGetValue(pair.Key, out var previous) && previous != station;
                radio.Stop();
                radio.clip = clip;
                if (wasTuned && occupied) PlayAt(radio.transform.position, StaticClip(), 0.25f, 1f);
            }

            radioTuned[pair.Key] = station;
            // With no clip, the dial and playback are left alone for this cell.
            if (clip == null) continue;

            // Playback needs all four: someone in the room, the radio on, live power and no beer
            // ad playing.
            var want = occupied && on && PowerLive(pair.Key) && !BeerAdPlaying(pair.Key);

            // Turn the dial: each station is a different, fixed mark.
            if (radioDials.TryGetValue(pair.Key, out var dial) && dial.Dial != null)
            {
                // Unlike playback, the dial's light doesn't depend on anyone being in the room.
                var lit = on && PowerLive(pair.Key);
                if (lit != dial.Lit)
                {
                    dial.Dial.sharedMaterial = lit ? radioDialLit : radioDialDark;
                    dial.Lit = lit;
                    // Stored back so that the next frame compares against the new Lit.
                    radioDials[pair.Key] = dial;
                }

                if (dial.Needle != null)
                {
                    var l = dial.Needle.localPosition;
                    // Stations are spread evenly across DialSpan from -0.0425. With 3 stations,
                    // station 1 aims at -0.0425 + DialSpan * 0.5. A single station sits mid-dial.
                    var aim = -0.0425f + DialSpan *
                              (Stations.Length > 1 ? station / (Stations.Length - 1f) : 0.5f);
                    dial.Needle.localPosition = new Vector3(
                        Mathf.MoveTowards(l.x, aim, Time.deltaTime * 0.15f), l.y, l.z);
                }
            }

            // Pause keeps the playback position. A time above zero resumes with UnPause; otherwise
            // the clip starts with Play.
            if (want && !radio.isPlaying)
            {
                // Resume where it left off.
                if (radio.time > 0) radio.UnPause();
                else radio.Play();
            }
            else if (!want && radio.isPlaying)
            {
                radio.Pause();
            }
        }
    }

    /// <summary>
    ///     Pressing the hold-segment key while looking at a tuned-on radio cycles its station.
    /// </summary>
    private void UpdateRadioTuning(PlayerControllerB player)
    {
        // Relies on RadioLook having set lookingAtRadio earlier in the frame.
        if (!lookingAtRadio || player == null || visit == null) return;
        if (player.isTypingChat || player.inTerminalMenu) return;
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard[(Key)VaultSegments].wasPressedThisFrame) return;

        var slot = SlotOf(CurrentBag);
        // Tuning needs the radio on and the room powered.
        if (slot < 0 || !RadioOn(slot) || !roomPowered) return;
        // Wraps around: with 4 stations, station 3 goes back to 0.
        SetStation(slot, (RadioStation(slot) + 1) % Stations.Length);
    }

    /// <summary>Noisy static, for when you change station.</summary>
    private static AudioClip StaticClip()
    {
        // Built once, then cached for every later station change.
        if (staticClip != null) return staticClip;

        // These are captured by the lambda, so their values carry from one sample to the next.
        // They form two chained low-pass filters (coefficient 0.12) that soften white noise.
        float low = 0, lower = 0;
        return staticClip = Synth("RadioStatic", 0.3f, (t, rng) =>
        {
            var wide = (float)rng.NextDouble() * 2 - 1;
            low += (wide - low) * 0.12f;
            lower += (low - lower) * 0.12f;
            // Rises over the first 0.06 of the 0.3 clip and falls over the last 0.15. At t = 0.15
            // both factors are 1.
            var rise = Mathf.SmoothStep(0, 1, t / 0.06f);
            var fall = Mathf.SmoothStep(0, 1, (0.3f - t) / 0.15f);
            return lower * 1.6f * rise * fall;
        });
    }

    /// <summary>
    ///     Whether the local player is looking at the radio in the bag they're carrying. The tip offers to
    ///     turn the radio on or off and change station, or says the room has no power.
    /// </summary>
    private bool RadioLook(PlayerControllerB player, Collider looked)
    {
        var slot = SlotOf(CurrentBag);
        // Recomputed on every call, so looking away clears lookingAtRadio.
        lookingAtRadio = slot >= 0 && radioColliders.TryGetValue(slot, out var radio) && radio == looked;
        if (lookingAtRadio)
            player.cursorTip.text = !roomPowered ? NoPowerTip :
                RadioOn(slot)
                    ? $"Turn off radio : [{InteractKey()}]\nChange station : [{(Key)VaultSegments}]"
                    : $"Turn on radio : [{InteractKey()}]";
        return lookingAtRadio;
    }

    /// <summary>
    ///     Using the interact key while looking at the radio turns it off, or on again.
    ///     Returns whether the press was handled here.
    /// </summary>
    private bool HandleRadioInteract()
    {
        if (!lookingAtRadio) return false;
        var slot = SlotOf(CurrentBag);
        if (slot < 0) return false;
        // With no power, the press is still reported as handled, so nothing else acts on it, but
        // the radio isn't toggled.
        if (!roomPowered) return true;

        SetRadio(slot, !RadioOn(slot));
        return true;
    }

    private void Click(AudioSource radio)
    {
        Click(radio.transform.position);
    }

    private void Click(Vector3 at)
    {
        // Made once with the fixed seed 7, so every click sounds the same.
        if (clickSound == null)
        {
            // A brief decaying burst of noise: the switch flicking.
            const int length = 1764;
            var data = new float[length];
            var rng = new Random(7);
            for (var i = 0; i < length; i++)
            {
                // The decay constant is a tenth of the length, so by the last sample the amplitude
                // has fallen to about e^-10.
                var envelope = Mathf.Exp(-i / 176.4f);
                data[i] = ((float)rng.NextDouble() * 2 - 1) * envelope * 0.8f;
            }

            clickSound = AudioClip.Create("RadioClick", length, 1, Rate, false);
            clickSound.SetData(data, 0);
        }

        // Each click gets its own short-lived 3D source. With linear rolloff it fades to silence
        // at 9 units, and it is destroyed after 0.5 s.
        var source = new GameObject("RadioClick") { transform = { position = at } }
            .AddComponent<AudioSource>();
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.maxDistance = 9;
        // Without a mixer found by FindSfxMixer, the click plays with no output group.
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.PlayOneShot(clickSound, 0.9f);
        extraSounds.Add(source);
        Destroy(source.gameObject, 0.5f);
    }

    /// <summary>
    ///     Lifts a bag's output mixer group from the game's own beltbag audio, so radios honour the game
    ///     SFX volume.
    /// </summary>
    private void FindSfxMixer(BeltBagItem anyBag)
    {
        // The first mixer found is kept. Later bags don't replace it.
        if (sfxMixer != null) return;
        if (anyBag != null && anyBag.bagAudio != null)
            sfxMixer = anyBag.bagAudio.outputAudioMixerGroup;
    }
}
