/*
 * Each test runs one script through Host for a case with no effect, a fallback or a limit, and
 * checks the log lines or printed mat objects it leaves.
 */
using Xunit;

namespace StoreKnightV.Tests
{
    // The rules and branches that PluginTests' cases rest on
    public class RuleTests
    {
        [Fact]
        public void StoreKeyDoesNothingWithoutAHeldOrOwnedKnightV()
        {
            var output = Host.Run("new;press G;view Inventory;press G;show");

            Assert.DoesNotContain("Stored the Knight V", output);
            // "Owned: " followed straight by a line break is the printed state with nothing owned.
            Assert.Contains("View Inventory, right hand empty, left hand empty\nOwned: \n", output);
        }

        [Theory]
        [InlineData("")]
        [InlineData("Torch")]
        public void SlotStaysAboveTheModelItemWithoutANextToItemOnTheMat(string nextToItem)
        {
            // The stub's mat holds only the hang glider, GPS locator and plasma lighter, so
            // neither an empty name nor Torch finds an item; 180 frames is past the lighter's
            // 120-frame delay, yet the slot stays at the GPS locator's (0.35, 0.45).
            var output = Host.Run("new;frames 180;show", "[Inventory]\nNextToItem = " + nextToItem + "\n");

            Assert.Contains("Placed a GPSLocator model for the Knight V above the GPSLocator\n", output);
            Assert.Contains("Mat KnightVInventory: 630 KnightV, active True, centre (0.35, 0.45, 0.00)", output);
        }

        [Fact]
        public void PocketsViewScansTheMatEvery15Frames()
        {
            var output = Host.Run("new;view POCKETS;frames 15");

            Assert.Contains("Placed a GPSLocator model for the Knight V", output);
        }

        [Fact]
        public void ModelItemMissingFromTheMatWarnsOnceAndZeroMeansTheGpsLocator()
        {
            var missing = Host.Run("new;frames 180;show", "[Inventory]\nModelItemId = 999\n");
            var zero = Host.Run("new;frames 90", "[Inventory]\nModelItemId = 0\n");

            // 999 has no ItemData in the stub and no group on the mat; over 180 frames the warning
            // still appears once.
            Assert.Equal(1, Host.Count(missing, "[Warning:StoreKnightV] No inventory slot found for model item 999 ?\n"));
            Assert.DoesNotContain("KnightVInventory", missing);
            Assert.Contains("Placed a GPSLocator model for the Knight V", zero);
        }

        [Fact]
        public void RescanMakesNoSecondSlotAndARebuiltMatGetsANewOne()
        {
            // The stub builds a new mat on each new, so the two placements and two slot lines are
            // one per mat, not one per scan.
            var output = Host.Run("new;frames 270;show;new;frames 90;show");

            Assert.Equal(2, Host.Count(output, "Mat KnightVInventory:"));
            Assert.Equal(2, Host.Count(output, "Placed a GPSLocator model for the Knight V"));
        }

        [Fact]
        public void FlipModelTurnsTheModelAndModelScaleIsClamped()
        {
            var output = Host.Run("new;frames 90;show", "[Inventory]\nShowKnightVModel = true\nModelScale = 5\nFlipModel = true\n");

            // 5 is over five times the 0.9 used in KnightVModelReplacesTheCopiedModel, yet the
            // scale rises only from 0.06 to 0.19, so it was clamped; the rotation differs from
            // that test's (0.50, 0.50, 0.50, -0.50) by the flip.
            Assert.Contains("  KnightVModel scale (0.19, 0.19, 0.19), rotation (-0.50, 0.50, -0.50, -0.50), centre (0.35, 0.45, 0.00), size (0.18, 0.31, 0.06), draws True", output);
        }
    }
}
