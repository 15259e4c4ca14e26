// Stand-in for the game Sons of the Forest: the items, the player's inventory with the game's own rules, the
// inventory mat and the Knight V's prefabs, built of blank placeholder meshes; entering the world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Sons.Items.Core
{
    public class ItemData
    {
        public string Name;
        public bool _canNotBeStored;
        public bool _alwaysDropOnUnequip;
        public bool _preventEquipFromInventoryView;
        public bool _canBeHotKeyed;
        public bool _hotkeyCanToggleItem;
        public bool _allowQuickSelect;
        public int _quickSelectSlot;
        public bool _alwaysLoadStashedFromSaves;
        public int _maxAmount;
        public Transform PickupPrefab;
        public Transform PropPrefab;
        public Transform HeldPrefab;
    }

    public static class ItemDatabase
    {
        public const int KnightVId = 630;
        public const int HangGliderId = 626;
        public const int GpsLocatorId = 529;
        public const int PlasmaLighterId = 413;
    }

    public static class ItemDatabaseManager
    {
        private static Dictionary<int, ItemData> items;

        public static ItemData ItemById(int id)
        {
            items ??= new Dictionary<int, ItemData>
            {
                // The game keeps the Knight V out of the inventory
                [ItemDatabase.KnightVId] = new ItemData
                {
                    Name = "KnightV",
                    _canNotBeStored = true,
                    _alwaysDropOnUnequip = true,
                    _preventEquipFromInventoryView = true,
                    PropPrefab = KnightVPrefab("KnightVProp", "Body_LOD1", ShadowCastingMode.On),
                    HeldPrefab = KnightVPrefab("KnightVHeld", "Shadow", ShadowCastingMode.ShadowsOnly),
                },
                [ItemDatabase.HangGliderId] = new ItemData
                {
                    Name = "HangGlider",
                    _canBeHotKeyed = true,
                    _hotkeyCanToggleItem = true,
                    _allowQuickSelect = true,
                    _quickSelectSlot = 3,
                    _maxAmount = 1,
                },
                [ItemDatabase.GpsLocatorId] = new ItemData { Name = "GPSLocator", _maxAmount = 1 },
                [ItemDatabase.PlasmaLighterId] = new ItemData { Name = "PlasmaLighter", _maxAmount = 1 },
            };
            return items.TryGetValue(id, out var item) ? item : null;
        }

        // A long, a middle and a thin axis, and one part that the inventory model must leave out
        private static Transform KnightVPrefab(string name, string leftOutPart, ShadowCastingMode leftOutShadows)
        {
            var root = new GameObject(name);
            // Prefabs are assets, no scene load destroys them
            Object.DontDestroyOnLoad(root);
            InventoryMat.AddPart(root.transform, "Body", new Vector3(0f, 0.7f, 0f), new Vector3(0.3f, 0.5f, 1.6f));
            InventoryMat.AddPart(root.transform, "Wheel", new Vector3(0f, 0.45f, 0.4f), new Vector3(0.12f, 0.9f, 0.9f));
            InventoryMat.AddPart(root.transform, leftOutPart, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 2f, 3f))
                .shadowCastingMode = leftOutShadows;
            return root.transform;
        }
    }
}

namespace TheForest.Utils
{
    public static class LocalPlayer
    {
        public static PlayerInventory Inventory { get; private set; }

        public static bool IsInWorld { get; private set; }

        // A new scene with a new inventory mat, as when a game is started or loaded
        public static void EnterWorld(PlayerInventory inventory)
        {
            Engine.LoadScene();
            Inventory = inventory;
            IsInWorld = true;
            InventoryMat.Build();
        }
    }
}

namespace TheForest.Items.Inventory
{
    public enum EquipmentSlot
    {
        Helmet,
        Torso,
        ChestArmor,
    }

    // The flags of the game's methods choose animations and sounds, which this stand-in doesn't play
    public class PlayerInventory
    {
        private readonly Dictionary<int, int> amounts = new Dictionary<int, int>();

        public enum PlayerViews
        {
            World,
            Inventory,
            POCKETS,
        }

        public class PlayerInventorySaveData
        {
            public readonly Dictionary<int, int> Amounts = new Dictionary<int, int>();
        }

        public PlayerViews CurrentView { get; set; }

        public int RightHandItemId { get; private set; }

        public int LeftHandItemId { get; private set; }

        public IReadOnlyDictionary<int, int> Amounts { get { return amounts; } }

        public bool Owns(int itemId)
        {
            return amounts.TryGetValue(itemId, out var amount) && amount > 0;
        }

        public bool AddItem(int itemId, int amount, bool skipAnimation, bool skipSound, object instanceData)
        {
            var item = ItemDatabaseManager.ItemById(itemId);
            if (item == null || item._canNotBeStored)
            {
                return false;
            }

            amounts.TryGetValue(itemId, out var owned);
            amounts[itemId] = Math.Max(owned, Math.Min(owned + amount, item._maxAmount));
            return amounts[itemId] > owned;
        }

        public bool TryEquip(int itemId, bool skipAnimation, bool skipSound, bool fromHotKey)
        {
            if (!Owns(itemId) || (CurrentView == PlayerViews.Inventory
                && ItemDatabaseManager.ItemById(itemId)._preventEquipFromInventoryView))
            {
                return false;
            }

            RightHandItemId = itemId;
            return true;
        }

