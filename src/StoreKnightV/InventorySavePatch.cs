/*
 * Harmony prefixes call MakeStorable just before the player inventory serializes and deserializes,
 * so both saving and loading see the item as storable. After loading, a postfix logs whether the
 * inventory owns KnightVId.
 */
using HarmonyLib;

namespace StoreKnightV
{
    [HarmonyPatch(typeof(TheForest.Items.Inventory.PlayerInventory), "Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnSerialize")]
    internal static class InventorySavePatch
    {
        private static void Prefix()
        {
            StoreKnightVPlugin.MakeStorable();
        }
    }

    [HarmonyPatch(typeof(TheForest.Items.Inventory.PlayerInventory), "Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnDeserialize")]
    internal static class InventoryLoadPatch
    {
        private static void Prefix()
        {
            StoreKnightVPlugin.MakeStorable();
        }

        /// <summary>
        /// Runs after deserialization, so Owns reflects the inventory restored from the save.
        /// </summary>
        private static void Postfix(TheForest.Items.Inventory.PlayerInventory __instance)
        {
            try
            {
                StoreKnightVPlugin.ModLog.LogInfo("Inventory loaded from save. Knight V stored: " + __instance.Owns(Sons.Items.Core.ItemDatabase.KnightVId));
            }
            catch (System.Exception)
            {
            }
        }
    }
}
