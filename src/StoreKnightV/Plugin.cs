/*
 * Lets the player put the Knight V vehicle item into the inventory and take it out again with one
 * key, and shows it on the inventory mat by cloning another item's layout group. MakeStorable
 * copies the storage flags of the hang glider item onto the Knight V item data once.
 * TryStoreFromKey stashes a held Knight V in the world view and equips an owned one in the
 * inventory view. TryCreateSlots clones the layout group of the configured model item, renames the
 * clone KnightVInventory, points it at the Knight V id and places it beside the configured
 * neighbour item. MaintainSlots retries that placement for clones still waiting and, when enabled,
 * builds a scaled copy of the vehicle meshes inside each clone while hiding the copied model.
 * Static dictionaries keyed by the clone's instance id carry each clone's template, neighbour and
 * placed state between these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace StoreKnightV
{
    /// <summary>
    /// Plugin entry point: Load binds the settings, applies the Harmony patch classes and creates
    /// the persistent host object that carries StoreKnightVBehaviour.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class StoreKnightVPlugin : BasePlugin
    {
        /// <summary>
        /// The BepInPlugin attribute takes its id, name and version from these constants, and Load
        /// logs Version.
        /// </summary>
        public const string Guid = "QuaneVia.StoreKnightV";
        public const string Name = "StoreKnightV";
        public const string Version = "1.1.0";

        /// <summary>
        /// Set at the start of Load, so every static helper that logs assumes Load has already run.
        /// </summary>
        internal static ManualLogSource ModLog;
        /// <summary>
        /// True only while TryStoreHeldKnight is inside its try block; the finally block always
        /// clears it again.
        /// </summary>
        internal static bool IsStoring { get { return storing; } }

        /// <summary>
        /// Bound in Load and read through .Value at each use rather than cached, so every call sees
        /// the current setting.
        /// </summary>
        internal static ConfigEntry<KeyCode> StoreKey;
        internal static ConfigEntry<int> ModelItemId;
        internal static ConfigEntry<string> NextToItem;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<bool> UseKnightModel;
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<bool> FlipModel;

        /// <summary>
        /// IsModelPart and FindNamed look for this exact name, so renaming the built model root
        /// would let ApplyKnightModel build a second model and hide its own vehicle renderers.
        /// </summary>
        private const string ModelName = "KnightVModel";

        /// <summary>
        /// One-time report on the first inventory open, see DumpOnInventoryOpen.
        /// </summary>
        private static bool dumpedInventory;
        /// <summary>
        /// Set only after MakeStorable succeeds, so a failed or early attempt is simply repeated on
        /// the next call.
        /// </summary>
        private static bool storageApplied;
        /// <summary>
        /// Lets the item listing in TryCreateSlots be logged once per session.
        /// </summary>
        private static bool reportedGroups;
        /// <summary>
        /// Guards against a store or take-out starting while a store is already running.
        /// </summary>
        private static bool storing;
        /// <summary>
        /// Frame of the last store attempt; a second TryStoreHeldKnight call in the same frame does
        /// nothing.
        /// </summary>
        private static int lastStoreFrame = -1;

        /// <summary>
        /// Matches LOD followed by a digit 1 to 9, with or without an underscore and in any case,
        /// for example "Body_LOD2" or "lod1", so only the most detailed meshes are copied into the
        /// stored model.
        /// </summary>
        private static readonly Regex LowerLod = new Regex("LOD_?[1-9]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Clone instance id to the layout group transform it was copied from; used to retry
        /// placement and as a fallback mesh source for sizing.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Transform> slotSources =
            new System.Collections.Generic.Dictionary<int, Transform>();
        /// <summary>
        /// Clone instance id to the neighbour group it should sit next to; filled only when a
        /// neighbour was found.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, InventoryLayoutItemGroup> slotAnchors =
            new System.Collections.Generic.Dictionary<int, InventoryLayoutItemGroup>();
        /// <summary>
        /// Ids of clones already moved next to their neighbour; MaintainSlots stops retrying these.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> placedSlots =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Live clones. Destroyed clones compare equal to null through Unity's equality, which is
        /// why every reader prunes them first.
        /// </summary>
        private static readonly System.Collections.Generic.List<GameObject> createdSlots =
            new System.Collections.Generic.List<GameObject>();

        /// <summary>
        /// Order matters: the behaviour type must be registered with Il2Cpp before AddComponent can
        /// attach it to the host.
        /// </summary>
        public override void Load()
        {
            ModLog = Log;
            // Uses its own StoreKnightV.cfg in the BepInEx config folder; the true argument writes
            // the file with default values when it is first created.
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "StoreKnightV.cfg"), true);
            StoreKey = config.Bind("General", "StoreKey", KeyCode.G,
                "Stores the Knight V in the inventory, the same way G stores the glider");
            // TryCreateSlots falls back to the GPS locator id when this value is zero or negative.
            ModelItemId = config.Bind("Inventory", "ModelItemId", ItemDatabase.GpsLocatorId,
                "Item whose inventory model is used for the stored Knight V. 529 is the GPS locator. The log lists every inventory item id when you load a game");
            // Compared with item names after Trim and without regard to case; an empty value skips
            // the neighbour search and leaves the clone above the model item.
            NextToItem = config.Bind("Inventory", "NextToItem", "PlasmaLighter",
                "Name of the inventory item the Knight V is placed next to. Leave empty to place it above the model item");
            // Scaled in TryPlaceNextTo by the summed widths of both items times 0.55, so -1 puts
            // the clone just clear of the neighbour on the negative side of the container.
            OffsetX = config.Bind("Inventory", "OffsetX", -1f,
                "Horizontal position next to that item, in item widths. -1 is one slot to one side, 1 the other side");
            OffsetY = config.Bind("Inventory", "OffsetY", 1f,
                "Vertical position next to that item, in item heights");
            UseKnightModel = config.Bind("Inventory", "ShowKnightVModel", false,
                "Experimental: replace the copied model with the Knight V vehicle model");
            ModelScale = config.Bind("Inventory", "ModelScale", 0.9f,
                "Size of the Knight V vehicle model relative to the model it replaces");
            FlipModel = config.Bind("Inventory", "FlipModel", false,
                "Turn the Knight V model 180 degrees on the inventory mat");

            // Each patch class is applied with its own Harmony instance.
            Harmony.CreateAndPatchAll(typeof(DropRightHandPatch));
            Harmony.CreateAndPatchAll(typeof(InventorySavePatch));
            Harmony.CreateAndPatchAll(typeof(InventoryLoadPatch));
            ClassInjector.RegisterTypeInIl2Cpp<StoreKnightVBehaviour>();

            // Hidden and kept across scene loads, so the behaviour keeps running when a save is
            // loaded or the game returns to the menu.
            var host = new GameObject(Name);
            host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(host);
            host.AddComponent<StoreKnightVBehaviour>();

            Log.LogInfo("Loaded StoreKnightV " + Version);
        }

        /// <summary>
        /// Changes the shared item data, so every Knight V item is affected, not one instance. Runs
        /// its changes only once per session.
        /// </summary>
        internal static void MakeStorable()
        {
            if (storageApplied)
            {
                return;
            }

            try
            {
                var knight = ItemDatabaseManager.ItemById(ItemDatabase.KnightVId);
                var glider = ItemDatabaseManager.ItemById(ItemDatabase.HangGliderId);
                // The item database can be empty early on; returning without setting
                // storageApplied lets a later call try again.
                if (knight == null || glider == null)
                {
                    return;
                }

                // Clears the three flags that would keep the item out of the inventory or force it
                // to be dropped when unequipped.
                knight._canNotBeStored = false;
                knight._alwaysDropOnUnequip = false;
                knight._preventEquipFromInventoryView = false;

                // These make it land in the inventory and slots, like the glider
                knight._canBeHotKeyed = glider._canBeHotKeyed;
                knight._hotkeyCanToggleItem = glider._hotkeyCanToggleItem;
                knight._allowQuickSelect = glider._allowQuickSelect;
                knight._quickSelectSlot = glider._quickSelectSlot;
                // Asks for the stashed item to be loaded back from saves.
                knight._alwaysLoadStashedFromSaves = true;

                // Guarantees room for at least one: a Knight V limit of 0 takes the glider's limit
                // if that is positive, otherwise 1; a limit that is already 1 or more is kept.
                if (knight._maxAmount < 1)
                {
                    knight._maxAmount = glider._maxAmount > 0 ? glider._maxAmount : 1;
                }

                storageApplied = true;
                ModLog.LogInfo("Knight V can now be stored in the inventory");
            }
            catch (Exception e)
            {
                ModLog.LogWarning("Could not update Knight V item data: " + e.Message);
            }
        }

        /// <summary>
        /// One key toggles: in the world view it stores the held Knight V, in the inventory view it
        /// takes it out, and in any other view it does nothing. GetKeyDown is true only on the
        /// frame the key goes down, so holding the key acts once.
        /// </summary>
        internal static void TryStoreFromKey()
        {
            if (!Input.GetKeyDown(StoreKey.Value))
            {
                return;
            }

            var inventory = LocalPlayer.Inventory;
            if (inventory == null)
            {
                return;
            }

            if (inventory.CurrentView == PlayerInventory.PlayerViews.World)
            {
                // Skips the store while the player is not in the world.
                if (!LocalPlayer.IsInWorld)
                {
                    return;
                }

                TryStoreHeldKnight(inventory);
                return;
            }

            if (inventory.CurrentView == PlayerInventory.PlayerViews.Inventory)
            {
                TryTakeOut(inventory);
            }
        }

        /// <summary>
        /// Does nothing while a store is running or the Knight V is already held, so pressing the
        /// key in the inventory cannot equip it twice; failures are logged instead of thrown.
        /// </summary>
        private static void TryTakeOut(PlayerInventory inventory)
        {
            if (storing || inventory == null || IsHoldingKnight(inventory))
            {
                return;
            }

            int id = ItemDatabase.KnightVId;
            try
            {
                if (!inventory.Owns(id))
                {
                    return;
                }

                inventory.TryEquip(id, false, true, false);
            }
            catch (Exception e)
            {
                ModLog.LogWarning("Could not equip the Knight V: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the stash calls finished without throwing; it returns false when
        /// nothing is held, a store is already running, or a store was already tried in this frame.
        /// </summary>
        internal static bool TryStoreHeldKnight(PlayerInventory inventory)
        {
            if (storing || inventory == null || Time.frameCount == lastStoreFrame)
            {
                return false;
            }

            if (!IsHoldingKnight(inventory))
            {
                return false;
            }

            storing = true;
            // Recorded before the work so even a failed attempt blocks a retry in the same frame.
            lastStoreFrame = Time.frameCount;
            try
            {
                // The item data must allow storage before the item is added and stashed, otherwise
                // stashing would drop it.
                MakeStorable();

                int id = ItemDatabase.KnightVId;
                // Adds one Knight V only when none is owned, so the stash has an inventory entry
                // to return to.
                if (!inventory.Owns(id))
                {
                    inventory.AddItem(id, 1, true, false, null);
                }

                // Stashes the hand that holds it; when it sits in an equipment slot instead, all
                // held items are stashed.
                if (inventory.IsRightHandHolding(id))
                {
                    inventory.StashRightHandItem(true, false, false);
                }
                else if (inventory.IsLeftHandHolding(id))
                {
                    inventory.StashLeftHandItem(true, false);
                }
                else
                {
                    inventory.StashHeldItems(true, false);
                }

                ModLog.LogInfo("Stored the Knight V. Owns=" + inventory.Owns(id));
                return true;
            }
            catch (Exception e)
            {
                ModLog.LogWarning("Could not store the Knight V: " + e.Message);
                return false;
            }
            finally
            {
                storing = false;
            }
        }

        /// <summary>
        /// Counts both hands and the helmet, torso and chest armor slots as holding, so the vehicle
        /// in any of these can be stored.
        /// </summary>
        internal static bool IsHoldingKnight(PlayerInventory inventory)
        {
            if (inventory == null)
            {
                return false;
            }

            int id = ItemDatabase.KnightVId;
            return inventory.IsRightHandHolding(id) || inventory.IsLeftHandHolding(id)
                || inventory.HasInSlot(EquipmentSlot.Helmet, id) || inventory.HasInSlot(EquipmentSlot.Torso, id)
                || inventory.HasInSlot(EquipmentSlot.ChestArmor, id);
        }

        /// <summary>
        /// Prunes destroyed clones first, so the count only includes clones that still exist.
        /// </summary>
        internal static int SlotCount
        {
            get
            {
                createdSlots.RemoveAll(slot => slot == null);
                return createdSlots.Count;
            }
        }

        /// <summary>
        /// Can be called repeatedly: it does nothing outside the world, and HasKnightSlot skips any
        /// container that already has a clone. Inactive layout groups are included so the slot is
        /// made before the inventory is first opened.
        /// </summary>
        internal static void TryCreateSlots()
        {
            if (!LocalPlayer.IsInWorld)
            {
                return;
            }

            createdSlots.RemoveAll(slot => slot == null);

            InventoryLayoutItemGroup[] groups;
            try
            {
                groups = Object.FindObjectsOfType<InventoryLayoutItemGroup>(true);
            }
            catch (Exception)
            {
                return;
            }

            if (groups == null)
            {
                return;
            }

            // A setting of 0 or below uses the GPS locator, matching the bound default.
            int modelId = ModelItemId.Value > 0 ? ModelItemId.Value : ItemDatabase.GpsLocatorId;

            var anchors = new System.Collections.Generic.List<InventoryLayoutItemGroup>();
            var names = new System.Collections.Generic.List<string>();
            bool modelFound = false;
            // First pass lists every item for the log, checks that the model item has a layout
            // group and collects the neighbour groups whose names match NextToItem.
            foreach (var group in groups)
            {
                // Skips Knight V groups, including earlier clones, so a clone never becomes a
                // template or a neighbour.
                if (group == null || group.ItemId == ItemDatabase.KnightVId)
                {
                    continue;
                }

                string name = ItemName(group.ItemId);
                names.Add(group.ItemId + " " + name);
                if (group.ItemId == modelId)
                {
                    modelFound = true;
                }

                if (!string.IsNullOrEmpty(NextToItem.Value)
                    && string.Equals(name, NextToItem.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    anchors.Add(group);
                }
            }

            if (!reportedGroups && names.Count > 0)
            {
                reportedGroups = true;
                names.Sort();
                ModLog.LogInfo("Inventory items (id name): " + string.Join(", ", names));
            }

            // Reported once through ModelProblem; the next call scans again, so the slot appears
            // once the model item's group exists.
            if (!modelFound)
            {
                ModelProblem("No inventory slot found for model item " + modelId + " " + ItemName(modelId));
                return;
            }

            // Second pass makes one clone per model-item group, each placed beside the neighbour
            // group nearest to that template.
            foreach (var group in groups)
            {
                if (group == null || group.ItemId != modelId || HasKnightSlot(group.transform.parent))
                {
                    continue;
                }

                try
                {
                    // Nearest returns null when no neighbour matched, and PlaceSlot then stacks
                    // the clone above the template.
                    var slot = CreateSlot(group, Nearest(anchors, group.transform.position));
                    if (slot != null)
                    {
                        createdSlots.Add(slot);
                    }
                }
                catch (Exception e)
                {
                    ModLog.LogWarning("Could not create the inventory marker: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A child whose name starts with KnightVInventory counts as an existing clone; a null
        /// parent counts as none.
        /// </summary>
        private static bool HasKnightSlot(Transform parent)
        {
            if (parent == null)
            {
                return false;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                if (parent.GetChild(i).name.StartsWith("KnightVInventory"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns "?" when the id is unknown or the lookup throws, so logging never fails on a bad
        /// id.
        /// </summary>
        private static string ItemName(int id)
        {
            try
            {
                var item = ItemDatabaseManager.ItemById(id);
                return item != null ? item.Name : "?";
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Compares squared distances, which keeps the same order as real distances without a
        /// square root; ties keep the earlier group, and an empty list returns null.
        /// </summary>
        private static InventoryLayoutItemGroup Nearest(
            System.Collections.Generic.List<InventoryLayoutItemGroup> groups, Vector3 position)
        {
            InventoryLayoutItemGroup best = null;
            float bestDistance = float.MaxValue;
            foreach (var group in groups)
            {
                float distance = (group.transform.position - position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = group;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Starts from the template's local position, rotation and scale so the clone matches it in
        /// the container. Returns the placement text for the log.
        /// </summary>
        private static string PlaceSlot(GameObject clone, InventoryLayoutItemGroup template, InventoryLayoutItemGroup anchor)
        {
            clone.transform.localPosition = template.transform.localPosition;
            clone.transform.localRotation = template.transform.localRotation;
            clone.transform.localScale = template.transform.localScale;

            if (anchor != null)
            {
                // Recorded before trying, so MaintainSlots can retry when the neighbour's mesh is
                // not loaded yet.
                slotAnchors[clone.GetInstanceID()] = anchor;

                string missing;
                if (TryPlaceNextTo(clone, template.transform, anchor, out missing))
                {
                    placedSlots.Add(clone.GetInstanceID());
                    return "next to the " + ItemName(anchor.ItemId);
                }
            }

            // Fallback one item height above the template in its parent's space; for example a
            // template at local y 0.1 with a span of 0.3 moves to 0.4.
            var local = template.transform.localPosition;
            local.y += SlotSpan(template.transform, 1);
            clone.transform.localPosition = local;
            return anchor != null
                ? "above the " + ItemName(template.ItemId) + " until the " + ItemName(anchor.ItemId) + " model is loaded"
                : "above the " + ItemName(template.ItemId);
        }

        /// <summary>
        /// Both meshes are measured in the neighbour's parent space, and the clone is moved so its
        /// mesh centre lands at the wanted spot. It fails, with a reason in missing, when the
        /// neighbour has no parent or either group has no mesh yet.
        /// </summary>
        private static bool TryPlaceNextTo(
            GameObject clone, Transform template, InventoryLayoutItemGroup anchor, out string missing)
        {
            missing = null;

            var container = anchor.transform.parent;
            if (container == null)
            {
                missing = "the " + ItemName(anchor.ItemId) + " has no parent";
                return false;
            }

            Bounds targetBounds;
            Renderer templateRenderer;
            Bounds core;
            Vector3 desired;
            Renderer anchorRenderer;
            if (!TryMeshBounds(GroupRenderers(anchor.transform), container, out targetBounds, out anchorRenderer))
            {
                missing = "no mesh on the " + ItemName(anchor.ItemId);
                return false;
            }

            if (!TryMeshBounds(GroupRenderers(template), container, out core, out templateRenderer))
            {
                missing = "no mesh on the " + template.name;
                return false;
            }

            // Resetting to the template position first keeps repeated calls from adding their
            // moves on top of each other.
            clone.transform.localPosition = template.localPosition;
            // Each offset is the setting times the summed sizes times 0.55: half the sum just
            // touches, the rest is a gap. With widths 0.2 and 0.3 and OffsetX -1 the centre moves
            // 0.275 left. The z offset is zero, so depth matches the neighbour.
            desired = targetBounds.center + new Vector3(
                OffsetX.Value * (targetBounds.size.x + core.size.x) * 0.55f,
                OffsetY.Value * (targetBounds.size.y + core.size.y) * 0.55f,
                0f);
            // The clone starts where the template is, so its mesh centre starts at core.center;
            // the space difference is turned into a world vector and added to the world position.
            clone.transform.position += container.TransformVector(desired - core.center);
            return true;
        }

        /// <summary>
        /// The clone stays inactive while it is placed and its model is built, and is switched on
        /// only at the end. Returns null when the template cannot be cloned.
        /// </summary>
        private static GameObject CreateSlot(InventoryLayoutItemGroup template, InventoryLayoutItemGroup anchor)
        {
            var clone = CloneSlot(template);
            if (clone == null)
            {
                return null;
            }

            slotSources[clone.GetInstanceID()] = template.transform;

            string placement = PlaceSlot(clone, template, anchor);

            bool model = false;
            try
            {
                model = ApplyKnightModel(clone);
            }
            catch (Exception e)
            {
                ModLog.LogWarning("Could not build the Knight V model: " + e.Message);
            }

            clone.SetActive(true);
            // The caller adds the clone to createdSlots after this returns, so the report runs
            // only for the first clone made.
            if (createdSlots.Count == 0)
            {
                DumpSlot(clone, "slot created");
            }
            ModLog.LogInfo((model
                    ? "Placed the Knight V model "
                    : "Placed a " + ItemName(template.ItemId) + " model for the Knight V ")
                + placement);
            return clone;
        }

        /// <summary>
        /// Prunes destroyed clones, may log the inventory report once, then for each clone retries
        /// placement if it is still waiting and reapplies the model. Repeated failures are logged
        /// once through ModelProblem.
        /// </summary>
        internal static void MaintainSlots()
        {
            createdSlots.RemoveAll(slot => slot == null);

            DumpOnInventoryOpen();

            foreach (var slot in createdSlots)
            {
                int id = slot.GetInstanceID();

                Transform source;
                slotSources.TryGetValue(id, out source);
                InventoryLayoutItemGroup anchor;

                // Only clones that still wait, have a known template and a live neighbour are
                // retried.
                if (!placedSlots.Contains(id) && source != null && slotAnchors.TryGetValue(id, out anchor) && anchor != null)
                {
                    try
                    {
                        string missing;
                        if (TryPlaceNextTo(slot, source, anchor, out missing))
                        {
                            placedSlots.Add(id);
                            ModLog.LogInfo("Moved the Knight V next to the " + ItemName(anchor.ItemId));
                        }
                        else
                        {
                            ModelProblem("Waiting to place the Knight V: " + missing);
                        }
                    }
                    catch (Exception e)
                    {
                        ModelProblem("Could not place the Knight V: " + e.Message);
                    }
                }

                try
                {
                    // Called on every pass: it builds the model only once but hides again any
                    // copied renderer that was switched back on.
                    ApplyKnightModel(slot);
                }
                catch (Exception e)
                {
                    ModelProblem("Could not build the Knight V model: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Logs the first clone's report once, on the first call made while the inventory view is
        /// open.
        /// </summary>
        private static void DumpOnInventoryOpen()
        {
            if (dumpedInventory || createdSlots.Count == 0)
            {
                return;
            }

            var inventory = LocalPlayer.Inventory;
            if (inventory == null || inventory.CurrentView != PlayerInventory.PlayerViews.Inventory)
            {
                return;
            }

            dumpedInventory = true;
            DumpSlot(createdSlots[0], "inventory open");
        }

        /// <summary>
        /// Reports the template, the neighbour and the clone; any exception becomes a warning so
        /// logging never breaks the caller.
        /// </summary>
        private static void DumpSlot(GameObject slot, string when)
        {
            try
            {
                ModLog.LogInfo("Inventory slot report (" + when + "):");
                int id = slot.GetInstanceID();
                Transform source;
                slotSources.TryGetValue(id, out source);
                InventoryLayoutItemGroup anchor;
                slotAnchors.TryGetValue(id, out anchor);
                DumpGroup("Model item", source);
                DumpGroup("Next to item", anchor != null ? anchor.transform : null);
                DumpGroup("Knight V slot", slot.transform);
            }
            catch (Exception e)
            {
                ModLog.LogWarning("Could not describe the inventory slots: " + e.Message);
            }
        }

        /// <summary>
        /// Keyed by the full message text; messages holding different numbers count as different,
        /// and the set is never cleared.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> loggedProblems =
            new System.Collections.Generic.HashSet<string>();

        private static void ModelProblem(string message)
        {
            if (loggedProblems.Add(message))
            {
                ModLog.LogWarning(message);
            }
        }

        /// <summary>
        /// Returns false when the vehicle model is off or no vehicle meshes could be read. The
        /// model is built only when the clone has no child named ModelName yet; the copied
        /// renderers are hidden on every call.
        /// </summary>
        private static bool ApplyKnightModel(GameObject slot)
        {
            if (!UseKnightModel.Value || !LoadKnightParts())
            {
                return false;
            }

            if (FindNamed(slot.transform, ModelName) == null)
            {
                // Sizes the model to the meshes of the clone's first layout item, measured in that
                // item's own space.
                var items = slot.GetComponentsInChildren<InventoryLayoutItem>(true);
                Transform core = items != null && items.Length > 0 && items[0] != null
                    ? items[0].transform : slot.transform;

                Bounds target;
                Renderer template;
                if (!TryMeshBounds(ChildRenderers(slot.transform), core, out target, out template))
                {
                    // Fallback: measure the template group in its own space and put the model on
                    // the clone's root, which has the same local layout.
                    core = slot.transform;
                    Transform source;
                    if (!slotSources.TryGetValue(slot.GetInstanceID(), out source) || source == null
                        || !TryMeshBounds(GroupRenderers(source), source, out target, out template))
                    {
                        ModelProblem("No mesh found to size the Knight V model. Slot renderers: "
                            + slot.GetComponentsInChildren<Renderer>(true).Length
                            + ", layout items: " + (items == null ? 0 : items.Length));
                        return false;
                    }
                }

                BuildModel(core, target, template);
            }

            // The copied model stays in the slot but draws nothing, the layout and the
            // slot's components (dragging, highlighting, equipping) keep working
            foreach (var renderer in slot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && !renderer.forceRenderingOff && !IsModelPart(renderer.transform))
                {
                    renderer.forceRenderingOff = true;
                }
            }
            return true;
        }

        // The Knight V model parts, read from one of its prefabs
        private class ModelPart
        {
            public string Name;
            public Mesh Mesh;
            public Il2CppReferenceArray<Material> Materials;
            public Renderer Source;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        /// <summary>
        /// Set once the item data is found, so the prefabs are read at most once; if none of them
        /// had a mesh, the empty list makes later calls return false without trying again.
        /// </summary>
        private static bool knightPartsLoaded;
        private static System.Collections.Generic.List<ModelPart> knightParts;
        /// <summary>
        /// Bounds of the chosen prefab's parts in the prefab root's own space.
        /// </summary>
        private static Bounds knightBounds;

        /// <summary>
        /// Tries the pickup, prop and held prefabs in that order and keeps the first that yields a
        /// mesh; the list is cleared after each failed prefab so parts never mix.
        /// </summary>
        private static bool LoadKnightParts()
        {
            if (knightPartsLoaded)
            {
                return knightParts.Count > 0;
            }

            var knight = ItemDatabaseManager.ItemById(ItemDatabase.KnightVId);
            // Not marked loaded here, so a call after the item database is ready tries again.
            if (knight == null)
            {
                ModelProblem("Knight V item data not found yet");
                return false;
            }

            knightPartsLoaded = true;
            knightParts = new System.Collections.Generic.List<ModelPart>();

            var prefabs = new[]
            {
                new { Name = "pickup", Root = knight.PickupPrefab },
                new { Name = "prop", Root = knight.PropPrefab },
                new { Name = "held", Root = knight.HeldPrefab },
            };

            foreach (var candidate in prefabs)
            {
                if (candidate.Root == null)
                {
                    ModLog.LogInfo("Knight V " + candidate.Name + " prefab is not loaded");
                    continue;
                }

                // The stored model is built from the visible meshes
                if (ReadParts(candidate.Root, ChildRenderers(candidate.Root), true, knightParts, out knightBounds))
                {
                    ModLog.LogInfo("Using the Knight V " + candidate.Name + " prefab: "
                        + knightParts.Count + " meshes, size " + knightBounds.size);
                    return true;
                }

                ModLog.LogInfo("Knight V " + candidate.Name + " prefab has no usable mesh");
                knightParts.Clear();
            }

            ModLog.LogWarning("Found no Knight V mesh. The slot keeps the copied model.");
            return false;
        }

        /// <summary>
        /// Includes renderers on inactive children.
        /// </summary>
        private static System.Collections.Generic.List<Renderer> ChildRenderers(Transform root)
        {
            var result = new System.Collections.Generic.List<Renderer>();
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                result.Add(renderer);
            }
            return result;
        }

        // Parts are kept as positions, rotations and scales relative to the model's
        // own root, the bounds are measured in the model's own space and only the
        // final model is scaled to fit the slot
        private static bool ReadParts(
            Transform root, System.Collections.Generic.List<Renderer> renderers, bool visibleOnly,
            System.Collections.Generic.List<ModelPart> parts, out Bounds bounds)
        {
            bounds = new Bounds();
            bool found = false;

            // Skips shadow-only renderers and the lower LODs, and with visibleOnly also disabled
            // renderers and those under an inactive object up to the root.
            foreach (var renderer in renderers)
            {
                if (renderer == null || renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    || LowerLod.IsMatch(renderer.name))
                {
                    continue;
                }

                if (visibleOnly && (!renderer.enabled || !ActiveUnder(renderer.transform, root)))
                {
                    continue;
                }

                var mesh = MeshOf(renderer);
                if (mesh == null)
                {
                    continue;
                }

                var t = renderer.transform;
                // Scale is the ratio of world scales per axis, for example a part at 0.5 under a
                // root at 0.25 gives 2; SafeDivide gives 1 when the root axis is near zero.
                var rootScale = root.lossyScale;
                var partScale = t.lossyScale;
                parts.Add(new ModelPart
                {
                    Name = renderer.name,
                    Mesh = mesh,
                    Materials = renderer.sharedMaterials,
                    Source = renderer,
                    Position = root.InverseTransformPoint(t.position),
                    Rotation = Quaternion.Inverse(root.rotation) * t.rotation,
                    Scale = new Vector3(
                        SafeDivide(partScale.x, rootScale.x),
                        SafeDivide(partScale.y, rootScale.y),
                        SafeDivide(partScale.z, rootScale.z)),
                });

                EncapsulateMesh(root, t, mesh, ref bounds, ref found);

                // Stops after 64 parts.
                if (parts.Count >= 64)
                {
                    break;
                }
            }

            // Fails when no mesh was found or the combined box has zero size.
            return found && bounds.size.sqrMagnitude > 0f;
        }

        /// <summary>
        /// Skips renderers of a built vehicle model, so measuring a clone after the model exists
        /// still measures the copied item. The first renderer with a mesh is returned as the
        /// template whose settings the new parts copy.
        /// </summary>
        private static bool TryMeshBounds(System.Collections.Generic.List<Renderer> renderers,
            Transform space, out Bounds bounds, out Renderer template)
        {
            bounds = new Bounds();
            template = null;
            bool found = false;

            foreach (var renderer in renderers)
            {
                if (renderer == null || IsModelPart(renderer.transform))
                {
                    continue;
                }

                var mesh = MeshOf(renderer);
                if (mesh == null)
                {
                    continue;
                }

                if (template == null)
                {
                    template = renderer;
                }

                EncapsulateMesh(space, renderer.transform, mesh, ref bounds, ref found);
            }

            return found && bounds.size.sqrMagnitude > 0f;
        }

        /// <summary>
        /// Render settings come from the template renderer if given, otherwise from the part's
        /// source renderer; with neither, the part keeps default settings and the parent's layer.
        /// </summary>
        private static void CreatePart(Transform parent, ModelPart part, Renderer settings)
        {
            settings = settings != null ? settings : part.Source;

            var child = new GameObject(part.Name);
            child.layer = settings != null ? settings.gameObject.layer : parent.gameObject.layer;
            // false keeps the stored local position, rotation and scale as they are instead of
            // keeping a world pose.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = part.Position;
            child.transform.localRotation = part.Rotation;
            child.transform.localScale = part.Scale;

            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = part.Mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            // The materials are assigned as shared materials rather than as per-renderer
            // instances.
            renderer.sharedMaterials = part.Materials;

            if (settings == null)
            {
                return;
            }

            renderer.shadowCastingMode = settings.shadowCastingMode;
            renderer.receiveShadows = settings.receiveShadows;
            renderer.renderingLayerMask = settings.renderingLayerMask;
            renderer.lightProbeUsage = settings.lightProbeUsage;
        }

        /// <summary>
        /// Logs the group's path, active state and counts, then details of at most six of its
        /// renderers.
        /// </summary>
        private static void DumpGroup(string label, Transform group)
        {
            if (group == null)
            {
                ModLog.LogInfo(label + ": none");
                return;
            }

            var items = group.GetComponentsInChildren<InventoryLayoutItem>(true);
            ModLog.LogInfo(label + ": " + PathOf(group) + " active=" + group.gameObject.activeInHierarchy
                + " childRenderers=" + group.GetComponentsInChildren<Renderer>(true).Length
                + " layoutItems=" + (items == null ? 0 : items.Length));

            int count = 0;
            foreach (var renderer in GroupRenderers(group))
            {
                // The post-increment lets counts 0 to 5 through, so the sixth renderer is the last
                // one logged.
                if (count++ >= 6)
                {
                    break;
                }
                var mesh = MeshOf(renderer);
                ModLog.LogInfo("  renderer " + PathOf(renderer.transform)
                    + " type=" + renderer.GetIl2CppType().Name
                    + " mesh=" + (mesh != null ? mesh.name : "none")
                    + " enabled=" + renderer.enabled + " active=" + renderer.gameObject.activeInHierarchy
                    + " layer=" + renderer.gameObject.layer + " forcedOff=" + renderer.forceRenderingOff
                    + " pos=" + renderer.transform.position);
            }
        }

        /// <summary>
        /// Builds the full hierarchy path, for example Root/Inventory/Item.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (var parent = t.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }

        // The renderers an item is built from, only the first layout item that has
        // renderers is used
        private static System.Collections.Generic.List<Renderer> GroupRenderers(Transform group)
        {
            var result = new System.Collections.Generic.List<Renderer>();
            var seen = new System.Collections.Generic.HashSet<int>();

            Il2CppArrayBase<InventoryLayoutItem> items = group.GetComponentsInChildren<InventoryLayoutItem>(true);
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    Il2CppSystem.Collections.Generic.List<Renderer> itemRenderers = item._renderers;
                    if (itemRenderers != null)
                    {
                        for (int i = 0; i < itemRenderers.Count; i++)
                        {
                            Add(itemRenderers[i], result, seen);
                        }
                    }

                    foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
                    {
                        Add(renderer, result, seen);
                    }

                    if (result.Count > 0)
                    {
                        break;
                    }
                }
            }

            if (result.Count == 0)
            {
                foreach (var renderer in group.GetComponentsInChildren<Renderer>(true))
                {
                    Add(renderer, result, seen);
                }
            }

            return result;
        }

        /// <summary>
        /// Skips nulls, parts of a built vehicle model and renderers already added, judged by
        /// instance id.
        /// </summary>
        private static void Add(Renderer renderer, System.Collections.Generic.List<Renderer> result,
            System.Collections.Generic.HashSet<int> seen)
        {
            if (renderer != null && !IsModelPart(renderer.transform) && seen.Add(renderer.GetInstanceID()))
            {
                result.Add(renderer);
            }
        }

        /// <summary>
        /// A skinned renderer gives its shared mesh, a mesh renderer gives its filter's mesh, and
        /// any other renderer type gives null.
        /// </summary>
        private static Mesh MeshOf(Renderer renderer)
        {
            var skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                return skinned.sharedMesh;
            }

            if (renderer.TryCast<MeshRenderer>() == null)
            {
                return null;
            }

            var filter = renderer.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Rotates the vehicle so its axes line up with the item's, scales it to fit and centres it
        /// on the item's mesh box.
        /// </summary>
        private static void BuildModel(Transform anchor, Bounds target, Renderer template)
        {
            var targetSize = target.size;
            var modelSize = knightBounds.size;

            int targetThin, targetMid, targetLong;
            SortAxes(targetSize, out targetThin, out targetMid, out targetLong);
            int modelThin, modelMid, modelLong;
            SortAxes(modelSize, out modelThin, out modelMid, out modelLong);

            // The model's long axis along the item's long axis and its thinnest axis
            // along the item's thinnest axis
            var rotation = Quaternion.LookRotation(Axis(targetLong), Axis(targetThin))
                * Quaternion.Inverse(Quaternion.LookRotation(Axis(modelLong), Axis(modelThin)));
            if (FlipModel.Value)
            {
                rotation = Quaternion.AngleAxis(180f, Axis(targetThin)) * rotation;
            }

            // The thinnest axis is left out of the fit. Example: item 0.4 long and 0.3 mid,
            // vehicle 4 long and 2 mid gives min(0.1, 0.15) = 0.1, and ModelScale 0.9 makes it
            // 0.09.
            float scale = Mathf.Min(
                SafeDivide(Get(targetSize, targetLong), Get(modelSize, modelLong)),
                SafeDivide(Get(targetSize, targetMid), Get(modelSize, modelMid)));
            // Limits the setting to 0.05 to 3 before applying it.
            scale *= Mathf.Clamp(ModelScale.Value, 0.05f, 3f);

            var model = new GameObject(ModelName);
            model.layer = template.gameObject.layer;
            model.transform.SetParent(anchor, false);
            model.transform.localRotation = rotation;
            model.transform.localScale = Vector3.one * scale;
            // Moves the model so the rotated, scaled centre of its bounds lands on the centre of
            // the item's mesh box.
            model.transform.localPosition = target.center - rotation * (knightBounds.center * scale);

            foreach (var part in knightParts)
            {
                CreatePart(model.transform, part, template);
            }
            ModLog.LogInfo("Built the Knight V model, scale " + scale);
        }

        /// <summary>
        /// Searches the slot itself and every child, inactive ones included.
        /// </summary>
        private static Transform FindNamed(Transform slot, string name)
        {
            foreach (var t in slot.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the transform or any ancestor is named ModelName.
        /// </summary>
        private static bool IsModelPart(Transform t)
        {
            for (var o = t; o != null; o = o.parent)
            {
                if (o.name == ModelName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks activeSelf from the transform up to and including root; ancestors above root are
        /// ignored, so an inactive prefab parent does not hide parts.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (var o = t; o != null; o = o.parent)
            {
                if (!o.gameObject.activeSelf)
                {
                    return false;
                }
                if (o == root)
                {
                    break;
                }
            }
            return true;
        }

        // All eight corners, so a rotation never clips the box
        private static void EncapsulateMesh(Transform space, Transform t, Mesh mesh, ref Bounds bounds, ref bool started)
        {
            var b = mesh.bounds;
            var center = b.center;
            var ext = b.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3(
                    (i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y,
                    (i & 4) == 0 ? -ext.z : ext.z);
                var local = space.InverseTransformPoint(t.TransformPoint(corner));
                if (!started)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    started = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }

        /// <summary>
        /// Orders the axis indices by size, smallest first; for example size (0.4, 0.05, 0.3) gives
        /// thin 1, mid 2, longest 0.
        /// </summary>
        private static void SortAxes(Vector3 size, out int thin, out int mid, out int longest)
        {
            var axes = new[] { 0, 1, 2 };
            System.Array.Sort(axes, (a, b) => Get(size, a).CompareTo(Get(size, b)));
            thin = axes[0];
            mid = axes[1];
            longest = axes[2];
        }

        /// <summary>
        /// Axis index 0 is x, 1 is y and anything else is z, matching Axis.
        /// </summary>
        private static float Get(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        }

        private static Vector3 Axis(int axis)
        {
            return axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        }

        /// <summary>
        /// A divisor below 0.0001 gives 1, a neutral ratio, instead of a huge or infinite value.
        /// </summary>
        private static float SafeDivide(float a, float b)
        {
            return Mathf.Abs(b) < 0.0001f ? 1f : a / b;
        }

        /// <summary>
        /// Returns null when the source has no parent or the copy has no InventoryLayoutItemGroup,
        /// destroying the copy in the second case. The source's active state is restored right
        /// after copying.
        /// </summary>
        private static GameObject CloneSlot(InventoryLayoutItemGroup source)
        {
            var container = source.transform.parent;
            if (container == null)
            {
                return null;
            }

            // Instantiating a disabled source keeps the copy disabled
            bool wasActive = source.gameObject.activeSelf;
            source.gameObject.SetActive(false);
            var clone = Object.Instantiate(source.gameObject, container);
            source.gameObject.SetActive(wasActive);

            clone.name = "KnightVInventory";
            clone.SetActive(false);

            var group = clone.GetComponent<InventoryLayoutItemGroup>();
            if (group == null)
            {
                Object.Destroy(clone);
                return null;
            }

            // Points the copied group at the Knight V item and keeps it shown whenever the item is
            // owned.
            group._itemId = ItemDatabase.KnightVId;
            group._itemData = ItemDatabaseManager.ItemById(ItemDatabase.KnightVId);
            group._alwaysShowIfOwned = true;

            return clone;
        }

        /// <summary>
        /// Measures the item's renderer box in its parent's space and returns its width for axis 0
        /// or its height otherwise, at least 0.2. Returns 0.35 when the box has zero size or the
        /// item has no parent.
        /// </summary>
        private static float SlotSpan(Transform item, int axis)
        {
            var bounds = WorldBounds(item, item.GetComponentsInChildren<Renderer>(true));
            if (bounds.size == Vector3.zero || item.parent == null)
            {
                return 0.35f;
            }

            var parent = item.parent;
            bool started = false;
            Bounds local = new Bounds();
            var ext = bounds.extents;
            var center = bounds.center;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3(
                    (i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y,
                    (i & 4) == 0 ? -ext.z : ext.z);
                var p = parent.InverseTransformPoint(corner);
                if (!started)
                {
                    local = new Bounds(p, Vector3.zero);
                    started = true;
                }
                else
                {
                    local.Encapsulate(p);
                }
            }
            return Mathf.Max(axis == 0 ? local.size.x : local.size.y, 0.2f);
        }

        /// <summary>
        /// Union of the renderers' world-space bounds. A null array gives an empty zero-size box;
        /// an array of only null entries gives a 0.3 cube at the root.
        /// </summary>
        private static Bounds WorldBounds(Transform root, Renderer[] renderers)
        {
            var bounds = new Bounds();
            bool found = false;
            if (renderers == null)
            {
                return bounds;
            }

            foreach (var renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            if (!found)
            {
                bounds = new Bounds(root.position, Vector3.one * 0.3f);
            }
            return bounds;
        }
    }
}
