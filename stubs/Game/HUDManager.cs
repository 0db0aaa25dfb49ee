// Stand-in for the game: the heads-up display (HUDManager, ScreenShakeType). It keeps what it would
// show: the tips displayed, the control tips for the held item and the camera shakes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    // "header: body" of each tip shown, oldest first.
    public List<string> tips = new List<string>();
    public string[] controlTips = new string[0];
    // Each camera shake, oldest first.
    public List<ScreenShakeType> shakes = new List<ScreenShakeType>();
    public float holdFillAmount;
    public Image holdInteractionFillAmount;
    public CanvasGroup holdInteractionCanvasGroup;
    public Texture2D defaultCursorTex;
    public Texture2D handOpenCursorTex;

    public void Awake()
    {
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tips.Add(headerText + ": " + bodyText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTips = allLines ?? new string[0];
    }

    public void ClearControlTips()
    {
        controlTips = new string[0];
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        shakes.Add(shakeType);
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
    }

    public void SetMouseCursorSprite(Texture2D sprite, Vector2 position = default)
    {
    }
}

public enum ScreenShakeType
{
    Small,
    Big,
    VeryStrong
}
