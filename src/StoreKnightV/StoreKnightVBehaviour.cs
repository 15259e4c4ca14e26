/*
 * While the player is in the world or viewing pockets, this runs every frame to keep the item
 * storable and handle the store key. Slot upkeep runs every 15 frames in pocket view and every 90
 * otherwise. In the world it also retries slot creation until a nonzero slot count has stayed the
 * same for more than eight scans.
 */
using TheForest.Utils;
using UnityEngine;

namespace StoreKnightV
{
    public class StoreKnightVBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Counts consecutive scans with an unchanged, nonzero slot count; past 8, creation retries
        /// stop.
        /// </summary>
        private int settledScans;

        public StoreKnightVBehaviour(System.IntPtr ptr) : base(ptr)
        {
        }

        private void Update()
        {
            var inWorld = LocalPlayer.IsInWorld;
            var inventory = LocalPlayer.Inventory;
            var inPocketView = inventory != null
                && inventory.CurrentView == TheForest.Items.Inventory.PlayerInventory.PlayerViews.POCKETS;

            if (!inWorld && !inPocketView)
            {
                return;
            }

            StoreKnightVPlugin.MakeStorable();
            StoreKnightVPlugin.TryStoreFromKey();

            // A zero count resets the tally, so creation is retried after slots vanish.
            if (StoreKnightVPlugin.SlotCount == 0)
            {
                settledScans = 0;
            }

            // For example, frame 45 passes only in pocket view (45 % 15 == 0), and frame 180
            // passes in both modes.
            if (Time.frameCount % (inPocketView ? 15 : 90) != 0)
            {
                return;
            }

            StoreKnightVPlugin.MaintainSlots();

            // Pocket view without being in the world only maintains slots and does not create
            // them.
            if (!inWorld || settledScans > 8)
            {
                return;
            }

            // Keep trying briefly until the slot count stops changing.
            var before = StoreKnightVPlugin.SlotCount;
            StoreKnightVPlugin.TryCreateSlots();

            if (StoreKnightVPlugin.SlotCount > 0 && StoreKnightVPlugin.SlotCount == before)
            {
                settledScans++;
                return;
            }

            // The count changed or is still zero, so stable scans are counted from zero again.
            settledScans = 0;
        }
    }
}
