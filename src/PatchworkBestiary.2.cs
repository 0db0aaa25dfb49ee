/*
 * After each Terminal Awake, adds a Patchwork entry to the terminal's creature files or reuses one
 * already in the list. It then makes sure a "patchwork" keyword exists and is wired as a noun of
 * the "info" keyword that points at that file. The file's index is kept in ScanId. Any exception
 * is logged as a warning and leaves whatever was added so far in place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    /// Patchwork's page in the terminal's bestiary, with the "patchwork" keyword that
    /// opens it through "info".
    internal static class PatchworkBestiary
    {
        internal const string Name = "Patchwork";

        private const string Log =
            "PATCHWORK\n\nFrankly, I ain't too sure what this thing is. I only caught " +
            "a glimpse of it in the dark. Watched it trudge past me, walkin' in an " +
            "unnatural sorta way. The thing looks like an old, rotten belt bag come to " +
            "life an' got stretched out. I could smell it before I saw it. I'll call it " +
            "\"Patchwork\", since it looks like that ol' blanket of different fabrics my " +
            "grandma stitched together for me as a kid. I tried sneakin' past it, but " +
            "the thing must have eyes on the back of its head cause it turned and " +
            "screamed at me before chargin'. I punched that thing hard as I could and " +
            "took off runnin- but it kept chase till I turned a few corners. Last thing " +
            "I wanna do is come face to face with it again...the stomach on that " +
            "creature opens wide when it's chasin' ya. Best to avoid the area if you " +
            "hear something clinkin' and walkin. I better get this log in the terminal, " +
            "case anyone else happens to scan it too. Then I'm off to search a little " +
            "deeper into this place.\n\n";

        // File id of our bestiary entry (created on the first Terminal.Awake).
        internal static int ScanId = -1;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "Awake")]
        private static void AddPage(Terminal __instance)
        {
            try
            {
                List<TerminalNode> files = __instance.enemyFiles;
                if (files == null) return;

                // Reuse our file if a previous Terminal already has one, so ids stay consistent.
                int index = files.FindIndex(f => f != null && f.creatureName == Name);
                TerminalNode file;
                if (index >= 0)
                {
                    file = files[index];
                }
                else
                {
                    file = ScriptableObject.CreateInstance<TerminalNode>();
                    file.name = "PatchworkFile";
                    file.creatureName = Name;
                    file.displayText = Log;
                    file.clearPreviousText = true;
                    file.maxCharactersToType = 35;

                    // The new file goes at the end, and its creatureFileID equals its list index;
                    // e.g. 12 existing files give id 12.
                    index = files.Count;
                    file.creatureFileID = index;
                    files.Add(file);
                }
                // Set even if the keyword wiring below stops early.
                ScanId = index;

                TerminalNodesList list = __instance.terminalNodes;
                // With no keyword list, the file is added but no keyword is created.
                if (list == null || list.allKeywords == null) return;

                TerminalKeyword info = null;
                TerminalKeyword word = null;
                foreach (TerminalKeyword k in list.allKeywords)
                {
                    if (k == null) continue;
                    // If a word appears twice, the last matching keyword wins.
                    if (k.word == "info") info = k;
                    else if (k.word == "patchwork") word = k;
                }

                if (word == null)
                {
                    word = ScriptableObject.CreateInstance<TerminalKeyword>();
                    word.name = "PatchworkKeyword";
                    word.word = "patchwork";
                    word.isVerb = false;
                    // Null if no info keyword was found.
                    word.defaultVerb = info;
                    // allKeywords is an array, so a copy one entry longer is assigned back.
                    list.allKeywords = AddTo(list.allKeywords, word);
                }

                if (info != null)
                {
                    // compatibleNouns is an array field, so copy and write back. A previous
                    // Terminal may already have our file wired in.
                    CompatibleNoun[] nouns = info.compatibleNouns ?? Array.Empty<CompatibleNoun>();
                    int existing = Array.FindIndex(nouns, n => n != null && n.noun == word);
                    // An existing noun entry is repointed at the current file rather than
                    // duplicated.
                    if (existing >= 0) nouns[existing].result = file;
                    else info.compatibleNouns = AddTo(nouns, new CompatibleNoun(word, file));
                }

                Plugin.Log.LogDebug($"Patchwork's in the bestiary (file {index}).");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the stack trace.
                Plugin.Log.LogWarning("Couldn't add Patchwork to the bestiary: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a new array one longer with item last; the input array is left unchanged and
        /// must not be null.
        /// </summary>
        private static T[] AddTo<T>(T[] list, T item)
        {
            T[] copy = new T[list.Length + 1];
            list.CopyTo(copy, 0);
            copy[list.Length] = item;
            return copy;
        }
    }
}
