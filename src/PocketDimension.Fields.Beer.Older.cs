/*
 * Hands out fridge beers in the pocket rooms under a per-player daily limit, and declares the
 * fields and tuning constants this partial class uses across its rooms. A beer request starts on
 * the asking client with RequestBeer, which either runs HostBeer directly on the room host or
 * sends the cell and player to the host. The host checks a per-sender tally keyed by the in-game
 * day, spawns a networked beer at the fridge and answers with its network id or a refusal. The
 * asker then waits for that object to appear and puts it in a free slot. The local myBeers tuple
 * and waitingForBeer flag mirror the host's answer, and UpdateBeerRequest clears a request the
 * host never answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using HarmonyLib;
using GameNetcodeStuff;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using Unity.Netcode;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Same value as CanHalfHeight, 61.5 mm, half of a 123 mm can, so other code can place the
        /// beer item flush with a surface.
        /// </summary>
        internal const float BeerHalfHeight = 0.0615f;

        // Two beers a person a day, resetting with the in-game calendar.
        private const int BeersPerDay = 2;
        // How long to wait for the host to answer a beer request before giving up on it.
        private const float BeerRequestTimeout = 4f;

        /// <summary>
        /// Local copy of this player's count, tagged with the day it was counted on; MyBeersToday
        /// ignores it once the day moves on. The host keeps its own tally in beersHad.
        /// </summary>
        private (int day, int beers) myBeers;
        /// <summary>
        /// Set when a request goes out; ReceiveBeer, NoBeerForYou or the timeout in
        /// UpdateBeerRequest clear it.
        /// </summary>
        private bool waitingForBeer;
        /// <summary>
        /// Uses unscaled time, so the request timeout still runs out while the game's time scale is
        /// changed.
        /// </summary>
        private float beerAskedAt;

        private const float CalendarX = -1.05f;
        private const float CalendarHeight = 1.75f;
        private const float CalendarWidth = 0.44f;
        private const float CalendarTall = 0.58f;
        private Material paper;
        private Material paperBox;
        private Material paperToday;
        private Material paperHeader;
        private Material inkRed;

        private const string SitAnimation = "SA_SitOnCouch";
        private const string StopAnimation = "SA_stopAnimation";

        private const int MaxHealth = 100;
        private const float SitAboveSeat = 0.11f;
        private const float SitInFrontOfBack = 0.25f;
        // Where to put somebody on their feet when they stand up off it.
        private const float StandForward = 0.75f;
        private float healed;
        private bool lookingAtChair;

        private const int BankLeds = 4;
        private const float LedStepSeconds = 0.45f;
        private Material bankBody;
        private Material bankTrim;
        private Material bankPanel;
        private Material bankSticker;
        private Material ledOn;
        private Material ledOff;
        private Material chargeCord;

        private const float WallCableRadius = 0.008f;
        private const float CordRadius = 0.007f;

        private const float ClockRadius = 0.26f;
        private const float ClockHeight = 2.25f;
        private Material clockFace;
        private Material clockRim;
        private Material clockHands;

        private const float WebThread = 0.0025f;
        private Material cobweb;

        private const float RugWidth = 3.6f;
        private const float RugDepth = 3.8f;
        private const float RugThick = 0.012f;
        private const float SwitchX = -0.95f;
        private const float SwitchHeight = 1.25f;
        private bool lookingAtSwitch;
        private Material rug;
        private Material fairyWire;
        private Material switchPlate;
        private Material bulbDark;
        private Material bedMat;
        private Material sleepingBag;
        private Material bagLining;
        private Material pillow;
        private Material bagSeam;
        private Material bagPatch;
        private Material[] fairyBulbs;
        private const float BedPush = 0.8f;
        private const float BedSlideTime = 1.4f;
        private const float CrawlHoldTime = 1f;

        private const float HoleWidth = 0.8f;
        private const float HoleHeight = 0.75f;
        private const float HoleDepth = 1.1f;
        private PocketDimension.ClosetParts closetBuilt;

        private bool lookingAtBed;
        private int lookingAtCrawl;
        private float crawlHeld;
        private bool crawlFillShown;
        private static Material holeDark;

        private static AudioClip scrapeClip;
        private const string SlidingFile = "sliding.mp3";
        private static AudioClip slidingClip;

        private bool jumpingIn;
        private const float JumpHoldTime = 2f;
        private BeltBagItem jumpHoldBag;
        private bool leaveHold;
        private float jumpHeld;
        private bool jumpFillShown;

        private int lookingAtDebug;

        private const float RoomHeight = 1500f;
        private const float GridOrigin = 2000f;
        private const float CellSize = 40f;
        private const float RoomWidth = 5f;
        private const float RoomDepth = 5f;
        private const float RoomTall = 3.6f;
        private const float WallThickness = 0.3f;

        private const float ExitReach = 3f;
        private const string Message = "fenvalio.betterbeltbag.pocket";

        /// <summary>
        /// Static reference shared across the class; it stays null until something assigns it.
        /// </summary>
        internal static PocketDimension Instance;

        private Visit visit;

        private GameObject roomRoot;
        private Material fabric;
        private Material zipper;
        private Material metal;

        private NetworkManager network;
        private bool attached;

        private bool lookingAtExit;

        private const float WornBagReach = 2.2f;

        private static float nextTriggerScan;
        private static float nextBagScan;

        private const float SpawnFacing = 180f;

        private const float FabricTileMeters = 0.5f;

        private const float CrackAt = 0.4f;
        private const int DrinkKey = 3;

        private const float FadeOutTime = 0.3f;
        private const float FadeInTime = 0.45f;
        private bool fading;

        private GameObject fadeCard;

        private const float FridgeWidth = 0.48f;
        private const float FridgeTall = 0.5f;
        private const float FridgeDepth = 0.46f;
        private const float FridgeWall = 0.025f;
        private const float TableTop = 1f;
        private const float TableSize = 0.62f;

        private const float DoorOpenAngle = 105f;
        private const float DoorSpeed = 360f;
        private const float DoorHingeSide = -1f;

        // A standard soda can: 66 mm across.
        private const float CanRadius = 0.033f;
        /// <summary>
        /// 61.5 mm, half of a 123 mm can height, paired with CanRadius to size the can model.
        /// </summary>
        private const float CanHalfHeight = 0.0615f;
        private bool lookingAtFridge;
        private Material fridgeBody;
        private Material fridgeInside;
        private Material canBody;
        private Material canLabel;
        private Material canHole;

        private const float LabelHalfHeight = 0.04f;
        private const string LabelResource = "BagOfHolding.beerlabel.png";
        private static AudioClip crackClip;
        private static AudioClip gulpClip;
        private static AudioClip clinkClip;

        private static AudioClip thumpClip;

        private const string DrinkFile = "drinking.mp3";
        private static AudioClip drinkClip;

        private const string CanOpenFile = "canopen.mp3";
        private const string CanDropFile = "candrop.mp3";
        private static AudioClip canOpenClip;
        private static AudioClip canDropClip;
        private const string CanOpening = "Opening";

        private static Item tzpItem;
        private static bool tzpLooked;
        /// <summary>
        /// 44100 samples per second, the common CD audio rate.
        /// </summary>
        private const int Rate = 44100;

        private const float FridgeTopRadius = 0.13f;
        private const float FridgeBottomRadius = 0.03f;

        private const int FridgeCornerSegments = 10;

        private Material fridgeChrome;

        private static Mesh fridgeCabinet;
        private static Mesh fridgeCabinetInside;
        private static Mesh fridgeDoor;
        private static Mesh fridgeSeal;

        /// <summary>
        /// Same key as PeekKey below, so both actions share R and tell them apart by what the
        /// player is looking at.
        /// </summary>
        private const UnityEngine.InputSystem.Key TuneKey = Key.R;
        private static AudioClip staticClip;
        private const float RadioVolume = 0.55f;
        private const float RadioHearing = 9f;
        private static bool musicRequested;
        private AudioMixerGroup sfxMixer;
        private static AudioClip clickSound;
        private bool lookingAtRadio;
        private Material radioCase;
        private Material radioGrille;
        private Material cushion;
        private Material cushionButton;
        private Material cushionPiping;

        private const float ChairSeatTop = 0.675f;
        private const float ChairSeatDepth = 0.66f;
        private const float CushionThick = 0.09f;
        private const float ChairArmTop = 1.2f;
        private const float ChairArmInner = 0.5f;
        private const float ChairArmWidth = 0.13f;
        private const float ChairBackZ = -0.3f;
        private const float ChairBackTop = 1.45f;
        private const float ButtonDimple = 0.032f;
        private const float ButtonPull = 0.065f;
        private const float SideBulge = 0.014f;

        private const float PipingRadius = 0.006f;

        private const float HomeZ = 2640f;
        private const float HomeHalfX = 12f;
        private const float HomeHalfZ = 9f;
        private const float HomeReach = 5f;
        private const float HomeTall = 2.7f;
        private const float HomeWall = 0.15f;
        private const float HomeScale = 1.43f;
        private const string HomeTitle = "Fabric home";

        private Home homeBuilding;
        private bool homeTitleShown;
        private const float SlideOutX = -11.925f;
        private const float HomeArrivalYaw = 90f;
        private Material homeWall;
        private Material homeTrim;
        private Material homeCeiling;
        private Material slideEdge;
        private Material slideInside;
        private Material holeDarkHome;
        private Material homeFrontDoor;
        private Material homeBrass;
        private Material homeVoid;
        private Material homeVoidWhite;
        private Material homeViewDead;
        private Material bulbGlassDim;
        private int homeViewNext;
        private const int OutsideViews = 6;
        private Material bathFloor;
        private Material bathWall;
        private Material bathBorder;
        private Material bathMirror;
        private Material bathTowel;
        private Material bathChrome;
        private Material bathGrout;
        private Material packCanvas;
        private Material packWebbing;
        private Material packLining;
        private Material glowOn;
        private Material glowOff;
        private Material glowCap;

        private const float HideFloor = 0.3f;
        private const float DarkLights = 0.03f;
        private bool lookingAtFrontDoor;

        private static AudioClip creakClip;
        private static AudioClip creakShortClip;
        private static AudioClip slamClip;
        private static AudioClip powerDownClip;

        private const string DemonFile = "demon.mp3";
        private const string DoorCreakFile = "doorcreak.mp3";
        private const string BreathingFile = "breathing.mp3";
        private static AudioClip demonClip;
        private static AudioClip doorCreakClip;
        private static AudioClip breathingClip;

        private AudioSource breathing;

        private const float HideTime = 20f;
        private const float PassAfter = 10f;
        private const float DoorTakes = 9.5f;
        private bool lookingAtDoorway;

        private bool goingIntoHiding;
        private bool doomed;
        private const float HuntAtLeast = 20f;
        private const float EnterTakes = 5f;
        private Material homeSofa;
        private Material homeOak;
        private Material homeCounter;
        private Material homeCabinet;
        private Material homeBlack;
        private Material homeScreen;
        private Material homePorcelain;
        private Material homeMirror;
        private Material homeDuvet;
        private Material homeSheet;
        private Material homeTowel;
        private Material homeRugA;
        private Material homeRugB;
        private Material homeLeaf;
        private Material homePot;
        private Material homeShade;
        private Material homeToyA;
        private Material homeToyB;
        private Material homeToyC;
        private Material homeVase;
        private Material homeStem;
        private Material homePetalPink;
        private Material homePetalCream;
        private Material homeBowlWood;
        private Material homeBowlInside;
        private Material homeApple;
        private Material homeOrange;
        private Material homePear;
        private Material homeBanana;
        private Material homeGrape;
        private Material homeFruitStalk;
        private Material homeSteel;
        private Material homeKettle;
        private Material homeKettleWater;
        private Material homeNotePaper;
        private Material homeMagnet;
        private Material homeOakDark;
        private Material homeShadeDim;
        private Material homeShadeOff;
        private static AudioClip tickClip;
        private static AudioClip clockTickClip;
        private const string ClockTickFile = "clock-tick.mp3";

        private GameObject homeMessageCard;

        private const float BulbRadius = 0.055f;
        private Material cord;
        private Material bulbGlass;

        private const int LiningTiles = 15;
        private const float LiningTile = 4f;
        private const float LiningTall = 3.4f;
        private const float LiningWall = 0.3f;
        private const float LiningHalf = 30f;
        private const float LiningSpacing = 100f;
        private const float LiningZ = 2400f;
        private const float LiningUnload = 10f;
        private const int LiningEntranceTile = 7;
        private const float LiningReach = 5f;
        private const float TunnelEndX = 30.1f;
        private bool lookingAtTunnelDoor;
        private bool lookingAtLiningDoor;

        private Material redPlastic;
        private Material cardboard;
        private Material panelOff;
        private Material stain;
        private AudioClip humClip;
        private GameObject propShelf;
        private const string FabricDoorFile = "fabricdoor.mp3";
        private static AudioClip fabricDoorClip;

        internal const float HumVolume = 0.11f;
        private const float DroneVolume = 0.16f;
        private const float ClosetDroneVolume = 0.05f;
        private static AudioClip droneClip;
        private static AudioClip knockClip;
        private AudioSource drone;
        private float nextKnock;

        private const float DarkReach = 30f;
        private const float DarkFogPath = 12f;
        private const float PoolsHazePath = 16f;
        private GameObject darkVolume;
        private GameObject darkShell;
        private UnityEngine.Rendering.HighDefinition.Fog darkFog;
        private int darkMode;

        private const float ClosetWidth = 3f;
        private const float ClosetDepth = 3f;
        private const float SlitWidth = 1.1f;
        private Material lampBody;
        private Material rationPouch;
        private Material rationFoil;
        private const float FlapGap = 0.06f;
        private static Material sprayGreen;
        private GameObject knifeTemplate;
        private bool knifeLooked;
        private Material rationPrinted;
        private Material rationInner;
        private Material rationHeater;
        private Material rationSpoon;
        private static Mesh pouchMesh;
        private const float PouchWidth = 0.14f;
        private const float PouchThick = 0.014f;
        private const float PouchLength = 0.26f;

        private const string ScreamFile = "scream.mp3";
        private const float ScreamChance = 0.01f;
        private const float ScreamAway = 18f;
        private static AudioClip screamClip;
        private bool screamed;
        private float screamRoll;

        private const string LiningTitle = "The lining";
        private const string PoolsTitle = "The linen pools";
        private bool liningTitleShown;
        private bool poolsTitleShown;
        private GameObject titleCard;

        private const double LootChance = 0.05;
        private const int LowScrapMax = 80;
        private GrabbableObject lootSpawned;

        private const string NoteResource = "BagOfHolding.stickynote.png";
        private static bool noteFailed;
        private bool noteSpawnFailed;

        private const float BagOpenFor = 1.3f;
        private const float ZipperOpenFor = 1.1f;
        private const float ZipperParting = 0.3f;
        private Material zipperDark;

        private const float PeekWidth = 0.9f;
        private const float PeekHeight = 1.8f;
        private const float PeekCentreY = 1.9f;
        private const float PeekReach = 3.5f;
        private const int PeekTextureWidth = 640;
        private const int PeekTextureHeight = 1280;
        private Camera peekCamera;
        private RenderTexture peekTexture;
        private Material peekMaterial;
        private Transform earHome;
        private bool earHadHome;
        private Vector3 earHomePosition;
        private Quaternion earHomeRotation;
        private const UnityEngine.InputSystem.Key PeekKey = Key.R;

        private const int PoolTiles = 12;
        private const float PoolTile = 5f;
        private const float PoolTall = 4.2f;
        private const float PoolWall = 0.3f;
        private const float PoolBand = 1.4f;
        private const float PoolHalf = 30f;
        private const float PoolsZ = 2520f;
        private const float PoolsReach = 9f;
        private const int PoolEntranceTile = 6;
        private const float PoolInset = 1.6f;
        private const float PoolDepth = 1.1f;
        private const float WaterDrop = 0.14f;
        private const float RampLength = 3f;
        private const float FloodDepth = 0.2f;
        private const float FloodWater = 0.05f;
        private const float PoolsLoopVolume = 0.07f;
        private const float BubblesVolume = 0.12f;
        private const float DripVolume = 0.35f;
        private const float InletVolume = 0.3f;

        private const string StreamFile = "water-stream.mp3";
        private const string SplashFile = "water-splash.mp3";
        private const string BubblesFile = "water-bubbles.mp3";
        private const string SteppingFile = "water-stepping.mp3";
        private static AudioClip streamClip;
        private static AudioClip splashFileClip;
        private static AudioClip bubblesClip;
        private static AudioClip steppingClip;

        private static AudioClip poolsLoopClip;

        private static AudioClip dripClip;
        private static AudioClip trickleClip;

        private static AudioClip splashClip;
        private static AudioClip[] wadeClips;

        private AudioSource poolsLoop;
        private AudioSource poolsBubbles;

        private AudioSource homeBirds;
        private const string BirdsFile = "birds.mp3";
        private const float BirdsVolume = 0.35f;
        private static AudioClip birdsClip;

        private float nextDrip;
        private float nextSplash;

        private Material mortar;
        private Material poolTile;
        private Material poolBlue;
        private Material water;
        private Material skylight;
        private Material whitePlastic;
        private Material yellowPlastic;
        private Material towelWhite;
        private Material signInk;

        private const float FlipFlopUnder = 0.008f;
        private const float FlipFlopTop = 0.018f;
        private const float FlipFlopLength = 0.26f;

        private const float ZipDoorWidth = 1.2f;
        private const float ZipDoorTall = 2.4f;
        private const float ZipSliderLow = 0.15f;
        private const float ZipSliderHigh = 2.32f;
        private const float ZipFlapOpen = 85f;
        private const float SecretPoolWidth = 9f;
        private const float SecretPoolDepth = 7.5f;
        private const float DrainedDepth = 1.6f;
        private PoolZipParts zipBuilt;
        private Collider slideBuilt;
        private bool lookingAtPoolZip;
        private Material grimeTile;
        private Material grimeBlue;
        private Material poolStain;
        private static AudioClip unzipClip;

        private const string PosterResource = "BagOfHolding.poster.png";
        private const int PosterSize = 256;
        private const float PosterMeters = 0.8f;
        private const float PosterCenterHeight = 2.45f;
        private Material posterMaterial;
        private Material tapeMaterial;
        private bool posterFailed;

        internal const int MaxRooms = 8;
        private const string RoomsMessage = "fenvalio.betterbeltbag.rooms";
        private const float IdleRoomRelease = 10f;
        private const float RoomRequestTimeout = 4f;
        private const float TableRequestInterval = 2f;
        private const float PendingEnterReach = 5f;
        private float nextSavedPurge;
        private bool haveTable;
        private float nextTableRequest;
        private BeltBagItem pendingEnter;
        private float pendingSince;

        private const int CutsToOpen = 3;
        private const float CutWindow = 10f;
        private const float CutReach = 1.6f;
        private const float DoorZ = -0.95f;
        private const float DoorWidth = 1f;
        private const float DoorTall = 2.1f;
        private const float SecretDepth = 2f;
        private const float SecretWidth = 2.2f;
        private const float SecretTall = 3.6f;
        private const string RippingFile = "ripping.mp3";
        private static AudioClip rippingClip;
        private int cuts;
        private float firstCut;
        private Material cutEdge;
        private Material seam;
        private const float SeamDash = 0.05f;
        private const float SeamGap = 0.035f;
        private const float SeamWidth = 0.005f;
        private int cutTarget;

        private const float SmallChairSeat = 0.45f;
        private const float SmallChairWidth = 0.42f;
        private const float SmallChairDepth = 0.4f;
        private const float SmallChairBackTop = 0.92f;

        private const float SwingLength = 0.5f;
        private const float SwingDamping = 1.4f;
        private const float MaxSwing = 0.6f;
        private const float SmallJolt = 2.5f;
        private const float BigJolt = 6f;
        private const float JoltCooldown = 0.35f;
        private const float TeleportDistance = 5f;
        private static AudioClip thumpSound;

        /// <summary>
        /// Bit mask handed to physics queries when picking up items; left as a raw value.
        /// </summary>
        private const int GrabMask = 1073742656;
        private const float ShelfReach = 3.5f;
        private const int ShelfBoards = 3;
        private const int SlotsPerBoard = 5;
        private const float ShelfDepth = 0.45f;
        private const float ShelfLength = 4.2f;
        private const float BoardThickness = 0.05f;
        private Material wood;
        private GrabbableObject lookedAtItem;
        private bool lookingAtShelf;

        private const float HearingRadius = 8f;
        private const float MuffledCutoff = 550f;
        private const float MuffledVoiceVolume = 0.6f;
        private const float OutsideRadioVolume = 0.5f;
        private const float OutsideRadioRange = 0.5f;
        private const float SoundScanInterval = 0.5f;
        private float nextSoundScan;
        private bool voicesNeedReset;

        private const float ShrinkSeconds = 0.38f;
        private const float GrowSeconds = 0.3f;
        private const float ShrunkTo = 0.06f;
        private const float StrandedAfter = 1.5f;
        private bool squeezing;
        private Coroutine squeezeRoutine;
        private bool holdingMovement;
        private bool moveBefore;

        private Material stalkerCanvas;
        private Material stalkerCanvasDark;
        private Material stalkerStitch;
        private Material stalkerBrass;
        private Material stalkerNeedle;
        private Material stalkerHollow;
        private Material stalkerButton;
        private Material stalkerButtonDark;
        private Material stalkerRazor;
        private Material stalkerMold;
        private Material stalkerMoldPale;
        private Material stalkerStuffing;
        private Material stalkerPatchKhaki;
        private Material stalkerPatchGrey;
        private Material stalkerPatchRed;
        private Material stalkerPatchBrown;
        private const string MonsterStepFile = "monster-stepping.mp3";
        private const string MonsterRunFile = "monster-running.mp3";
        private const string MonsterScreamFile = "scream2.mp3";
        private const string GoreFile = "gore.mp3";
        private static AudioClip goreClip;
        private static AudioClip monsterStepClip;
        private static AudioClip monsterRunClip;
        private static AudioClip monsterScreamClip;
        /// <summary>
        /// Null until a maze is stored; when set it holds two two-dimensional bool grids.
        /// </summary>
        private (bool[,], bool[,])? liningMaze;
        private const float ShakenFor = 5f;
        private bool swallowing;
        private const float NoLeavingWithin = 25f;
        private const float GrabTurn = 0.5f;
        private const float GrabStare = 1.6f;
        private const float GrabSwallow = 0.75f;
        private const float HeldOut = 2.5f;

        /// <summary>
        /// The tape kinds are indices 0 through 4, and TapeKinds gives their count, so any array
        /// sized by TapeKinds has one entry per kind.
        /// </summary>
        private const int SecretTape = 0;
        private const int ChairTape = 1;
        private const int ClosetTape = 2;
        private const int PoolTape = 3;
        private const int HomeTape = 4;
        private const int TapeKinds = 5;
        private static Mesh recorderMesh;
        private static bool recorderTried;
        private Material recorderMaterial;
        private const float RecorderLean = 16f;

        private const float TunnelLength = 25f;
        private const float TunnelWidth = 1.4f;
        private const float TunnelTall = 3.2f;
        private const float MouthWidth = 1.15f;
        private const float MouthTall = 2.6f;
        private const float EndDoorWidth = 0.95f;
        private const float EndDoorTall = 2.4f;
        internal const float TunnelFarX = 30.4f;
        private Material tunnelDoor;
        private Material tunnelBulb;
        private const float VaultRise = 1f;
        private const int VaultSegments = 32;
        private static Mesh vaultShell;
        private const float OldWoodSmoothness = 0.06f;

        private const float ZipVolume = 0.9f;
        private const float ZipHearing = 12f;
        private static AudioClip[] zipClips;

        internal bool IsInRoomOf(BeltBagItem bag, Vector3 point)
        {
            // CellAt returns a negative value when the point is in no room cell. The bag
            // comparison only runs for a real cell, so a point outside every room always gives
            // false.
            int cell = CellAt(point);
            return cell >= 0 && BagForCell(cell) == bag;
        }

        /// <summary>
        /// Uses the game's days-spent counter as the day key for the beer limit, so the allowance
        /// resets when that counter advances.
        /// </summary>
        private static int Today
        {
            get
            {
                // Falls back to day 0 when the round object or its stats don't exist yet, such as
                // before a game has loaded. The beer tallies then all count against day 0.
                if (StartOfRound.Instance == null || StartOfRound.Instance.gameStats == null)
                    return 0;
                return StartOfRound.Instance.gameStats.daysSpent;
            }
        }

        /// <summary>
        /// A count stored on an earlier day reads as 0. For example, with myBeers = (3, 2) and
        /// Today = 4, this returns 0, so yesterday's two beers don't block today.
        /// </summary>
        private int MyBeersToday => myBeers.day == Today ? myBeers.beers : 0;

        /// <summary>
        /// Beer items use this to get the same can model as the fridge. Both material sets must
        /// exist before MakeCan reads them, so the two Ensure calls have to come first.
        /// </summary>
        internal GameObject MakeBeerModel(GameObject parent, int layer)
        {
            EnsureMaterials();
            EnsureFridgeMaterials();
            return MakeCan(parent, layer);
        }

        /// <summary>
        /// Marks the request as pending before either path runs. The host path can then answer in
        /// the same call through ReceiveBeer or NoBeerForYou, and the flag is already set for them
        /// to clear.
        /// </summary>
        private void RequestBeer(int cell, PlayerControllerB player)
        {
            waitingForBeer = true;
            beerAskedAt = Time.unscaledTime;
            // On the host the request goes straight to HostBeer without a network round trip. With
            // no NetworkManager the sender id falls back to 0.
            if (IsRoomHost)
            {
                HostBeer(cell, player, network != null ? network.LocalClientId : 0UL);
                return;
            }
            // Packs the request into one ulong. The cell fills the low bits and the low byte of
            // the player's client id sits 8 bits up. For example, cell 3 and player id 1 give 3 |
            // 1 << 8 = 259.
            SendToHost(RoomMessage.WantBeer, (uint)cell | (player.playerClientId & 0xFFUL) << 8);
        }

        /// <summary>
        /// Host side of a request. sender is the client id the tally is kept under, and local says
        /// whether the answer goes to this machine directly or over the network. Any failure,
        /// whether from the limit, a missing fridge, a missing prefab or a failed spawn, ends in a
        /// NoBeer answer.
        /// </summary>
        private void HostBeer(int cell, PlayerControllerB player, ulong sender)
        {
            NetworkManager net = network;
            // With no NetworkManager every request is treated as local, so the answer is applied
            // here and nothing is sent.
            bool local = net == null || sender == net.LocalClientId;
            // Reads how many beers this sender had today. An entry from an earlier day counts as
            // 0, so a day change resets the limit without any clearing pass.
            int had = beersHad.TryGetValue(sender, out var entry) && entry.Item1 == Today ? entry.Item2 : 0;
            NetworkObject beer = null;
            // Spawns only when the feature is enabled, the sender is under BeersPerDay, a fridge
            // is registered for this cell and the beer prefab and item properties are both loaded.
            if (Enabled && had < BeersPerDay && fridges.TryGetValue(cell, out Fridge fridge)
                && BeerItem.Prefab != null && BeerItem.Properties != null)
            {
                // Random yaw so the spawned cans don't all face the same way.
                GameObject spawned = Instantiate(BeerItem.Prefab, fridge.Spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                beer = spawned.GetComponent<NetworkObject>();
                try
                {
                    // If Spawn throws, the instance is destroyed and beer becomes null, so the
                    // request falls through to the refusal below.
                    beer.Spawn(false);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't hand out a beer: " + e.Message);
                    Destroy(spawned);
                    beer = null;
                }
            }
            // A refusal for any reason goes to the asker. Locally it sets the local count to the
            // limit, and remotely the client gets a NoBeer message with an empty payload.
            if (beer == null)
            {
                if (local)
                {
                    NoBeerForYou();
                    return;
                }
                SendTo(sender, RoomMessage.NoBeer, 0UL);
                return;
            }
            // The tally grows only after a successful spawn, so failed spawns don't use up the
            // day's allowance.
            beersHad[sender] = (Today, had + 1);
            // Opens the fridge on the host and relays FridgeOpen with the cell, so clients
            // receiving the relay can run the same opening animation.
            OpenFridge(cell);
            RelayEvent(RoomMessage.FridgeOpen, (uint)cell, ulong.MaxValue);
            if (local)
            {
                ReceiveBeer(beer.NetworkObjectId);
                return;
            }
            // Remote askers get the network object id, which GrabBeer looks up once the object has
            // spawned on their side.
            SendTo(sender, RoomMessage.GiveBeer, beer.NetworkObjectId);
        }

        /// <summary>
        /// Does nothing when no fridge is registered for the cell or this component is inactive,
        /// because a coroutine can't be started on an inactive behaviour.
        /// </summary>
        private void OpenFridge(int cell)
        {
            if (fridges.TryGetValue(cell, out Fridge fridge) && isActiveAndEnabled)
                StartCoroutine(OpenFridgeFor(fridge));
        }

        /// <summary>
        /// Openers is a counter, not a flag, so overlapping openings each add one and take one
        /// away, and the count only returns to zero after the last one ends.
        /// </summary>
        private IEnumerator OpenFridgeFor(Fridge fridge)
        {
            fridge.Openers++;
            // After 0.3 seconds the display can in the fridge is hidden, at the moment the beer
            // goes to the player.
            yield return new WaitForSeconds(0.3f);
            if (fridge.TakenCan != null)
                fridge.TakenCan.SetActive(false);
            yield return new WaitForSeconds(0.7f);
            // Clamped at zero so the counter never goes negative, even if it was reset while this
            // coroutine was waiting.
            fridge.Openers = Mathf.Max(0, fridge.Openers - 1);
        }

        /// <summary>
        /// Runs on the asking client when the host grants a beer. It records one more beer for
        /// today, built on MyBeersToday so a count from an earlier day starts again from zero.
        /// </summary>
        private void ReceiveBeer(ulong beerId)
        {
            waitingForBeer = false;
            myBeers = (Today, MyBeersToday + 1);
            StartCoroutine(GrabBeer(beerId));
        }

        /// <summary>
        /// The beer may not have spawned on this client yet. The loop checks the spawned-object
        /// table once per frame for up to 3 unscaled seconds and leaves found null if the id never
        /// shows up.
        /// </summary>
        private IEnumerator GrabBeer(ulong beerId)
        {
            NetworkManager net = network;
            float until = Time.unscaledTime + 3f;
            NetworkObject found = null;
            // Without a NetworkManager the loop is skipped and found stays null, so nothing is
            // grabbed.
            while (net != null && Time.unscaledTime < until && !net.SpawnManager.SpawnedObjects.TryGetValue(beerId, out found))
                yield return null;
            // Waits one more frame after the object appears, before reading its components and
            // picking it up.
            yield return null;
            PlayerControllerB player = WheelController.LocalPlayer;
            BeerItem beer = found != null ? found.GetComponent<BeerItem>() : null;
            // Gives up without a message if the beer is missing or already held, the player is
            // dead or mid-grab, or no inventory slot is free. The beer then stays where it
            // spawned.
            if (player == null || beer == null || beer.isHeld || player.isPlayerDead || player.isGrabbingObjectAnimation
                || GameAccess.FirstEmptyItemSlot.Invoke(player, null) == -1)
                yield break;
            BagRetrieval.Grab(player, beer);
        }

        /// <summary>
        /// Sets the local count to the daily limit so MyBeersToday reports the cap, whatever the
        /// local count was before.
        /// </summary>
        private void NoBeerForYou()
        {
            waitingForBeer = false;
            myBeers = (Today, BeersPerDay);
            ShowTip("That's enough for today.");
        }

        /// <summary>
        /// Meant to run every frame. After 4 unscaled seconds with no answer it drops the pending
        /// flag so a new request can be made; a late answer can still arrive and is handled as
        /// normal.
        /// </summary>
        private void UpdateBeerRequest()
        {
            if (waitingForBeer && Time.unscaledTime - beerAskedAt > BeerRequestTimeout)
                waitingForBeer = false;
        }

        internal void CrackBeer(BeerItem beer)
        {
            // Plays the opening sound at the beer's position and opens the model held as its first
            // child. When the beer has no children, OpenCan receives null.
            PlayAt(beer.transform.position, OpenClip, 0.8f, 1f);
            OpenCan(beer.transform.childCount > 0 ? beer.transform.GetChild(0).gameObject : null);
        }

        /// <summary>
        /// Plays the drinking sound on the beer and returns how long it lasts, so the caller can
        /// time the gulp. When the clip hasn't loaded it uses 1.2 seconds.
        /// </summary>
        internal float GulpBeer(BeerItem beer)
        {
            PlayDrinking(beer.transform);
            return drinkClip != null ? drinkClip.length : 1.2f;
        }
    }
}
