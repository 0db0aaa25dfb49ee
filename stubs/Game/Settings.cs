// Stand-in for the game: the player's settings, holding the input actions, and the quick menu
// (IngamePlayerSettings, QuickMenuManager). The actions and their keys: Interact E, Discard G,
// ActivateItem the left mouse button, ItemSecondaryUse Q, ItemTertiaryUse F, SwitchItem the
// scroll wheel, UseUtilitySlot Tab, Sprint left Shift, Crouch left Ctrl.
using UnityEngine;
using UnityEngine.InputSystem;

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;

    public void Awake()
    {
        Instance = this;
        if (playerInput == null)
        {
            playerInput = gameObject.AddComponent<PlayerInput>();
        }
        if (playerInput.actions == null)
        {
            var actions = new InputActionAsset();
            InputActionMap movement = actions.AddActionMap("Movement");
            movement.AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
            movement.AddAction("Discard", InputActionType.Button, "<Keyboard>/g");
            movement.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
            movement.AddAction("ItemSecondaryUse", InputActionType.Button, "<Keyboard>/q");
            movement.AddAction("ItemTertiaryUse", InputActionType.Button, "<Keyboard>/f");
            movement.AddAction("SwitchItem", InputActionType.Value, "<Mouse>/scroll/y");
            movement.AddAction("UseUtilitySlot", InputActionType.Button, "<Keyboard>/tab");
            movement.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
            movement.AddAction("Crouch", InputActionType.Button, "<Keyboard>/leftCtrl");
            actions.Enable();
            playerInput.actions = actions;
        }
    }

    public void OnDestroy()
    {
        if (Instance == this)
        {
            playerInput.actions.Disable();
            Instance = null;
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
