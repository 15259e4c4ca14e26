/*
 * Checks each user-facing behaviour of the plug-in through Host with one command script per test,
 * matching exact log lines, the written config file and the printed state of hands, owned items
 * and mat objects. Most expected numbers come from the placeholder sizes and positions that the
 * stub game builds, so changing the stub's mat or prefabs changes them too.
 */
using System.IO;
using Xunit;

namespace StoreKnightV.Tests
{
    // One test for each thing the plug-in does for the player, run through the example host
    public class PluginTests
    {
        [Fact]
        public void LoadWritesTheSettingsAndReadsThePlayersBack()
        {
            var folder = Host.NewFolder("[General]\nStoreKey = H\n");
            // Only StoreKey is given, so the other settings checked below must have been written
            // by the plug-in on load, next to the player's H.
            var output = Host.RunIn(folder, "new;hold 630;press G;press H");

            Assert.StartsWith("[Info   :StoreKnightV] Loaded StoreKnightV 1.1.0\n", output);
            var config = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "StoreKnightV.cfg"));
            foreach (var setting in new[] { "StoreKey = H", "ModelItemId = 529", "NextToItem = PlasmaLighter", "OffsetX = -1",
                "OffsetY = 1", "ShowKnightVModel = False", "ModelScale = 0.9", "FlipModel = False" })
            {
                Assert.Contains(setting, config);
            }
            // The behaviour outlives the new game's scene load and stores with the player's key only
            Assert.Contains("Pressed G in frame 1\n[Info   :StoreKnightV] Stored the Knight V. Owns=True\nPressed H in frame 2", output);
        }

        [Fact]
        public void StoreKeyStoresTheHeldKnightV()
        {
            var output = Host.Run("new;hold 630;press G;frames 2;show");

            Assert.Equal(1, Host.Count(output, "Knight V can now be stored in the inventory"));
            Assert.Contains("Stored the Knight V. Owns=True", output);
            // The stub's AddItem turns down the Knight V, whose ItemData sets _canNotBeStored, so
            // owning it here needs the plug-in to get past that rule.
            Assert.Contains("View World, right hand empty, left hand empty\nOwned: 630 KnightV x1\n", output);
        }

        [Fact]
        public void StoreKeyInTheInventoryTakesTheKnightVOut()
        {
            var output = Host.Run("new;hold 630;press G;view Inventory;press G;show");

            // In the Inventory view the stub's TryEquip refuses items with
            // _preventEquipFromInventoryView, which the Knight V has, so holding it after the
            // second press also rests on the plug-in.
            Assert.Contains("View Inventory, right hand 630 KnightV, left hand empty\nOwned: 630 KnightV x1\n", output);
        }

        [Fact]
        public void KnightVSlotIsMadeOnTheMatAndMovedNextToTheItemOnceItHasAMesh()
        {
            // The stub gives the lighter its mesh 120 frames after the mat is built, so the first
            // show, 90 frames in, finds the slot still above the GPS locator, and the second, 270
            // frames in, finds it moved.
            var output = Host.Run("new;frames 90;show;frames 90;view Inventory;frames 90;show");

            Assert.Contains("Inventory items (id name): 413 PlasmaLighter, 529 GPSLocator, 626 HangGlider\n", output);
            Assert.Contains("Inventory slot report (slot created):", output);
            Assert.Contains("Placed a GPSLocator model for the Knight V above the GPSLocator until the PlasmaLighter model is loaded", output);
            // The size is the GPS locator group's (0.06, 0.14, 0.03), and the centre keeps its x
            // of 0.35 while sitting 0.2 above its y of 0.25.
            Assert.Contains("Mat KnightVInventory: 630 KnightV, active True, centre (0.35, 0.45, 0.00), size (0.06, 0.14, 0.03), draws True", output);
            Assert.Contains("Moved the Knight V next to the PlasmaLighter", output);
            Assert.Contains("Inventory slot report (inventory open):", output);
            Assert.Contains("Mat KnightVInventory: 630 KnightV, active True, centre (-0.40, 0.38, 0.00), size (0.06, 0.14, 0.03), draws True", output);
        }

        [Fact]
        public void KnightVModelReplacesTheCopiedModel()
        {
            var output = Host.Run("new;frames 90;show", "[Inventory]\nShowKnightVModel = true\n");

            Assert.Contains("Knight V pickup prefab is not loaded", output);
            // The stub's Knight V has no PickupPrefab, hence the line above; its prop has Body,
            // Wheel and a left-out Body_LOD1, so 2 meshes, with Body spanning y 0.45 to 0.95 and z
            // -0.8 to 0.8 and Wheel y 0 to 0.9 and z -0.05 to 0.85, together 0.30 by 0.95 by 1.65.
            Assert.Contains("Using the Knight V prop prefab: 2 meshes, size (0.30, 0.95, 1.65)", output);
            // The copied model stops drawing while the Knight V model draws; its sizes keep the
            // prefab's order, the 1.65 axis along the slot's longest (y) and the 0.30 axis along
            // z.
            Assert.Contains("Mat KnightVInventory: 630 KnightV, active True, centre (0.35, 0.45, 0.00), size (0.06, 0.14, 0.03), draws False\n"
                + "  KnightVModel scale (0.06, 0.06, 0.06), rotation (0.50, 0.50, 0.50, -0.50), centre (0.35, 0.45, 0.00), size (0.05, 0.09, 0.02), draws True", output);
        }

        [Fact]
        public void StoredKnightVSurvivesSaveAndLoadAsTheFirstCommand()
        {
            var folder = Host.NewFolder();
            Host.RunIn(folder, "new;hold 630;press G;save");
            // The second process starts from load alone, and the stub's OnDeserialize drops items
            // flagged _canNotBeStored, so the Knight V coming back needs the plug-in to have acted
            // before the save is read.
            var output = Host.RunIn(folder, "load;show");

            Assert.Contains("Inventory loaded from save. Knight V stored: True", output);
            Assert.Contains("Owned: 630 KnightV x1\n", output);
        }
    }
}
