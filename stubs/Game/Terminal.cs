// Stand-in for the game: the ship's terminal and its pages (Terminal, TerminalNode, TerminalKeyword,
// CompatibleNoun, TerminalNodesList). "info NAME" finds the keyword's page.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public TerminalNodesList terminalNodes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (terminalNodes == null)
        {
            // The game's words start with its "info" verb, which the bestiary's nouns go with.
            terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            TerminalKeyword info = ScriptableObject.CreateInstance<TerminalKeyword>();
            info.word = "info";
            info.isVerb = true;
            info.compatibleNouns = new CompatibleNoun[0];
            terminalNodes.allKeywords = new[] { info };
        }
    }

    // The page a typed line leads to: a verb with a noun it takes, or a noun alone by its default verb.
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        string[] words = sentence.Trim().ToLowerInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword verb = null;
        foreach (string word in words)
        {
            TerminalKeyword keyword = System.Array.Find(terminalNodes.allKeywords, k => k != null && k.word == word);
            if (keyword == null)
            {
                continue;
            }
            if (keyword.isVerb)
            {
                verb = keyword;
                continue;
            }
            TerminalKeyword by = verb ?? keyword.defaultVerb;
            CompatibleNoun pair = by == null || by.compatibleNouns == null ? null
                : System.Array.Find(by.compatibleNouns, n => n != null && n.noun == keyword);
            if (pair != null)
            {
                return pair.result;
            }
        }
        return null;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public string creatureName;
    public int creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}
