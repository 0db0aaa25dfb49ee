/*
 * Holds the configuration and runtime state of a Unity MonoBehaviour. Constants fix sizes,
 * timings, volumes, chances, key bindings and audio file names. Instance fields hold per-component
 * materials, audio sources, timers and looking-at or holding flags. Static fields hold meshes,
 * materials, clips and a few timers and flags shared by every PocketDimension. No field is public
 * or carries a serialization attribute, so Unity's inspector sets none of them and each starts at
 * its C# default (false, zero, null) until code assigns it. Several constants repeat or derive
 * from one another, such as CanHalfHeight matching BeerHalfHeight and PocketY sitting PocketDrop
 * below RoomHeight, and changing one leaves the others at their old values.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Internal, so other types in the assembly can read it. CanHalfHeight further down holds
        /// the same 0.0615, and doubling either gives a full height of 0.123.
        /// </summary>
        internal const float BeerHalfHeight = 0.0615f;
        private const int BeersPerDay = 2;
        /// <summary>
        /// 4, the same value as RoomRequestTimeout; they are separate constants, so editing one
        /// leaves the other at 4.
        /// </summary>
        private const float BeerRequestTimeout = 4f;
        /// <summary>
        /// An unnamed pair of ints read as Item1 and Item2. It starts at (0, 0), and as a value
        /// type the whole pair is copied on assignment.
        /// </summary>
        private (int, int) myBeers;
        private bool waitingForBeer;
        private float beerAskedAt;
        /// <summary>
        /// Plain file-name strings, like every other *File constant here; the two names differ only
        /// in the word before the extension.
        /// </summary>
        private const string CommercialFile = "rocket-beer-commercial.mp3";
        private const string JingleFile = "rocket-beer-jingle.mp3";
        private const float BeerAdCooldown = 10f;
        private const float CommercialVolume = 0.75f;
        /// <summary>
        /// 0.525 is 0.7 times CommercialVolume's 0.75, so the jingle sits at seven tenths of the
        /// commercial's level when both are used as volume factors.
        /// </summary>
        private const float JingleVolume = 0.525f;
        /// <summary>
        /// Instance fields, unlike most AudioClip fields in the class, which are static; each
        /// component keeps its own references to these two clips.
        /// </summary>
        private AudioClip commercialClip;
        private AudioClip jingleClip;
        private float beerAdFreeAt;
        /// <summary>
        /// BodyIn (1.2) is exactly twice BodyDrop (0.6).
        /// </summary>
        private const float BodyIn = 1.2f;
        private const float BodyDrop = 0.6f;
        /// <summary>
        /// A double (3d) among float constants; arithmetic that mixes it with a float promotes the
        /// float to double.
        /// </summary>
        private const double BuildSliceMs = 3d;
        /// <summary>
        /// A single reference, so through this field a component tracks at most one SlicedBuild at
        /// a time; null until assigned.
        /// </summary>
        private SlicedBuild buildingNow;
        /// <summary>
        /// 2760 sits 120 beyond HomeZ (2640), which is 120 beyond PoolsZ (2520), which is 120
        /// beyond LiningZ (2400): the four Z constants step evenly by 120.
        /// </summary>
        private const float CabinZ = 2760f;
        private const float CabinReach = 32f;
        /// <summary>
        /// CabinW 6 by CabinD 5 is a 30-square footprint at these values, with CabinTall 2.6 and a
        /// CabinWall of 0.25.
        /// </summary>
        private const float CabinW = 6f;
        private const float CabinD = 5f;
        private const float CabinTall = 2.6f;
        private const float CabinWall = 0.25f;
        private const string CabinTitle = "A warm place";
        /// <summary>
        /// 1.43, equal to HomeScale; at this factor CabinTall's 2.6 would become about 3.72.
        /// </summary>
        private const float CabinScale = 1.43f;
        private Cabin cabinBuilding;
        /// <summary>
        /// Starts false; like homeTitleShown, liningTitleShown, poolsTitleShown and
        /// pocketTitleShown it is a per-instance flag, so a new component starts with none of them
        /// set.
        /// </summary>
        private bool cabinTitleShown;
        private bool lookingAtCabinDoor;
        /// <summary>
        /// 180, the same value as GlobeStandFrontYaw and SpawnFacing, whereas HomeArrivalYaw is 90;
        /// read as Unity Euler degrees, 180 is a half turn.
        /// </summary>
        private const float CabinArrivalYaw = 180f;
        private const float GlobeStandFrontYaw = 180f;
        /// <summary>
        /// A plain reference: if the curtain object is destroyed the field still points at it, and
        /// Unity's overloaded == then reports it as null.
        /// </summary>
        private CabinCurtain lookedCurtain;
        /// <summary>
        /// Static, like the cabin materials below: one reference shared by every PocketDimension,
        /// which stays set after the component that assigned it is gone.
        /// </summary>
        private static AudioClip curtainClip;
        /// <summary>
        /// These static Material fields hold Unity objects; a destroyed one keeps its reference
        /// here but compares equal to null under Unity's ==, so a null test catches both the unset
        /// and the destroyed case.
        /// </summary>
        private static Material cabinRubber;
        private static Material cabinBootUpper;
        private static Material cabinPhoto;
        private static Material cabinPlaid;
        private static Material cabinQuilt;
        private static Material cabinLinen;
        private static Material cabinIron;
        private static Material cabinCopper;
        private static Material cabinBread;
        private static Material cabinBone;
        private static Material cabinJam;
        private static Material cabinHoney;
        private static Material cabinOats;
        private static Material cabinWicker;
        /// <summary>
        /// A static Mesh among the cabin materials, shared across instances in the same way.
        /// </summary>
        private static Mesh flameMesh;
        private static Material cabinLog;
        private static Material cabinLogDark;
        private static Material cabinFloor;
        private static Material cabinStone;
        private static Material cabinSoot;
        private static Material cabinRug;
        private static Material cabinRugInner;
        private static Material cabinPlush;
        private static Material cabinPlushDark;
        private static Material cabinMug;
        private static Material cabinBark;
        private static Material cabinBoot;
        private static Material cabinCoat;
        private static Material cabinSnow;
        private static Material cabinNightSnow;
        private static Material cabinFrost;
        private static Material cabinDoor;
        private static Material cabinThrow;
        private static Material cabinPine;
        private static Material cabinSky;
        private static Material cabinCandle;
        private static Material cabinEmber;
        private static Material cabinCharred;
        private static Material cabinPicture;
        private static Material cabinFlake;
        private static Material cabinFlame;
        private static Material cabinFlameOuter;
        private static Material cabinFlameCore;
        private static Material cabinSpark;
        /// <summary>
        /// 256, a power of two, the same as PosterSize.
        /// </summary>
        private const int CabinTex = 256;
        private const int CabinPhotoSize = 40;
        private const string CabinPhotoPixels = "EBITGBocREI+R0U/S0hCV1JJVExAMS0nJiYjISAdGhsaGh0dKi0sFRkbCg4RDBATEhQYExYYCw4RERcUCRIJCRcJDRwMCxUHESMNHTMdESkTXkNJnmJ9jVhyhlBoiVFnfU9fLjUmHjAaFigUECUWChkHGCkVOlE6EBMTMjMwXFdPX1tSY15XfHBkempbbF9Ua2NZaF9VXVVNUUpFaGVgVlNPPTw5HyEhDxEUBwsNFBcXLjIvDBYMCxoLECESEigUESkRCR0FMTMokVl1kFdxhFFofUdbgklcjVRsPzw3ITkgKT0oDBwOECYEEy0AK0AjKSklTUpCSUM9TEhEVE5Jc2hfgXNoemtjdWZcd2hbe25ja19Ua2FVaF9WXldPR0Q9FhYUGRkZU1JPSkpGGScZDRsJDiILGzUhITklGCwZYEdPlVp4ilVsg1FmfUlch0xjlV52PUc8JkQqOFdCHzgaECgEK0kjQGJFV1VPZF5XSUVDQ0A+W1NOaFxYd2lhe2teblxPcWFTeGdZcWFRZllJVUo8V05ET0pCQj0zYV9Yc3RwY1xcX2JfNkIwDyYGJjomLkIxL0EwcVFeiFNshVRqglJmg05klFdzjmh7O1RDMk80N1lDLUosJkAdMUkmKjwZcW5oY19ZTklHTklFY1pVWlFOaVxUbFxPcWFSaFdKX09AV0o8W09AWk9EaWFZVVBIYl9Wbm9pU1RPNzc3XF5cOEI2KzopIC0ZFCAMJzEdaU5be09khVdsg1NpjVVunmqHUkxMN1k+KEAiEywIMk8yLU4kK0kdJTsdcmhjZ1tWUUtJTkM9XFFKS0Q/XVJKX1FIbl5RZVdLXU9CYVRHbGFXcGdeamRcXVlSa2hiX19bRUdEPD8/QERCMjgzMjkzMDcwLzkuIigfXEJNfVBlhVpvglRomWeCblllFyoPIjYYMk0mGzoLK0klN1svFi0REisLemlebl5UTkdETkE7VEpFQjo2TEA6YVNMa15RaFtRaF1WbWNdcWtjcGtiaGNcZGBbXFtWRERAMzQzP0FAQURDP0JDOkFALzYyExgVHRsbZkhVgldsgFdtiFlwgmp2Kz8nGjoTGjILK0kLKEoWNk8rOVkyGzgVHTgRfGZUa1dMPDUyOTAqQTk0T0Q9Wk1FbF5UZVlNZFlOZltTbGNcamRdaGRfZmRgaWZkQD89ICEfKCgmOTs6SUxPQkZHMDYzExgWGxgaSzxDb09hfllvfFdtjGJ8V2NYIEAcKEghHjcUFCMLIDgcNUErL0ggJ0YeJkQea1dLaFNHPjIuRTo1ST85aVlPZVdLZldMVEhAYFRKbGZedXNxY15cXlxXW1lXWFZWLCwrFhYWKysrPT8/Oj5AP0REICMiCAkILSQoX0lUbVBjdFZrfVlxemFxNU86Hj0dIj0cJj8cHzAWIz8hRFc6M0gfJ0ggK0UdWklAXEg8Oi0qUUM9UkU9ZVdMW0xCVkg+WU5CY1hPaGJfbm5uaGhnXVpWQkA9Nzc3JycnEhISGBkZLjAwQEJBODs6ERERCwwLMygtRzQ/STpGUkRPdlpuW1pYGTYVIz4YJj8cJ0EjOk8yNVUrOVUuKkQgLksyM0wuaVVHUkE3RzozWEc+Vkg/Xk9CWUxEXlNOYVZOY1tVYFxbaGRja2xsXFpZMjAtGRkZHBwcHh4eICAgICIhLjEwICMjDAwLICAhMSswLCctKigtMjE1ODQ4Nz83PU45PVArNVAgME8oP1Y3TmFGLUktMk8pN1E0VmVMinVjZVJHRzo0UUI5VEY9W05EXlFKa2NfZl9ca2ZlYWBfY2NhXl5dT09PLi4sHh4eHh4eICAgIiMjIyUkLTAwGRkZFhYVMzM1MzY8JiouLzU6GiAjBgsLBgkIIygmM0IwQmQzJjsgGSoYMz8pSFw+NEwrR1Q2X25Rf2tbbFlOQDUvV0g8W0pCZFVNY1hReXVybGdoamlqa2tsYWBhTk5NOTk4ISEhHh4eJSUlHyAfHR4dFxkYISQlKSstLjAyNjo8LjI3LDE2ICUpCAwMBAkHAAIBBggJIy4pIjwYIDkQHzgZLkkqTGlFUmZLSFdAIDMcc2JWcWFXU0U8WUg8Y1FHaFlSX1dUaGRjdnN1cnFzaGdpWVhaSUlJKioqGhsbHR0dGxsbGBgYHR4eIyYnISMlJigsKy0yOj1ARUlNNTo/GB0gDREUGB4kHiUrFBkeGB4gKz0pQGQzM1AuHTUbNlQtI0EcJkAlJz4ma2Nia2FfaVlQX01EaFhPZ1xWYV5fYF9fbWxraGRkX15fT09PMjExJygoHiAfICEhHh4fHR0dExQVGh0fICImICQoJCgtPT9FXWJrQkVPHiIoHyUtMjpJOEJSNTxMP0VOKzMvKDklP189MVQ6I0QqFi8NKUUUOVk3dXBxeG1scWFbeWdbcGFbcGloaGhpYmFjVFNVUlJVSktONjY3JiYmHh4eGBkYGRsbISUmNztBLTAzFxkbGx4jGR0hISYrKi40REhQT1NeQEVSQEdRREpTSU5aUVZkY2l0OEBAFhsYM1I3JUknJDokESALJjwRJUMecmdjcmZjZldQe2tfeWtidW9waWhqY2NoY2NrT09UPj9DMzQ1LS0tHh4eFBgWEBMTGh4hMjc+SU5ZSlBbP0NINTo/MDU8LTE4SExWb3eHbn2PX2p8Vl5sYGh2cXqKaW97Oj9CHygjKkMvESsTFCoSECARDB0DIDsVVlFPaGNhbGVfdWhhe25nc2xpcW1sZ2VmZmZvY2ZuWFtePkBCNzc6Njg4KisuKCosMjY6Oj5EQkdQTFJeUldjWV9rU1lkUFVfWV9uZG5+bHaIb3uQcH2PfYiZf4iXZGx2NTk9GSAcJTolJUIrM1k7LU8wJkIvHTcZUVJSYV9ha2lreHV1dm9rdW9sdnFwcGlqZmZrXF9nXl9mSk1RNDc7RUlNVFdbVFlfW2BoWmBnTlFZSk9XP0ROSE9bUldjV1xoYGZyZ25+aXOGcX2Qe4WWfoiYaXF7RUtPO0E/PEw7QWFGPGJJMFY5DyoMFDUcESkVTFBQZGRmb2ppd3Nxenl6eXVzfXh1e3h3eHh9Z2luUVFWREVLQkRKSUlOX2NlV1hcV1hcUlNXVVleSU5XMzhBKi83PEBJVlxmX2VwaGx7cnuMe4SUe4OSc3qHbHN+W2FnWmFiT19TPlk/JkQqFjMZLE0wL1I1K0kwOUU/QE1CT1ZJZmhedXZ0f36AfXt5eHVxdXR1Z2hoYWFjTExMSktMVldZZmhrZGNkWVhXU1JULTAzDBETFhgbHyQqJiotUldfZGl1b3SAe4SUeH+Od32IcniDZWtzW19hXGJjQ1BHUWhVKEUZN1oyW4hmQWlENV0/ME84HjccGicWPEQ6ZGxieHh2hYWFfn59cGxpZF9aYFxXX1tXb21saGVjaGRicHBxY2NmNTc3BwkJDBATNT5KQEVPICIkTVBUaWx4dnuJfoiXbXOAWF1oYGdvZ2twaWxuZm5rTl9URF9OID0WMVYhR3BLS3NOPWk2HjkcJDkkDxwNISsjcHZ1en5+e3t7fn59e3p5eHNuaGBWZFtSZl5ZbWRfY1dRW1dUbXB1X2NoNDY3ExUWIigvICEmJygrRUhKXF9lcXSAeH6KYWVsIyUpKSorZGhocHV2WWRfN040OFs/IkEQMlkmLVAoP2FHNFk1ECYOGjUZHDAYDR4MOUc5aXJwcHJzeHd3e3t8fXt6dnBnZllPY1RJYVRMXFJLTEVARkREWV1jYWZsT1BWLTAyKywuPT9DRElMTE9SZmtzZGdtQkVHMjc9GRseVFRRa3FwSFdNMD8mMUcrHz0WPGNDP2RFPF1HNFU7GTAeBxwKITwYIDkOGzISQFE/WGJfbm9vd3Z4e3t7fXh1dm5pbmFXZ1tPWU9HPTk3Ozg7PDw/TU9XVVllRklSRElPTlJaTlRZREhKbHF7X2FkMjMzKCorRUZIa2xrbG5uWWBfSFdJOlY6KEomHj4cFzIWLk0yUn1ZHzweKEUvKEkQNVwIM04mNEQySFJKY2Zkbm5tcG9wdXRzdXBqbWVhbmJZZFhPUExJOjo7OTg6RERISEtSTE9XUVZfVFlhVFhgUFRYY2ZwXV9mSktOUlNXZmtxbHF3ZmdsZ2hsXm9gOV00Nlw3QWdII0AiJUEnUXhYJkkgLkw0HkAdGzwTMkwwP0c4VFdOV1pScHFseXp6dXV2goB+e3RwdW1oa19XYldPXFZSU1JTUlNZTU9XXF9pWVxmTE9XVlliXmNsW15lX2Fna3B4cHZ9cHN6ZWhrX2NiVWBTME4oHkIIKlETPWY9PGQ9RW5RRG5IBBMCAAsAQzwzNS4qJCQdN0MvZ25eentzdXNuc3FucXBydXN2eHFweW5sdGhkZ1tVYlhSamZna2luYWFnZGdwWVtjZWlzUlZgUVNcXF5maGlweX2IdHuFbG50a2xuWmlbOVQuHDobDCgNGjcOL1YhNV0tKEwtIEYMN1RENVAwjX1rnoZ7X2NQTGZMUWZLdXtyfXx2cW1naVtabGNmfHh3dmxsc2ppa2RhaWJgcnBxbmxwZGRoX2FocXaDXmh2VlxpVFVcUlJXcXN9eHuFaWpwc3N3dXZ4XWdeOVM1K08uJ0ohKEcWLlEnL1YmJUkhNl8zNVxGYXJkh3tnSVk6K0csVmxZSmVMTFlDcXZyYVxcWUxMa2Nkcm5udG5scWtocmlkfXZ1fnt9bmxubGttY2ZvWl5uV15taHODV1hkTU5SVFZebGpudXBweHZyendzdXZzYm9jQlxBPFwwPWQ2QmJFKUogK08mPGE/Fj4ASmImZG9SLlA0JDolRFQ/U19NW2RdYGpmXl9fWlRWa2RmdXFzfnh4g316fXZyd3Buf32Agn1+dHF3UlZjXmJycHqMb3SDYGJuVFZcTU5UbGtugn+Bg4B/e3t4foB+aXRwUmRWOVkuKk4jPVw9MVYpHjofK0oqN2IwMWAeIUQKM1QuLEYxR1FFVmFUVl9ZXmhkYmZmXFJWaFlecWludW1xc2dpbF9iaV1fgXt9hH5/aGduXVtkdHZ9W19qdnd+b294T09UX11fbGZocWxweXd4gYKBeIB9YWxlQFhDMFQvK00kNlkwJ0cgJUIlKUcjGzgcIEUhLVElN1wwMlIyPlRBWWhhZm5ub3V5aG5uXFFUbl5kcGRsaFpga15ecWJjenBzjYqHdXNxdHV5cnNzcGxuZGBig4B/eHV4Yl9hcGpreXV1c3BxcXN1dXt5ZnBjRFs8PWE+MVo2IT0ZJkIZLUsoLUkqKkciITwkKUwrKEomIkUfI0EZM0gwUmReYmxpanB0X2ZnVkxMaFhebmFqbF1ka1tbbmRmf32Dko+OXmlVRF9HSWdUZW9ofXVxhoB9gHVuc2lldG5ueHZ2ent9b3R3bXNzbHJrSVxEMlQyL1YyJkMjMEszQFxFNE44MkkxMlc8MFYuKEsVHT4TJUQbMkowW3FoV21oaHNzbXF1V09RY1RbcmZwbmJobWFlaWJph4eMjIqKPFQ7L1YwLk4ySlhEfnBkeGxlcmRhem5penVycW5wXlpdam5wbXR2Zm5rSlZLMkYtL1EqMFc1SWlURFtFME4yME4rOWFCOF4/LU8uJUkrKkwpNlE0UWRbZHl3UWVeY2xtZWFma2FocWRsZFhdXk9XZGJpio+Vdn55LUosKkslK0knT1lFf3hseHBqV1BRbGZhcWxrW1RXUktLY2Rmbnh6X2xnUl5ROk0zOVs0N1kzOFU1MlMuP2c/PF43N1o9SHBRMlcxHUAZIT8ZNFA1UWlYa3p1aXh2aHJxaGNmZFhfXFNXXFNYUUlPaW5xc4F+V3BWIEICGTcBO188Vm1daXJqcnV2YGFjXVxcYF5fRT9BQDg3XFxdaXN2XGpjVWBURFI9P1IyNVErR2E6OE0rR1MyVVw8RXNBTntXP2k5OmcwMFYmN1syPWE9S2dOY3JsaXJya2ttXlZcV1FVVU9TWVpfWWxbQVk8PVtAMlMuFzAPMUwqSWRSVGhcWmtfbHV1UFFVVVRUSURFOjIzXl9ieoiNcH1+X2lkQlQ8Q0oqR1w4OmEmGy0KISoSOkEtPmY9OWI/PWRHM1dBLlUzPWE8QFs/RV9FTmFVZG5sb3BwZF1iVE9TVFJXZHBxSnBNRGhETHFZW4JzSm9cN1YuPVk5PldCPFc7WGthWFljTkpNTElKPTg5W19icYKHYGlrRFFFP084SlI4N0orLk8jKEggMlEwNVA/MEo0MFE1MFRAJUQtRGtPOVk6TWFFXm9gbHp1a3ZzbHJxTElKTEpLbXF6XGtiPUwyM0oxOGI2Tm5ZRWRPK04kJkMmK0UpNVcuM1MvYW1uVE9WU1FUSkhLXGFlXGVqWV9fVmBUUWRJOlAwGDQMK0cqNlc5LUcwLUIw";
        /// <summary>
        /// 22050, exactly half of Rate's 44100; both are common audio sample rates.
        /// </summary>
        private const int CabinRate = 22050;
        private const float CabinWindVolume = 0.35f;
        /// <summary>
        /// 0.85 against CabinWindVolume's 0.35, so the fire's factor is about 2.4 times the wind's.
        /// </summary>
        private const float CabinFireVolume = 0.85f;
        /// <summary>
        /// Static clips, whereas cabinWind below is a per-instance AudioSource.
        /// </summary>
        private static AudioClip cabinWindClip;
        private static AudioClip cabinFireClip;
        private const string SnowFile = "snow.mp3";
        private static AudioClip snowClip;
        private AudioSource cabinWind;
        /// <summary>
        /// 1.8; the other tea timings are TeaSipEvery 7 and TeaDrinking 21.
        /// </summary>
        private const float TeaPour = 1.8f;
        private const string TeaFile = "tea.mp3";
        /// <summary>
        /// 3 sips spaced TeaSipEvery 7 apart multiply to 21, which equals TeaDrinking exactly.
        /// </summary>
        private const int TeaSips = 3;
        private const float TeaSipEvery = 7f;
        private const float TeaDrinking = 21f;
        /// <summary>
        /// The mug scale (1.9) is 0.5 above the kettle's (1.4).
        /// </summary>
        private const float TeaMugScale = 1.9f;
        private const float TeaKettleScale = 1.4f;
        private const string SipFile = "sip.mp3";
        /// <summary>
        /// One of many separate lookingAt* bools; nothing in the fields themselves stops two of
        /// them from being true at once.
        /// </summary>
        private bool lookingAtKettle;
        private bool drinkingTea;
        private static Material cabinTea;
        /// <summary>
        /// pourClip, sipClip, sipFileClip and teaFileClip are four separate static clips;
        /// sipFileClip and teaFileClip have names matching SipFile and TeaFile, while pourClip and
        /// sipClip have no matching file constant.
        /// </summary>
        private static AudioClip pourClip;
        private static AudioClip sipClip;
        private static AudioClip sipFileClip;
        private static AudioClip teaFileClip;
        /// <summary>
        /// Negative (-50), so it turns the opposite way to a positive angle of the same size.
        /// </summary>
        private const float KettleTip = -50f;
        /// <summary>
        /// MugOuter 0.044 minus MugInner 0.039 leaves 0.005 between the two; MugFloor at -0.042
        /// sits 0.008 above -MugHalf (-0.05).
        /// </summary>
        private const float MugOuter = 0.044f;
        private const float MugInner = 0.039f;
        private const float MugHalf = 0.05f;
        private const float MugFloor = -0.042f;
        /// <summary>
        /// Static, so every instance shares one mug mesh reference.
        /// </summary>
        private static Mesh mugMesh;
        /// <summary>
        /// -1.4 mirrors ClockX's 1.4 across zero, and CalendarHeight 1.75 is 0.5 below
        /// ClockHeight's 2.25.
        /// </summary>
        private const float CalendarX = -1.4f;
        private const float CalendarHeight = 1.75f;
        private const float CalendarWidth = 0.44f;
        private const float CalendarTall = 0.58f;
        /// <summary>
        /// Per-instance materials, unlike the static cabin set; each component holds its own
        /// references, null until assigned.
        /// </summary>
        private Material paper;
        private Material paperBox;
        private Material paperToday;
        private Material paperHeader;
        private Material inkRed;
        /// <summary>
        /// Animation names kept as literal strings; a lookup by name matches only an identical
        /// string.
        /// </summary>
        private const string SitAnimation = "SA_SitOnCouch";
        private const string StopAnimation = "SA_stopAnimation";
        /// <summary>
        /// 100; ThrowDamage 25 is a quarter of it and StrangleDamage 5 a twentieth.
        /// </summary>
        private const int MaxHealth = 100;
        /// <summary>
        /// 0.11 above the seat and 0.25 in front of the back; StandForward 0.75 is three times
        /// SitInFrontOfBack.
        /// </summary>
        private const float SitAboveSeat = 0.11f;
        private const float SitInFrontOfBack = 0.25f;
        private const float StandForward = 0.75f;
        /// <summary>
        /// seatedChair and lookedChair are separate references, so the chair looked at and the
        /// chair sat in can differ; both start null and healed starts at 0.
        /// </summary>
        private Chair seatedChair;
        private Chair lookedChair;
        private float healed;
        private bool lookingAtChair;
        /// <summary>
        /// 4 LEDs stepped at 0.45 each add up to 1.8 for one pass through all of them.
        /// </summary>
        private const int BankLeds = 4;
        private const float LedStepSeconds = 0.45f;
        private Material bankBody;
        private Material bankTrim;
        private Material bankPanel;
        private Material bankSticker;
        private Material ledOn;
        private Material ledOff;
        private Material chargeCord;
        private Material apparatusMetal;
        private Material apparatusGlow;
        private Material apparatusDim;
        private Material gaugeFace;
        private Material powerRed;
        /// <summary>
        /// 70, far below StrayLightLumens' 320 and GlareLumen's 9000.
        /// </summary>
        private const float CoreLumens = 70f;
        /// <summary>
        /// 0.62 wide by 0.4 deep, with GenFrame 0.44 and GenGap 0.07.
        /// </summary>
        private const float GenWidth = 0.62f;
        private const float GenDepth = 0.4f;
        private const float GenFrame = 0.44f;
        private const float GenGap = 0.07f;
        /// <summary>
        /// Internal, so other types in the assembly can read it.
        /// </summary>
        internal const float MiniApparatusHeight = 0.21399999f;
        /// <summary>
        /// WallCableRadius 0.008 is 0.001 larger than CordRadius 0.007.
        /// </summary>
        private const float WallCableRadius = 0.008f;
        private const float CordRadius = 0.007f;
        /// <summary>
        /// ClockRadius 0.26 gives a diameter of 0.52.
        /// </summary>
        private const float ClockRadius = 0.26f;
        private const float ClockHeight = 2.25f;
        private const float ClockX = 1.4f;
        private Material clockFace;
        private Material clockRim;
        private Material clockHands;
        /// <summary>
        /// 0.0025, smaller than any other positive constant in the class.
        /// </summary>
        private const float WebThread = 0.0025f;
        private Material cobweb;
        /// <summary>
        /// 3.6 by 3.8 against RoomWidth and RoomDepth of 5, leaving differences of 1.4 and 1.2;
        /// RugThick is 0.012.
        /// </summary>
        private const float RugWidth = 3.6f;
        private const float RugDepth = 3.8f;
        private const float RugThick = 0.012f;
        private const float SwitchX = -0.95f;
        private const float SwitchHeight = 1.8f;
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
        /// <summary>
        /// Null until an array is assigned; indexing it before then throws NullReferenceException.
        /// </summary>
        private Material[] fairyBulbs;
        private const float BedPush = 0.8f;
        private const float BedSlideTime = 1.4f;
        /// <summary>
        /// CrawlHoldTime 1 equals GlobeHoldTime, and JumpHoldTime 2 is twice both.
        /// </summary>
        private const float CrawlHoldTime = 1f;
        /// <summary>
        /// 0.8 wide, 0.75 high and 1.1 deep.
        /// </summary>
        private const float HoleWidth = 0.8f;
        private const float HoleHeight = 0.75f;
        private const float HoleDepth = 1.1f;
        private ClosetParts closetBuilt;
        private bool lookingAtBed;
        /// <summary>
        /// An int rather than a bool, as is lookingAtDebug, so it can hold more than two values; it
        /// starts at 0.
        /// </summary>
        private int lookingAtCrawl;
        private float crawlHeld;
        private bool crawlFillShown;
        /// <summary>
        /// holeDark is static, while holeDarkHome and liningHoleDark are per-instance materials.
        /// </summary>
        private static Material holeDark;
        private static AudioClip scrapeClip;
        private const string SlidingFile = "sliding.mp3";
        private static AudioClip slidingClip;
        private bool jumpingIn;
        private const float JumpHoldTime = 2f;
        /// <summary>
        /// A BeltBagItem reference, the same type as pendingEnter; null until assigned.
        /// </summary>
        private BeltBagItem jumpHoldBag;
        private bool leaveHold;
        private float jumpHeld;
        private bool jumpFillShown;
        private int lookingAtDebug;
        /// <summary>
        /// RoomHeight 1500 minus PocketDrop 80 gives PocketY's 1420 exactly.
        /// </summary>
        private const float RoomHeight = 1500f;
        /// <summary>
        /// CellSize 40 is eight times RoomWidth's 5, counted on from GridOrigin 2000.
        /// </summary>
        private const float GridOrigin = 2000f;
        private const float CellSize = 40f;
        /// <summary>
        /// 5 by 5 by 3.6 with 0.3 walls; SecretTall matches RoomTall at 3.6.
        /// </summary>
        private const float RoomWidth = 5f;
        private const float RoomDepth = 5f;
        private const float RoomTall = 3.6f;
        private const float WallThickness = 0.3f;
        private const float ExitReach = 3f;
        /// <summary>
        /// A dotted string identifier; RoomsMessage shares the same prefix and differs only in its
        /// last segment.
        /// </summary>
        private const string Message = "fenvalio.betterbeltbag.pocket";
        /// <summary>
        /// Static and internal: one reference shared by all instances and readable anywhere in the
        /// assembly; it is null until assigned and, once its component is destroyed, Unity's ==
        /// reports it as null though the reference remains.
        /// </summary>
        internal static PocketDimension Instance;
        private Visit visit;
        private GameObject roomRoot;
        private Material fabric;
        private Material zipper;
        private Material metal;
        /// <summary>
        /// The Unity.Netcode NetworkManager, held per instance; attached starts false.
        /// </summary>
        private NetworkManager network;
        private bool attached;
        private bool lookingAtExit;
        /// <summary>
        /// 2.2, under ExitReach's 3.
        /// </summary>
        private const float WornBagReach = 2.2f;
        /// <summary>
        /// Static floats starting at 0 and shared by every instance, so a value stored through one
        /// component is seen by all of them.
        /// </summary>
        private static float nextTriggerScan;
        private static float nextBagScan;
        private bool diedSinceInside;
        /// <summary>
        /// SharedZone 0 equals LiningZone 0; PocketZone is 1 and FacilityZone 2.
        /// </summary>
        internal const int SharedZone = 0;
        private const float SpawnFacing = 180f;
        private const float FabricTileMeters = 0.5f;
        private const float CrackAt = 0.4f;
        /// <summary>
        /// An int (3), whereas TuneKey and PeekKey are Input System Key values.
        /// </summary>
        private const int DrinkKey = 3;
        private const float EjectAfter = 0.25f;
        private const int EjectCellShift = 56;
        /// <summary>
        /// FadeOutTime 0.3 plus FadeInTime 0.45 totals 0.75.
        /// </summary>
        private const float FadeOutTime = 0.3f;
        private const float FadeInTime = 0.45f;
        private bool fading;
        private GameObject fadeCard;
        private bool muted;
        /// <summary>
        /// squeezeCard, squeezeGroup and squeezeFade start null; a Coroutine value is only a
        /// handle, such as StopCoroutine accepts.
        /// </summary>
        private GameObject squeezeCard;
        private CanvasGroup squeezeGroup;
        private Coroutine squeezeFade;
        /// <summary>
        /// 0.48 wide, 0.5 tall and 0.46 deep, with 0.025 walls.
        /// </summary>
        private const float FridgeWidth = 0.48f;
        private const float FridgeTall = 0.5f;
        private const float FridgeDepth = 0.46f;
        private const float FridgeWall = 0.025f;
        private const float TableTop = 1f;
        private const float TableSize = 0.62f;
        /// <summary>
        /// An opening angle of 105 and a DoorSpeed of 360; DoorHingeSide -1 is a sign value.
        /// </summary>
        private const float DoorOpenAngle = 105f;
        private const float DoorSpeed = 360f;
        private const float DoorHingeSide = -1f;
        /// <summary>
        /// CanRadius 0.033 gives a 0.066 diameter, and CanHalfHeight equals BeerHalfHeight.
        /// </summary>
        private const float CanRadius = 0.033f;
        private const float CanHalfHeight = 0.0615f;
        private bool lookingAtFridge;
        private Material fridgeBody;
        private Material fridgeInside;
        private Material canBody;
        private Material canLabel;
        private Material canHole;
        /// <summary>
        /// 0.04 either way is 0.08 in all, within the can's full height of 0.123.
        /// </summary>
        private const float LabelHalfHeight = 0.04f;
        /// <summary>
        /// A namespace-qualified resource name in the same BagOfHolding.* form as
        /// FridgeSignResource, NoteResource and PosterResource.
        /// </summary>
        private const string LabelResource = "BagOfHolding.beerlabel.png";
        /// <summary>
        /// Static clips; drinkClip, canOpenClip and canDropClip have names matching DrinkFile,
        /// CanOpenFile and CanDropFile, while crackClip, gulpClip, clinkClip and thumpClip have no
        /// file constant.
        /// </summary>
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
        /// <summary>
        /// Static, so shared across instances; tzpLooked starts false.
        /// </summary>
        private static Item tzpItem;
        private static bool tzpLooked;
        /// <summary>
        /// 44100, twice CabinRate.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// 0.13 at the top and 0.03 at the bottom over 10 corner segments, with a door gap of 0.004
        /// and an inset of 0.003.
        /// </summary>
        private const float FridgeTopRadius = 0.13f;
        private const float FridgeBottomRadius = 0.03f;
        private const int FridgeCornerSegments = 10;
        private const float FridgeDoorGap = 0.004f;
        private const float FridgeDoorInset = 0.003f;
        private Material fridgeChrome;
        private Material fridgeSign;
        private const string FridgeSignResource = "BagOfHolding.fridgesign.png";
        /// <summary>
        /// Internal; 0.24 by 0.15 is a 1.6 to 1 ratio.
        /// </summary>
        internal const float FridgeSignWidth = 0.24f;
        internal const float FridgeSignHeight = 0.15f;
        /// <summary>
        /// Static meshes shared by all instances, null until assigned.
        /// </summary>
        private static Mesh fridgeCabinet;
        private static Mesh fridgeCabinetInside;
        private static Mesh fridgeDoor;
        private static Mesh fridgeSeal;
        /// <summary>
        /// Key.R, the same key that PeekKey binds.
        /// </summary>
        private const Key TuneKey = Key.R;
        private static AudioClip staticClip;
        /// <summary>
        /// 0.55 volume with a hearing distance of 9; OutsideRadioVolume and OutsideRadioRange are
        /// both 0.5.
        /// </summary>
        private const float RadioVolume = 0.55f;
        private const float RadioHearing = 9f;
        private static bool musicRequested;
        /// <summary>
        /// A per-instance AudioMixerGroup, null until assigned.
        /// </summary>
        private AudioMixerGroup sfxMixer;
        private static AudioClip clickSound;
        private bool lookingAtRadio;
        private Material radioCase;
        private Material radioGrille;
        private Material cushion;
        private Material cushionButton;
        private Material cushionPiping;
        private Material radioTrim;
        private Material radioCloth;
        private Material radioDialLit;
        private Material radioDialDark;
        private Material radioNeedle;
        private const float DialSpan = 0.085f;
        /// <summary>
        /// ChairSeatTop 0.675 plus CushionThick 0.09 comes to 0.765; the arms top out at 1.2 and
        /// the back at 1.45.
        /// </summary>
        private const float ChairSeatTop = 0.675f;
        private const float ChairSeatDepth = 0.66f;
        private const float CushionThick = 0.09f;
        private const float ChairArmTop = 1.2f;
        private const float ChairArmInner = 0.5f;
        private const float ChairArmWidth = 0.13f;
        private const float ChairBackZ = -0.3f;
        private const float ChairBackTop = 1.45f;
        /// <summary>
        /// ButtonDimple 0.032 is about half of ButtonPull's 0.065; SideBulge is 0.014 and
        /// PipingRadius 0.006.
        /// </summary>
        private const float ButtonDimple = 0.032f;
        private const float ButtonPull = 0.065f;
        private const float SideBulge = 0.014f;
        private const float PipingRadius = 0.006f;
        /// <summary>
        /// 3.5 is five times PowerSpinUp's 0.7.
        /// </summary>
        private const float PowerFlicker = 3.5f;
        private const float PowerSpinUp = 0.7f;
        /// <summary>
        /// Starts false; powerLoadedFor and globeLoadedFor are strings starting null.
        /// </summary>
        private bool roomPowered;
        private string powerLoadedFor;
        private float nextApparatusCheck;
        private bool lookingAtGenerator;
        private static AudioClip humClipGen;
        private static AudioClip startClip;
        /// <summary>
        /// A StartOfRound reference held per instance, null until assigned.
        /// </summary>
        private StartOfRound powerHintFor;
        private const float PowerHintAfter = 1.2f;
        private const string NoPowerTip = "No power.";
        /// <summary>
        /// StandTop 1.64, StandDepth 0.3, StandLength 0.44 and StandThick 0.04; SlotRadius 0.108
        /// gives 0.216 across.
        /// </summary>
        private const float StandTop = 1.64f;
        private const float StandDepth = 0.3f;
        private const float StandLength = 0.44f;
        private const float StandThick = 0.04f;
        private const float SlotRadius = 0.108f;
        private const float GlobeHoldTime = 1f;
        private bool lookingAtGlobe;
        private bool lookingAtStand;
        private bool globeHolding;
        private float globeHeld;
        private bool globeFillShown;
        private bool globeOnStand;
        /// <summary>
        /// Starts at 0, while Worthless below is -1, a value a fresh int never holds.
        /// </summary>
        private int globeStandValue;
        private string globeLoadedFor;
        private int globeResetsSeen;
        private const int Worthless = -1;
        /// <summary>
        /// A ulong starting at 0, with globeComingSince a float also starting at 0.
        /// </summary>
        private ulong globeComing;
        private float globeComingSince;
        private const string GlobeSetFile = "globe.mp3";
        private static AudioClip globeSetClip;
        /// <summary>
        /// HomeHalfX 12 and HomeHalfZ 9 double to 24 by 18; HomeTall is 2.7 and HomeWall 0.15.
        /// </summary>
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
        /// <summary>
        /// -11.925 lies 0.075 inside -HomeHalfX (-12), and 0.075 is half of HomeWall's 0.15.
        /// </summary>
        private const float SlideOutX = -11.925f;
        private const float SlideOutBottom = 0.95f;
        /// <summary>
        /// 90, a quarter turn read as Unity Euler degrees.
        /// </summary>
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
        /// <summary>
        /// homeViewNext is an int starting at 0, against OutsideViews' 6.
        /// </summary>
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
        /// <summary>
        /// HideFloor 0.3, with DarkLights 0.03 one tenth of it.
        /// </summary>
        private const float HideFloor = 0.3f;
        private const float DarkLights = 0.03f;
        private bool lookingAtFrontDoor;
        /// <summary>
        /// creakClip, creakShortClip, slamClip and powerDownClip are static clips with no file
        /// constant; doorCreakClip's name matches DoorCreakFile.
        /// </summary>
        private static AudioClip creakClip;
        private static AudioClip creakShortClip;
        private static AudioClip slamClip;
        private static AudioClip powerDownClip;
        private const string DoorCreakFile = "doorcreak.mp3";
        private static AudioClip doorCreakClip;
        /// <summary>
        /// HideTime 20 equals HuntAtLeast 20, and DoorTakes 9.5 is just under half of it.
        /// </summary>
        private const float HideTime = 20f;
        private const float DoorTakes = 9.5f;
        private bool lookingAtDoorway;
        private bool goingIntoHiding;
        private const string InHeadSound = "BagInHeadSound";
        private const float HuntAtLeast = 20f;
        /// <summary>
        /// EnterTakes 5, PatchworkFadeIn 3 and DoorwayFadeWhite 4.
        /// </summary>
        private const float EnterTakes = 5f;
        private const float PatchworkFadeIn = 3f;
        private const float DoorwayFadeWhite = 4f;
        /// <summary>
        /// 9000, about 129 times CoreLumens' 70.
        /// </summary>
        private const float GlareLumen = 9000f;
        /// <summary>
        /// A static Texture2D, shared by all instances and null until assigned.
        /// </summary>
        private static Texture2D glareTexture;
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
        /// <summary>
        /// tickClip and clockTickClip are separate statics; only clockTickClip's name matches
        /// ClockTickFile.
        /// </summary>
        private static AudioClip tickClip;
        private static AudioClip clockTickClip;
        private const string ClockTickFile = "clock-tick.mp3";
        private GameObject homeMessageCard;
        /// <summary>
        /// 1.7 by 0.76 by 0.56 with 0.08 sides; the water line at 0.34 is 0.22 under TubHigh.
        /// </summary>
        private const float TubLength = 1.7f;
        private const float TubWide = 0.76f;
        private const float TubHigh = 0.56f;
        private const float TubSide = 0.08f;
        private const float TubWaterY = 0.34f;
        private const float TubInBelow = 0.48f;
        private const float TubSinkTime = 2f;
        private const float TubSinkDepth = 1.6f;
        private const float TubFadeAt = 0.65f;
        private const float TubOverWall = 1.1f;
        /// <summary>
        /// tubSinking starts false and tubAgain at 0.
        /// </summary>
        private bool tubSinking;
        private float tubAgain;
        private static Material bathSuds;
        /// <summary>
        /// 0.055 gives a 0.11 diameter.
        /// </summary>
        private const float BulbRadius = 0.055f;
        private Material cord;
        private Material bulbGlass;
        internal const float LanternFlameY = 0.12f;
        /// <summary>
        /// LanternFogPath 55 is 5 more than LanternShell's 50.
        /// </summary>
        private const float LanternFogPath = 55f;
        private const float LanternShell = 50f;
        private Material lanternMetal;
        private Material lanternLit;
        private Material lanternDark;
        private bool lanternSpawnFailed;
        /// <summary>
        /// A static int starting at 0 and shared across instances.
        /// </summary>
        private static int layoutSeed;
        /// <summary>
        /// 15 tiles of 4 span 60, twice LiningHalf's 30; LiningEntranceTile 7 is the middle index
        /// of 0 to 14.
        /// </summary>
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
        /// <summary>
        /// 30.1 is 0.1 past LiningHalf's 30, and TunnelFarX 30.4 is a further 0.3 past it.
        /// </summary>
        private const float TunnelEndX = 30.1f;
        private bool lookingAtTunnelDoor;
        private bool lookingAtLiningDoor;
        private Material redPlastic;
        private Material cardboard;
        private Material panelOff;
        private Material stain;
        private AudioClip humClip;
        private GameObject propShelf;
        private const string LiningStingFile = "lining.mp3";
        private const string PocketStingFile = "pocket.mp3";
        private AudioClip liningSting;
        private AudioClip pocketSting;
        private const string FabricDoorFile = "fabricdoor.mp3";
        private static AudioClip fabricDoorClip;
        private Collider liningDoorBuilt;
        /// <summary>
        /// Internal; the drone levels beside it are 0.16, 0.05 for the closet and 0.22 for the
        /// pocket, which also has its own pitch of 0.72.
        /// </summary>
        internal const float HumVolume = 0.11f;
        private const float DroneVolume = 0.16f;
        private const float ClosetDroneVolume = 0.05f;
        private const float PocketDroneVolume = 0.22f;
        private const float PocketDronePitch = 0.72f;
        private static AudioClip droneClip;
        private static AudioClip knockClip;
        /// <summary>
        /// A per-instance AudioSource; nextKnock starts at 0.
        /// </summary>
        private AudioSource drone;
        private float nextKnock;
        /// <summary>
        /// LiningHoleDepth 4 against LiningHoleDeath 3.5, half a unit less; the pocket's PitDepth
        /// 50 pairs with PitDeath 6.
        /// </summary>
        private const float LiningHoleDepth = 4f;
        private const float LiningHoleDeath = 3.5f;
        private Material coolerWhite;
        private Material coolerWater;
        private Material couchFabric;
        private Material liningHoleDark;
        /// <summary>
        /// Material arrays, null until assigned.
        /// </summary>
        private Material[] patchCloth;
        private Material[] floorStains;
        private Material floorScuff;
        private Material floorScuffDark;
        private Material[] bloodFloor;
        private Material[] bloodWall;
        /// <summary>
        /// A static Shader with a static litLogged flag and markLift float, all shared across
        /// instances and starting null, false and 0.
        /// </summary>
        private static Shader litShader;
        private static bool litLogged;
        private static float markLift;
        /// <summary>
        /// 80 floor and 80 wall marks here, against PocketBloodOnGround 100 and PocketBloodOnWalls
        /// 60.
        /// </summary>
        private const int BloodOnFloor = 80;
        private const int BloodOnWalls = 80;
        /// <summary>
        /// A double, like LootChance and LiningRealChance, whereas ScreamChance is a float; 0.07 is
        /// seven in a hundred.
        /// </summary>
        private const double PatchButtonChance = 0.07;
        /// <summary>
        /// DarkReach 30, DarkFogPath 12 and PoolsHazePath 16.
        /// </summary>
        private const float DarkReach = 30f;
        private const float DarkFogPath = 12f;
        private const float PoolsHazePath = 16f;
        private GameObject darkVolume;
        private GameObject darkShell;
        /// <summary>
        /// Fog is the HDRP volume override from UnityEngine.Rendering.HighDefinition; darkMode is
        /// an int starting at 0.
        /// </summary>
        private Fog darkFog;
        private int darkMode;
        /// <summary>
        /// A 3 by 3 closet with a 1.1 slit.
        /// </summary>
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
        /// <summary>
        /// PouchThick 0.014 is a tenth of PouchWidth's 0.14; PouchLength is 0.26.
        /// </summary>
        private static Mesh pouchMesh;
        private const float PouchWidth = 0.14f;
        private const float PouchThick = 0.014f;
        private const float PouchLength = 0.26f;
        private const string ScreamFile = "scream.mp3";
        /// <summary>
        /// 0.01, one in a hundred as a float; ScreamAway 18 is less than ScreamQuietNear 25.
        /// </summary>
        private const float ScreamChance = 0.01f;
        private const float ScreamAway = 18f;
        private const float ScreamQuietNear = 25f;
        private static AudioClip screamClip;
        /// <summary>
        /// screamed starts false and screamRoll at 0.
        /// </summary>
        private bool screamed;
        private float screamRoll;
        private const string LiningTitle = "The lining";
        private const string PoolsTitle = "The linen pools";
        private const string PocketTitle = "The pocket";
        private bool liningTitleShown;
        private bool poolsTitleShown;
        private bool pocketTitleShown;
        private GameObject titleCard;
        /// <summary>
        /// Five in a hundred for both LootChance and LiningRealChance; LowScrapMax is 80.
        /// </summary>
        private const double LootChance = 0.05;
        private const double LiningRealChance = 0.05;
        private const int LowScrapMax = 80;
        private GrabbableObject lootSpawned;
        private const string NoteResource = "BagOfHolding.stickynote.png";
        /// <summary>
        /// noteFailed is static and shared, while noteSpawnFailed below is per instance.
        /// </summary>
        private static bool noteFailed;
        private bool noteSpawnFailed;
        /// <summary>
        /// BagOpenFor 1.3, ZipperOpenFor 1.1 and ZipperParting 0.3.
        /// </summary>
        private const float BagOpenFor = 1.3f;
        private const float ZipperOpenFor = 1.1f;
        private const float ZipperParting = 0.3f;
        private Material zipperDark;
        private const int LiningZone = 0;
        private const int PocketZone = 1;
        internal const int FacilityZone = 2;
        private const float PatchworkSinkTime = 4.5f;
        private const float PatchworkSinkFrom = 0.7f;
        /// <summary>
        /// GiantHealth 12 and GiantBig 2.8.
        /// </summary>
        private const int GiantHealth = 12;
        private const float GiantBig = 2.8f;
        /// <summary>
        /// 0.9 by 1.8 is a 1:2 shape, matching PeekTextureWidth 640 by PeekTextureHeight 1280.
        /// </summary>
        private const float PeekWidth = 0.9f;
        private const float PeekHeight = 1.8f;
        private const float PeekCentreY = 1.9f;
        private const float PeekReach = 3.5f;
        private const int PeekTextureWidth = 640;
        private const int PeekTextureHeight = 1280;
        /// <summary>
        /// peekCamera, peekTexture and peekMaterial start null; a RenderTexture keeps its GPU
        /// memory until released.
        /// </summary>
        private Camera peekCamera;
        private RenderTexture peekTexture;
        private Material peekMaterial;
        /// <summary>
        /// These start as null, false, Vector3.zero and a quaternion with all four components 0,
        /// which is not Quaternion.identity.
        /// </summary>
        private Transform earHome;
        private bool earHadHome;
        private Vector3 earHomePosition;
        private Quaternion earHomeRotation;
        private const Key PeekKey = Key.R;
        /// <summary>
        /// PocketY 1420 is RoomHeight 1500 minus PocketDrop 80; PocketHalf 36 doubles to 72, and 72
        /// divided by PocketGrid 0.8 gives 90.
        /// </summary>
        private const float PocketDrop = 80f;
        private const float PocketY = 1420f;
        private const float PocketHalf = 36f;
        private const float PocketTall = 10f;
        private const float PocketWall = 0.6f;
        private const float PocketReach = 9f;
        private const float PitDepth = 50f;
        private const float PitDeath = 6f;
        private const float PocketGrid = 0.8f;
        private const float PocketRoomW = 7f;
        private const float PocketRoomD = 6f;
        private const float PocketRoomTall = 3.2f;
        /// <summary>
        /// 6 stray lights reaching 10 at 320 lumens with a 0.7 fog share, and a PocketFogPath of 8.
        /// </summary>
        private const int StrayLights = 6;
        private const float StrayLightReach = 10f;
        private const float StrayLightLumens = 320f;
        private const float StrayFogShare = 0.7f;
        private const float PocketFogPath = 8f;
        private bool lookingAtPocketZip;
        private bool pitFalling;
        private Material pocketDirt;
        private Material pocketGrime;
        private Material pocketFray;
        private Material pocketRust;
        private Material pocketTear;
        /// <summary>
        /// Collider references starting null, and a Vector3 pocketGiantBuilt starting at zero.
        /// </summary>
        private Collider pocketHoleBuilt;
        private Collider pocketSlideBuilt;
        private Vector3 pocketGiantBuilt;
        private PoolZipParts pocketZipBuilt;
        private Material pocketTissue;
        private Material pocketNote;
        private Material pocketNoteInk;
        private Material pocketCard;
        private Material pocketStriker;
        private Material pocketPencil;
        private Material pocketWood;
        private Material pocketEraser;
        private Material pocketCopper;
        private Material pocketSilver;
        private Material pocketTarnish;
        private Material pocketBrass;
        private Material pocketLint;
        private Material pocketCrumb;
        private Material pocketPaper;
        private Material pocketInk;
        private Material pocketButton;
        private Material pocketScratch;
        private Material pocketRope;
        private Material pocketBedroll;
        private Material pocketPatch;
        private Material pocketRugWorn;
        /// <summary>
        /// A nullable Vector3: null until a value is assigned, read through HasValue and Value.
        /// </summary>
        private Vector3? campWall;
        /// <summary>
        /// 90 stains, 70 scratches, 40 small holes, and 100 blood marks on the ground with 60 on
        /// the walls.
        /// </summary>
        private const int PocketStains = 90;
        private const int PocketScratches = 70;
        private const int PocketSmallHoles = 40;
        private const int PocketBloodOnGround = 100;
        private const int PocketBloodOnWalls = 60;
        private const float GroundFlat = 0.035f;
        private Material roomWood;
        private Material roomMattress;
        private Material roomBlanket;
        private Material roomPillow;
        private Material roomShade;
        private Material roomShadeOff;
        private Material tubeNear;
        private Material tubeMid;
        private Material tubeFar;
        private Material tubeVoid;
        /// <summary>
        /// SlideHole 0.95 is 0.35 smaller than SlideSize's 1.3; SlideDeep is 0.2.
        /// </summary>
        private const float SlideSize = 1.3f;
        private const float SlideDeep = 0.2f;
        private const float SlideHole = 0.95f;
        /// <summary>
        /// 12 tiles of 5 span 60, twice PoolHalf's 30 and the same span as the lining;
        /// PoolEntranceTile 6 is index 6 of 0 to 11.
        /// </summary>
        private const int PoolTiles = 12;
        private const float PoolTile = 5f;
        private const float PoolTall = 4.2f;
        private const float PoolWall = 0.3f;
        private const float PoolBand = 1.4f;
        private const float PoolHalf = 30f;
        private const float PoolsZ = 2520f;
        private const float PoolsReach = 9f;
        private const int PoolEntranceTile = 6;
        /// <summary>
        /// PoolInset 1.6, PoolDepth 1.1, WaterDrop 0.14, RampLength 3, FloodDepth 0.2 and
        /// FloodWater 0.05.
        /// </summary>
        private const float PoolInset = 1.6f;
        private const float PoolDepth = 1.1f;
        private const float WaterDrop = 0.14f;
        private const float RampLength = 3f;
        private const float FloodDepth = 0.2f;
        private const float FloodWater = 0.05f;
        private Collider poolsHoleBuilt;
        private const float PoolsLoopVolume = 0.07f;
        private const float BubblesVolume = 0.12f;
        private const float DripVolume = 0.35f;
        private const float InletVolume = 0.3f;
        private const string StreamFile = "water-stream.mp3";
        private const string SplashFile = "water-splash.mp3";
        private const string BubblesFile = "water-bubbles.mp3";
        private const string SteppingFile = "water-stepping.mp3";
        /// <summary>
        /// streamClip, splashFileClip, bubblesClip and steppingClip have names matching the four
        /// water file constants; poolsLoopClip, dripClip, trickleClip, splashClip and wadeClips
        /// have no file constant.
        /// </summary>
        private static AudioClip streamClip;
        private static AudioClip splashFileClip;
        private static AudioClip bubblesClip;
        private static AudioClip steppingClip;
        private static AudioClip poolsLoopClip;
        private static AudioClip dripClip;
        private static AudioClip trickleClip;
        private static AudioClip splashClip;
        private static AudioClip[] wadeClips;
        /// <summary>
        /// Per-instance AudioSources, null until assigned.
        /// </summary>
        private AudioSource poolsLoop;
        private AudioSource poolsBubbles;
        private AudioSource homeBirds;
        private const string BirdsFile = "birds.mp3";
        private const float BirdsVolume = 0.35f;
        private static AudioClip birdsClip;
        /// <summary>
        /// Both start at 0.
        /// </summary>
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
        /// <summary>
        /// 1.2 by 2.4; the slider runs from 0.15 to 2.32, a travel of 2.17, stopping 0.08 under
        /// ZipDoorTall; ZipFlapOpen is 85.
        /// </summary>
        private const float ZipDoorWidth = 1.2f;
        private const float ZipDoorTall = 2.4f;
        private const float ZipSliderLow = 0.15f;
        private const float ZipSliderHigh = 2.32f;
        private const float ZipFlapOpen = 85f;
        /// <summary>
        /// 9 by 7.5; DrainedDepth 1.6 is 0.5 deeper than PoolDepth.
        /// </summary>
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
        /// <summary>
        /// PosterSize 256 matches CabinTex; half of PosterMeters' 0.8 either side of
        /// PosterCenterHeight 2.45 spans 2.05 to 2.85.
        /// </summary>
        private const string PosterResource = "BagOfHolding.poster.png";
        private const int PosterSize = 256;
        private const float PosterMeters = 0.8f;
        private const float PosterCenterHeight = 2.45f;
        private Material posterMaterial;
        private Material tapeMaterial;
        private bool posterFailed;
        /// <summary>
        /// 8, internal so other types in the assembly can read it.
        /// </summary>
        internal const int MaxRooms = 8;
        private const string RoomsMessage = "fenvalio.betterbeltbag.rooms";
        /// <summary>
        /// IdleRoomRelease 10, RoomRequestTimeout 4 (as BeerRequestTimeout), TableRequestInterval 2
        /// and PendingEnterReach 5.
        /// </summary>
        private const float IdleRoomRelease = 10f;
        private const float RoomRequestTimeout = 4f;
        private const float TableRequestInterval = 2f;
        private const float PendingEnterReach = 5f;
        private float nextSavedPurge;
        private bool haveTable;
        private float nextTableRequest;
        /// <summary>
        /// A BeltBagItem reference, with pendingSince starting at 0.
        /// </summary>
        private BeltBagItem pendingEnter;
        private float pendingSince;
        /// <summary>
        /// 3 cuts within a window of 10 at a reach of 1.6.
        /// </summary>
        private const int CutsToOpen = 3;
        private const float CutWindow = 10f;
        private const float CutReach = 1.6f;
        /// <summary>
        /// DoorZ -0.95, DoorWidth 1 and DoorTall 2.1; the secret space is 2 deep, 2.2 wide and 3.6
        /// tall.
        /// </summary>
        private const float DoorZ = -0.95f;
        private const float DoorWidth = 1f;
        private const float DoorTall = 2.1f;
        private const float SecretDepth = 2f;
        private const float SecretWidth = 2.2f;
        private const float SecretTall = 3.6f;
        private const string RippingFile = "ripping.mp3";
        private static AudioClip rippingClip;
        /// <summary>
        /// cuts and firstCut both start at 0.
        /// </summary>
        private int cuts;
        private float firstCut;
        private Material cutEdge;
        private Material seam;
        /// <summary>
        /// Dash 0.05 plus gap 0.035 gives a repeat of 0.085; SeamWidth is 0.005.
        /// </summary>
        private const float SeamDash = 0.05f;
        private const float SeamGap = 0.035f;
        private const float SeamWidth = 0.005f;
        private int cutTarget;
        private const float SmallChairSeat = 0.45f;
        private const float SmallChairWidth = 0.42f;
        private const float SmallChairDepth = 0.4f;
        private const float SmallChairBackTop = 0.92f;
        /// <summary>
        /// SwingLength 0.5, SwingDamping 1.4 and MaxSwing 0.6; SmallJolt 2.5 and BigJolt 6 share a
        /// 0.35 cooldown.
        /// </summary>
        private const float SwingLength = 0.5f;
        private const float SwingDamping = 1.4f;
        private const float MaxSwing = 0.6f;
        private const float SmallJolt = 2.5f;
        private const float BigJolt = 6f;
        private const float JoltCooldown = 0.35f;
        private const float TeleportDistance = 5f;
        /// <summary>
        /// A separate static from thumpClip.
        /// </summary>
        private static AudioClip thumpSound;
        private const int GrabMask = 1073742656;
        /// <summary>
        /// 3 boards of 5 slots make 15; ShelfReach 3.5 equals PeekReach.
        /// </summary>
        private const float ShelfReach = 3.5f;
        private const int ShelfBoards = 3;
        private const int SlotsPerBoard = 5;
        private const float ShelfDepth = 0.45f;
        private const float ShelfLength = 4.2f;
        private const float BoardThickness = 0.05f;
        private Material wood;
        private Material shelfBrass;
        private GrabbableObject lookedAtItem;
        private bool lookingAtShelf;
        /// <summary>
        /// Static globe materials shared by all instances.
        /// </summary>
        private static Material globeWood;
        private static Material globeGlass;
        private static Material globeSnow;
        private static Material globeLog;
        private static Material globeLogDark;
        private static Material globeStone;
        private static Material globeWindow;
        /// <summary>
        /// HearingRadius 8, MuffledCutoff 550, MuffledVoiceVolume 0.6 and NearDryLevel -1.
        /// </summary>
        private const float HearingRadius = 8f;
        private const float MuffledCutoff = 550f;
        private const float MuffledVoiceVolume = 0.6f;
        private const float NearDryLevel = -1f;
        private const float OutsideRadioVolume = 0.5f;
        private const float OutsideRadioRange = 0.5f;
        /// <summary>
        /// nextSoundScan starts at 0 and voicesNeedReset starts false.
        /// </summary>
        private const float SoundScanInterval = 0.5f;
        private float nextSoundScan;
        private bool voicesNeedReset;
        /// <summary>
        /// Shrink over 0.38 and grow over 0.3, to and from a size factor of 0.06; StrandedAfter is
        /// 1.5.
        /// </summary>
        private const float ShrinkSeconds = 0.38f;
        private const float GrowSeconds = 0.3f;
        private const float ShrunkTo = 0.06f;
        private const float StrandedAfter = 1.5f;
        private bool squeezing;
        /// <summary>
        /// A second Coroutine handle besides squeezeFade; both start null.
        /// </summary>
        private Coroutine squeezeRoutine;
        private bool holdingMovement;
        private bool moveBefore;
        /// <summary>
        /// The facility set below carries the same nine canvas, mold, stuffing and patch names as
        /// this set, with a facility prefix.
        /// </summary>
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
        private Material stalkerDeep1;
        private Material stalkerDeep2;
        private Material stalkerDeep3;
        private Material stalkerBlood;
        private Material stalkerBloodDry;
        private Material facilityCanvas;
        private Material facilityCanvasDark;
        private Material facilityMold;
        private Material facilityMoldPale;
        private Material facilityStuffing;
        private Material facilityPatchKhaki;
        private Material facilityPatchGrey;
        private Material facilityPatchRed;
        private Material facilityPatchBrown;
        /// <summary>
        /// Nine file names; further down, nine static clips have names matching them one for one.
        /// </summary>
        private const string MonsterStepFile = "monster-stepping.mp3";
        private const string MonsterRunFile = "monster-running.mp3";
        private const string MonsterBreathFile = "breathing.mp3";
        private const string MonsterScreamFile = "scream2.mp3";
        private const string GoreFile = "gore.mp3";
        private const string GapingMawFile = "gapingmaw.mp3";
        private const string OpeningMawFile = "opening-maw.mp3";
        private const string StrangleFile = "strangling.mp3";
        private const string StrangleBreathFile = "heavy-breathing.mp3";
        private static AudioClip goreClip;
        private static AudioClip gapingMawClip;
        private static AudioClip openingMawClip;
        private static AudioClip strangleClip;
        private static AudioClip strangleBreathClip;
        private static AudioClip monsterStepClip;
        private static AudioClip monsterRunClip;
        private static AudioClip monsterScreamClip;
        private static AudioClip monsterBreathClip;
        /// <summary>
        /// A nullable tuple of two 2D bool arrays; null until assigned, and reading Value while
        /// null throws InvalidOperationException.
        /// </summary>
        private (bool[,], bool[,])? liningMaze;
        /// <summary>
        /// PatchworkComesAfter 5, PatchworkSpawnsAway 30, ShakenFor 5 and BadDreamAfter 1.5.
        /// </summary>
        private const float PatchworkComesAfter = 5f;
        private const float PatchworkSpawnsAway = 30f;
        private const float ShakenFor = 5f;
        private const float BadDreamAfter = 1.5f;
        private bool swallowing;
        /// <summary>
        /// An internal const false; as a const, each place that reads it gets the literal value.
        /// </summary>
        internal const bool ThrowEnabled = false;
        private bool rescued;
        /// <summary>
        /// An Action delegate, null until assigned; invoking it directly while null throws
        /// NullReferenceException.
        /// </summary>
        private Action rescueThen;
        private PatchworkBody swallowedBy;
        private bool throwOff;
        /// <summary>
        /// Speed 13, lift 7 and gravity 22 over 2; ThrowDamage 25 is a quarter of MaxHealth.
        /// </summary>
        private const float ThrowSpeed = 13f;
        private const float ThrowLift = 7f;
        private const float ThrowGravity = 22f;
        private const float ThrowFor = 2f;
        private const int ThrowDamage = 25;
        private const float NoLeavingWithin = 25f;
        /// <summary>
        /// GrabTurn 0.5, GrabStare 1.6 and GrabSwallow 0.75 sum to 2.85.
        /// </summary>
        private const float GrabTurn = 0.5f;
        private const float GrabStare = 1.6f;
        private const float GrabSwallow = 0.75f;
        /// <summary>
        /// StrangleDamage and StrangleTo are both 5; StrangleDarkest 0.85, StrangleClose 0.75 and
        /// StrangleLower 0.7.
        /// </summary>
        private const int StrangleDamage = 5;
        private const int StrangleTo = 5;
        private const float StrangleDarkest = 0.85f;
        private const float StrangleClose = 0.75f;
        private const float StrangleLower = 0.7f;
        /// <summary>
        /// FangsOut 0.55 is above HookedAt 0.45; HoldBehind is 0.7 and HeldOut 2.5.
        /// </summary>
        private const float FangsOut = 0.55f;
        private const float HookedAt = 0.45f;
        private const float HoldBehind = 0.7f;
        private const float HeldOut = 2.5f;
        /// <summary>
        /// Tape kinds numbered 0 to 8 without gaps: nine values.
        /// </summary>
        private const int SecretTape = 0;
        private const int ChairTape = 1;
        private const int ClosetTape = 2;
        private const int PoolTape = 3;
        private const int HomeTape = 4;
        private const int TunnelTape = 5;
        private const int PocketFloorTape = 6;
        private const int PocketRoomTape = 7;
        private const int DiningTape = 8;
        /// <summary>
        /// TapeKinds is private and TapeCount internal; both are 9, matching the nine indices
        /// above.
        /// </summary>
        private const int TapeKinds = 9;
        internal const int TapeCount = 9;
        private Material tapeLedOn;
        private Material tapeLedOff;
        /// <summary>
        /// A static mesh with a static recorderTried flag starting false.
        /// </summary>
        private static Mesh recorderMesh;
        private static bool recorderTried;
        private Material recorderMaterial;
        private Material cassetteShell;
        private Material cassetteLabel;
        private Material cassetteTape;
        private Material cassetteHub;
        private Material cassetteWindow;
        /// <summary>
        /// RecorderLean 16; TapeGlowReach 0.5 and TapeGlowLumens 2.5.
        /// </summary>
        private const float RecorderLean = 16f;
        private const float TapeGlowReach = 0.5f;
        private const float TapeGlowLumens = 2.5f;
        /// <summary>
        /// 25 long, 1.4 wide and 3.2 tall; the mouth (1.15 by 2.6) and the end door (0.95 by 2.4)
        /// are each smaller than the tunnel's width and height.
        /// </summary>
        private const float TunnelLength = 25f;
        private const float TunnelWidth = 1.4f;
        private const float TunnelTall = 3.2f;
        private const float MouthWidth = 1.15f;
        private const float MouthTall = 2.6f;
        private const float EndDoorWidth = 0.95f;
        private const float EndDoorTall = 2.4f;
        /// <summary>
        /// Internal; 0.3 beyond TunnelEndX's 30.1.
        /// </summary>
        internal const float TunnelFarX = 30.4f;
        private Material tunnelDoor;
        private Material tunnelBulb;
        /// <summary>
        /// VaultRise 1 over 32 segments; vaultShell is a static mesh shared by all instances.
        /// </summary>
        private const float VaultRise = 1f;
        private const int VaultSegments = 32;
        private static Mesh vaultShell;
        /// <summary>
        /// 0.06 on the 0-to-1 smoothness scale of Unity's lit materials, close to fully rough.
        /// </summary>
        private const float OldWoodSmoothness = 0.06f;
        private Material paleWood;
        /// <summary>
        /// ZipVolume 0.9 heard up to ZipHearing 12; zipClips is a static array shared by all
        /// instances.
        /// </summary>
        private const float ZipVolume = 0.9f;
        private const float ZipHearing = 12f;
        private static AudioClip[] zipClips;
    }
}
