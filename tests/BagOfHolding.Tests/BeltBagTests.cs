using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // The belt bag's jobs (5 to 16): the item wheel, putting back, swapping, blocked input, weapons,
    // weight, the charger, the held bag's tip, drop sounds, storms and the two compat plug-ins.
    public sealed class BeltBagTests : SessionTest
    {
        private static GrabbableObject InBag(BeltBagItem bag, string name) =>
            bag.objectsInBag.FirstOrDefault(i => i.itemProperties.itemName == name);

        private static string Held(Example.Session session) =>
            session.Player.currentlyHeldObjectServer != null ? session.Player.currentlyHeldObjectServer.itemProperties.itemName : null;

        // Job 5: holding C opens the wheel of the bag's items; pointing at one and clicking takes it out.
        [Fact]
        public void WheelTakesOutThePickedItem()
        {
            var session = Start();
            Assert.Contains("Wheel: open: *Flashlight, Shovel", Run("put Flashlight", "put Shovel", "press c", "wait 0.5", "point 0 150", "status"));
            Run("click", "release c", "wait 1");
            Assert.Equal("Flashlight", Held(session));
            Assert.Equal(new[] { "Shovel" }, session.Bag.objectsInBag.Select(i => i.itemProperties.itemName));
            Assert.Contains("Wheel: closed", Run("status"));
        }

        // Job 5: letting go of the key while pointing takes the item out only with SelectOnRelease; a
        // pointer within the centre's dead zone (which grows with WheelScale) points at nothing.
        [Theory]
        [InlineData(true, 1f, "point 150 0", "Shovel")]
        [InlineData(false, 1f, "point 150 0", null)]
        [InlineData(true, 1f, "point 0 80", "Flashlight")]
        [InlineData(true, 2f, "point 0 80", null)]
        public void ReleasingTheKeyTakesOutWhatIsPointedAt(bool selectOnRelease, float scale, string point, string? expected)
        {
            var session = Start();
            Run($"set SelectOnRelease {selectOnRelease}", "set WheelScale " + scale.ToString(CultureInfo.InvariantCulture), "put Flashlight", "put Shovel");
            Run("press c", "wait 0.5", point, "release c", "wait 1");
            Assert.Equal(expected, Held(session));
            Assert.Equal(expected == null ? 2 : 1, session.Bag.objectsInBag.Count);
        }

        // Job 5: the wheel opens with the cursor in its centre, pointing at nothing, unless
        // CenterCursorOnOpen is off.
        [Theory]
        [InlineData(true, null)]
        [InlineData(false, "Shovel")]
        public void TheWheelOpensWithTheCursorCentred(bool centre, string? expected)
        {
            var session = Start();
            Run($"set CenterCursorOnOpen {centre}", "put Flashlight", "put Shovel", "point 150 0");
            Run("press c", "wait 0.5", "release c", "wait 1");
            Assert.Equal(expected, Held(session));
        }

        // Job 6: released before HoldTime the key puts the held item back; held longer, or with
        // TapToPutBack off, it opens the wheel instead and the item stays in hand.
        [Theory]
        [InlineData(true, 0.3f, true)]
        [InlineData(true, 0.1f, false)]
        [InlineData(false, 0.3f, false)]
        public void OnlyATapPutsBack(bool tapToPutBack, float holdTime, bool stored)
        {
            var session = Start();
            Run($"set TapToPutBack {tapToPutBack}", "set HoldTime " + holdTime.ToString(CultureInfo.InvariantCulture), "put Shovel", "give Flashlight", "press c", "wait 0.15");
            Assert.Equal(!stored, Run("status").Contains("Wheel: open: Shovel"));
            Run("release c", "wait 1");
            Assert.Equal(stored, InBag(session.Bag, "Flashlight") != null);
            Assert.Equal(stored ? null : "Flashlight", Held(session));
        }

        // Job 6: a short tap puts the held item in the bag; scrap is refused unless it is an allowed weapon.
        [Theory]
        [InlineData("Flashlight", true, true)]
        [InlineData("Coffee mug", true, false)]
        [InlineData("Kitchen knife", true, true)]
        [InlineData("Kitchen knife", false, false)]
        public void TapPutsTheHeldItemBack(string item, bool allowWeapons, bool stored)
        {
            var session = Start();
            Run($"set AllowWeapons {allowWeapons}", "give " + item);
            var status = Run("tap c", "wait 1", "status");
            Assert.Equal(stored, InBag(session.Bag, item) != null);
            Assert.Equal(stored ? null : item, Held(session));
            Assert.Contains("Wheel: closed", status);
            if (!stored)
                Assert.Contains("Scrap doesn't fit in the belt bag.", status);
        }

        // Job 7: with every slot full the held item is swapped into the bag; scrolling or Tab gives the
        // pulled item back and brings the held one out again.
        [Theory]
        [InlineData("scroll 1")]
        [InlineData("tap tab")]
        public void TakingOutWithFullHandsSwapsAndSwitchingSwapsBack(string switching)
        {
            var session = Start();
            Run("put Stun grenade", "give Flashlight", "switch 3", "give Shovel", "switch 4", "give TZP-Inhalant");
            Run("press c", "wait 0.5", "point 0 150", "click", "release c", "wait 1");
            Assert.Equal("Stun grenade", Held(session));
            Assert.Equal("Stun grenade", session.Player.ItemSlots[3].itemProperties.itemName);
            Assert.NotNull(InBag(session.Bag, "TZP-Inhalant"));

            Run(switching, "wait 1.5");
            Assert.Equal("TZP-Inhalant", session.Player.ItemSlots[3].itemProperties.itemName);
            Assert.NotNull(InBag(session.Bag, "Stun grenade"));
            Assert.Null(InBag(session.Bag, "TZP-Inhalant"));
        }

        // Job 8: while the wheel is open, and briefly after, using the item, interacting and scrolling
        // do nothing.
        [Fact]
        public void TheOpenWheelBlocksItemInput()
        {
            var session = Start();
            Run("give Shovel", "drop", "wait 0.5", "put Stun grenade", "give Flashlight");
            var flashlight = (FlashlightItem)session.Player.currentlyHeldObjectServer;
            Run("look Shovel", "press c", "wait 0.5", "scroll 1", "tap e", "wait 0.5");
            Assert.Equal(1, session.Player.currentItemSlot);
            Assert.Null(session.Player.ItemSlots[2]);
            Run("press left");  // closes the wheel, and doesn't switch the light on
            Assert.Contains("Wheel: closed", Run("status"));
            Assert.False(flashlight.isBeingUsed);
            Run("release left", "release c", "scroll 1");
            Assert.Equal(1, session.Player.currentItemSlot);

            Run("wait 0.5", "press left");
            Assert.True(flashlight.isBeingUsed);
        }

        // Job 9: left-clicking with the bag in hand at a knife lying in front stores it, while weapons are allowed.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeftClickWithTheBagStoresAKnife(bool allowWeapons)
        {
            var session = Start();
            Run($"set AllowWeapons {allowWeapons}", "give Kitchen knife", "drop", "wait 0.5", "switch 1", "look Kitchen knife");
            var status = Run("click", "wait 0.5", "status");
            Assert.Equal(allowWeapons, InBag(session.Bag, "Kitchen knife") != null);
            Assert.Equal(!allowWeapons, status.Contains("Scrap can't go in the belt bag."));
        }

        // Job 10: the bag weighs what the host set and its contents count, reduced; dropping the bag
        // takes both off again.
        [Fact]
        public void TheBagAndItsContentsWeighOnTheWearer()
        {
            var session = Start();
            Run("set BagWeight 32", "set CountContentsWeight true", "set ContentsWeightReduction 50", "wait 0.1");
            Assert.Equal(1f + 32f / 105f, session.Player.carryWeight, 3);
            Run("put Shovel", "wait 0.1");
            Assert.Equal(1f + 32f / 105f + 0.18f * 0.5f, session.Player.carryWeight, 3);
            Run("switch 1", "drop", "wait 0.1");
            Assert.Equal(1f, session.Player.carryWeight, 3);
        }

        // Job 11: the host charges battery items in a bag at ChargeRate percent a second, when the charger is on.
        [Theory]
        [InlineData(true, 0.52f)]
        [InlineData(false, 0.5f)]
        public void BatteriesInTheBagCharge(bool charger, float expected)
        {
            var session = Start();
            Run($"set Portable charger {charger}", "set Charge rate 0.5", "put Flashlight", "wait 2.1");  // the bags are looked for every 2 s
            var flashlight = InBag(session.Bag, "Flashlight");
            flashlight.insertedBattery.charge = 0.5f;
            Run("wait 4.05");
            Assert.Equal(expected, flashlight.insertedBattery.charge, 3);
        }

        // Job 12: holding a bag adds "Enter bag" to the control tips.
        [Fact]
        public void HoldingTheBagShowsTheEnterTip()
        {
            Start();
            Assert.Contains("Control tips: Enter bag : [Hold C]", Run("switch 1", "status"));
            Assert.DoesNotContain("Enter bag", Run("switch 2", "status"));
        }

        // Job 13: an item put in the bag while its drop sound plays keeps sounding from where it was.
        [Fact]
        public void PuttingAnItemAwayFinishesItsDropSound()
        {
            var session = Start();
            Run("give Flashlight");
            var flashlight = session.Player.currentlyHeldObjectServer;
            Run("tap c", "wait 0.1");
            Assert.NotNull(InBag(session.Bag, "Flashlight"));
            var sound = GameObject.Find("BagOfHolding.DropSound");
            Assert.NotNull(sound);
            Assert.True(sound.GetComponent<AudioSource>().isPlaying);
            Assert.Same(flashlight.itemProperties.dropSFX, sound.GetComponent<AudioSource>().clip);
            Assert.False(flashlight.GetComponent<AudioSource>().isPlaying);
            Run("wait 0.6");
            Assert.Null(GameObject.Find("BagOfHolding.DropSound"));
        }

        // Job 14: the storm's lightning doesn't aim at a metal item lying in a bag's room.
        [Fact]
        public void LightningIgnoresMetalInsideTheBag()
        {
            var session = Start();
            Run("land", "storm", "give Shovel");
            var shovel = session.Player.currentlyHeldObjectServer;
            Run("switch 1", "hold c 2.5", "wait 1", "switch 2", "drop", "wait 3");
            Assert.Contains("zone: inside a bag", Run("status"));
            var storm = Object.FindObjectOfType<StormyWeather>();
            Assert.Contains(shovel, storm.metalObjects);
            Assert.Null(storm.targetingMetalObject);
            // The game marks an item dropped in the room as indoors; one it never marked is left
            // alone too, by the plug-in's own check, and keeps its mark off.
            shovel.isInFactory = false;
            Run("wait 0.1");
            Assert.Null(storm.targetingMetalObject);
            Assert.False(shovel.isInFactory);
        }

        // Job 15: with ImprovedBeltBag loaded, an item discarded in the bag's own room goes in the bag
        // though it is far from the bag.
        [Fact]
        public void ImprovedBeltBagLetsTheRoomsItemsIn()
        {
            var session = Start(new[] { "improvedbeltbag" });
            Run("give Shovel", "switch 1", "hold c 2.5", "wait 1", "switch 2", "tap g", "wait 1");
            Assert.True(Vector3.Distance(session.Bag.transform.position, session.Player.transform.position) > 5f);
            Assert.NotNull(InBag(session.Bag, "Shovel"));
        }

        // Job 16: with Back Muscles loaded, the weight the bag's contents add is reduced as that upgrade reduces it.
        [Fact]
        public void BackMusclesReducesTheContentsWeight()
        {
            var session = Start(new[] { "backmuscles" });
            Run("set CountContentsWeight true", "set ContentsWeightReduction 50", "wait 0.1");
            float before = session.Player.carryWeight;
            Run("put Shovel", "wait 0.1");
            Assert.Equal(before + 0.18f * 0.5f * 0.5f, session.Player.carryWeight, 3);

            // Back Muscles recounts the slots after a pickup; the contents' share is added back on.
            Run("give Flashlight", "wait 0.1");
            Assert.Equal(1f + (0.16f + 0.05f) * 0.5f + 0.18f * 0.5f * 0.5f, session.Player.carryWeight, 3);
        }
    }
}
