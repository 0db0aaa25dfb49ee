/*
 * Adds a Patchwork entry to the terminal's bestiary each time a Terminal wakes, through a Harmony
 * postfix on Terminal.Awake. It reuses a file or keyword that is already there, so a second Awake
 * does not duplicate them, and it records the file's index in ScanId. After the file, it finds the
 * "info" verb and the "patchwork" noun, creating the noun if needed, and points info's compatible
 * noun for it at the file. Any exception is caught and logged as a warning, so the terminal still
 * wakes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding;

internal static class PatchworkBestiary
{
    // Matched against TerminalNode.creatureName.
    internal const string Name = "Patchwork";

    /// <summary>
    /// Holds -1 until AddPage runs; afterwards it is the file's index in enemyFiles.
    /// </summary>
    internal static int ScanId = -1;

    private const string Log =
        "PATCHWORK\n\n" +
        "Frankly, I ain't too sure what this thing's origin is, but I'm guessin' it lives here in the belt " +
        "bags. The thing looks like an old, rotten sack come to life an' got stretched out. So, I'll call him " +
        "\"Patchwork\", since he looks like a hodgepodge of different fabrics.\n\n" +
        "I've run into it a few times down here, so here's what I know. It's made of fabric, so shovels ain't " +
        "gonna kill it. Just stun it for a sec at most. That might give you enough time to take off running " +
        "though. Knives can damage him, I've slashed at him a couple of times, which rips right through his " +
        "fabric skin. But you'll need a good few slashes to put him down, I'd have to gander.\n\n" +
        "You can stomp around all you want, the thing is deaf. But its eyesight is darn good, he'll spot you " +
        "before you spot him mosta the time. Trick is to crouch down low, only move if you gotta. He can't see " +
        "you as easily if you ain't movin. But don't get cocky, he ain't stupid. The shorter one don't care " +
        "for light, but the taller one hates it. Best put out your light if he's nearby, else you're good as " +
        "dead.\n\n" +
        "I better get this log in the terminal, case anyone else happens to scan it too, might give them a " +
        "fightin' chance.\n\n";

    [HarmonyPatch(typeof(Terminal), "Awake")]
    [HarmonyPostfix]
    private static void AddPage(Terminal __instance)
    {
        try
        {
            var files = __instance.enemyFiles;
            if (files == null)
            {
                return;
            }
            // Looks up an existing file by creatureName, so a repeated Awake reuses it instead of
            // appending a second copy.
            int found = files.FindIndex(f => f != null && f.creatureName == Name);
            TerminalNode file;
            if (found >= 0)
            {
                file = files[found];
            }
            else
            {
                file = ScriptableObject.CreateInstance<TerminalNode>();
                file.name = "PatchworkFile";
                file.creatureName = Name;
                file.displayText = Log;
                file.clearPreviousText = true;
                file.maxCharactersToType = 35;
                // The new ID is the index the file is about to take. With 20 files already present
                // it gets 20 and the list grows to 21, so creatureFileID and ScanId agree.
                found = files.Count;
                file.creatureFileID = found;
                files.Add(file);
            }
            ScanId = found;

            var nodes = __instance.terminalNodes;
            if (nodes == null || nodes.allKeywords == null)
            {
                return;
            }
            TerminalKeyword info = null, word = null;
            // One pass finds both keywords; if several share a word, the last match wins.
            foreach (var keyword in nodes.allKeywords)
            {
                if (keyword == null)
                {
                    continue;
                }
                if (keyword.word == "info")
                {
                    info = keyword;
                }
                else if (keyword.word == "patchwork")
                {
                    word = keyword;
                }
            }

            if (word == null)
            {
                word = ScriptableObject.CreateInstance<TerminalKeyword>();
                word.name = "PatchworkKeyword";
                word.word = "patchwork";
                word.isVerb = false;
                // If no "info" keyword exists, defaultVerb stays null and no compatible noun is
                // added below.
                word.defaultVerb = info;
                nodes.allKeywords = AddTo(nodes.allKeywords, word);
            }

            if (info != null)
            {
                // A null compatibleNouns array is treated as empty. An existing entry for the noun
                // is repointed at the current file rather than added twice.
                var wanted = info.compatibleNouns ?? Array.Empty<CompatibleNoun>();
                int existing = Array.FindIndex(wanted, n => n != null && n.noun == word);
                if (existing >= 0)
                {
                    wanted[existing].result = file;
                }
                else
                {
                    info.compatibleNouns = AddTo(wanted, new CompatibleNoun(word, file));
                }
            }

            Plugin.Log.LogDebug($"Patchwork's in the bestiary (file {found}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't add Patchwork to the bestiary: " + e.Message);
        }
    }

    /// <summary>
    /// Arrays can't grow, so this copies into a new array one longer with the item last. For
    /// example, 3 keywords become 4 with the new one at index 3, and callers must store the
    /// returned array.
    /// </summary>
    private static T[] AddTo<T>(T[] list, T item)
    {
        var grown = new T[list.Length + 1];
        list.CopyTo(grown, 0);
        grown[list.Length] = item;
        return grown;
    }
}