        // Picked up from the world, not owned until it is added
        public void HoldFromWorld(int itemId)
        {
            RightHandItemId = itemId;
        }

        public bool IsRightHandHolding(int itemId)
        {
            return RightHandItemId == itemId;
        }

        public bool IsLeftHandHolding(int itemId)
        {
            return LeftHandItemId == itemId;
        }

        // The player wears no equipment here
        public bool HasInSlot(EquipmentSlot slot, int itemId)
        {
            return false;
        }

        public void StashRightHandItem(bool skipAnimation, bool skipSound, bool fromHotKey)
        {
            if (MustDrop(RightHandItemId))
            {
                DropRightHandItem();
                return;
            }
            RightHandItemId = 0;
        }

        public void StashLeftHandItem(bool skipAnimation, bool skipSound)
        {
            if (MustDrop(LeftHandItemId))
            {
                amounts.Remove(LeftHandItemId);
            }
            LeftHandItemId = 0;
        }

        public void StashHeldItems(bool skipAnimation, bool skipSound)
        {
            StashRightHandItem(skipAnimation, skipSound, false);
            StashLeftHandItem(skipAnimation, skipSound);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropRightHandItem()
        {
            amounts.Remove(RightHandItemId);
            RightHandItemId = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerInventorySaveData Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnSerialize()
        {
            var data = new PlayerInventorySaveData();
            foreach (var owned in amounts)
            {
                data.Amounts[owned.Key] = owned.Value;
            }
            return data;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnDeserialize(PlayerInventorySaveData data)
        {
            amounts.Clear();
            foreach (var saved in data.Amounts)
            {
                var item = ItemDatabaseManager.ItemById(saved.Key);
                if (item != null && !item._canNotBeStored)
                {
                    amounts[saved.Key] = saved.Value;
                }
            }
        }

        private bool MustDrop(int itemId)
        {
            return itemId != 0 && (!Owns(itemId) || ItemDatabaseManager.ItemById(itemId)._alwaysDropOnUnequip);
        }
    }
}

namespace Sons.Inventory
{
    public class InventoryLayoutItemGroup : MonoBehaviour
    {
        public int _itemId;
        public ItemData _itemData;
        public bool _alwaysShowIfOwned;

        public InventoryLayoutItemGroup(IntPtr pointer) : base(pointer)
        {
        }

        public int ItemId { get { return _itemId; } }
    }

    public class InventoryLayoutItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Renderer> _renderers = new Il2CppSystem.Collections.Generic.List<Renderer>();

        public InventoryLayoutItem(IntPtr pointer) : base(pointer)
        {
        }
    }

    // The mat on which the inventory shows its items, a group for each item but the Knight V
    public static class InventoryMat
    {
        public static void Build()
        {
            var mat = new GameObject("InventoryMat");
            mat.transform.localPosition = new Vector3(0f, 1f, 0.5f);
            mat.transform.localScale = Vector3.one * 0.5f;
            AddGroup(mat.transform, ItemDatabase.HangGliderId, new Vector3(0f, -0.4f, 0f), new Vector3(0.9f, 0.25f, 0.05f));
            AddGroup(mat.transform, ItemDatabase.GpsLocatorId, new Vector3(0.35f, 0.25f, 0f), new Vector3(0.06f, 0.14f, 0.03f));
            var lighter = AddGroup(mat.transform, ItemDatabase.PlasmaLighterId, new Vector3(-0.35f, 0.25f, 0f), new Vector3(0.03f, 0.09f, 0.02f));

            // The game streams this model in a little after the mat appears
            var streamer = lighter.gameObject.AddComponent<ModelStreamer>();
            streamer.Filter = lighter.GetComponent<MeshFilter>();
            streamer.Mesh = streamer.Filter.sharedMesh;
            streamer.LoadFrame = Time.frameCount + 120;
            streamer.Filter.sharedMesh = null;
        }

        internal static MeshRenderer AddPart(Transform parent, string name, Vector3 position, Vector3 size)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            return part.AddComponent<MeshRenderer>();
        }

        private static InventoryLayoutItem AddGroup(Transform mat, int itemId, Vector3 position, Vector3 size)
        {
            var item = ItemDatabaseManager.ItemById(itemId);
            var group = new GameObject(item.Name + "Group").AddComponent<InventoryLayoutItemGroup>();
            group.transform.SetParent(mat, false);
            group.transform.localPosition = position;
            group._itemId = itemId;
            group._itemData = item;

            var renderer = AddPart(group.transform, item.Name, Vector3.zero, size);
            var layoutItem = renderer.gameObject.AddComponent<InventoryLayoutItem>();
            layoutItem._renderers.Add(renderer);
            return layoutItem;
        }
    }

    internal class ModelStreamer : MonoBehaviour
    {
        internal MeshFilter Filter;
        internal Mesh Mesh;
        internal int LoadFrame;

        public ModelStreamer(IntPtr pointer) : base(pointer)
        {
        }

        private void Update()
        {
            if (Time.frameCount >= LoadFrame)
            {
                Filter.sharedMesh = Mesh;
            }
        }
    }
}
