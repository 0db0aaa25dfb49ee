// Stand-in for the game: item properties, the list of all items and item spawn groups (Item,
// AllItemsList, ItemGroup).
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool disallowUtilitySlot;
    public bool requiresBattery;
    public float batteryUsage;
    public bool isConductiveMetal;
    public bool holdButtonUse;
    public bool syncUseFunction;
    public string useAnim;
    public bool itemSpawnsOnGround = true;
    public bool canBeGrabbedBeforeGameStart;
    public bool saveItemVariable;
    public float grabAnimationTime;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public Vector3 restingRotation;
    public float floorYOffset;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public List<ItemGroup> spawnPositionTypes;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class ItemGroup : ScriptableObject
{
}
