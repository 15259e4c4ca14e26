/*
 * Harmony prefix that cancels PlayerInventory.DropRightHandItem while the plugin is storing and
 * the player holds the knight; otherwise the drop runs.
 */
using HarmonyLib;

namespace StoreKnightV
{
    [HarmonyPatch(typeof(TheForest.Items.Inventory.PlayerInventory), "DropRightHandItem")]
    internal static class DropRightHandPatch
    {
        private static bool Prefix(TheForest.Items.Inventory.PlayerInventory __instance)
        {
            try
            {
                return !StoreKnightVPlugin.IsStoring || !StoreKnightVPlugin.IsHoldingKnight(__instance);
            }
            catch (System.Exception)
            {
                // If either check throws, the original drop still runs.
                return true;
            }
        }
    }
}
