// The example host: stands in for BepInEx's loader and for the game, loading the plug-in and then playing the
// player's commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StoreKnightV.Example
{
    public static class Program
    {
        /// <summary>
        /// Printed by Main whenever Run returns false: for an unknown word, a missing or unparsable
        /// argument, or a command that needs a player before new or load.
        /// </summary>
        private const string Usage =
            "Commands: new, load, save, hold ID, view World|Inventory|POCKETS, press KEY, frames N, show, quit";

        private static readonly string SaveFile = Path.Combine("saves", "inventory.txt");

        /// <summary>
        /// Starts the plug-in the way the loader would, by reflection and a single Load call, then
        /// passes each input line to Run.
        /// </summary>
        public static void Main()
        {
            // Must be set before Load runs, because the stub's Paths.ConfigPath stays null until
            // something assigns it.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // Takes the first type in the plug-in's assembly that carries BepInPlugin. First
            // throws if no type does, and the cast throws if that type is not a BasePlugin.
            var pluginType = typeof(StoreKnightVPlugin).Assembly.GetTypes()
                .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            ((BasePlugin)Activator.CreateInstance(pluginType)).Load();

            string line;
            // Stops at end of input, where ReadLine gives null, or at a line that reads quit once
            // trimmed, so "  quit " also ends the session.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // RemoveEmptyEntries drops the blanks that repeated spaces leave, so "hold   5"
                // gives hold and 5. An empty line gives no words, so it prints the usage.
                if (!Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                {
                    Console.WriteLine(Usage);
                }
            }
        }

        private static bool Run(string[] words)
        {
            string command = words.Length > 0 ? words[0] : "";
            string argument = words.Length > 1 ? words[1] : "";
            // Read once, before the switch. It stays null until new or load enters the world, so
            // save, hold, view and show fail their guards before then.
            var inventory = LocalPlayer.Inventory;
            switch (command)
            {
                case "new":
                    LocalPlayer.EnterWorld(new PlayerInventory());
                    Console.WriteLine("New game, in the world");
                    return true;
                case "load":
                    Load();
                    return true;
                case "save" when inventory != null:
                    Save(inventory);
                    return true;
                // A missing argument is the empty string, which TryParse rejects, so a bare hold
                // prints the usage.
                case "hold" when inventory != null && int.TryParse(argument, out var itemId):
                    inventory.HoldFromWorld(itemId);
                    Console.WriteLine("Holding " + ItemLabel(itemId));
                    return true;
                // This parse is case-sensitive and also accepts numbers, so IsDefined is what
                // turns away a number that names no view.
                case "view" when inventory != null
                    && Enum.TryParse<PlayerInventory.PlayerViews>(argument, out var view) && Enum.IsDefined(view):
                    inventory.CurrentView = view;
                    Console.WriteLine("View " + view);
                    return true;
                // Case is ignored here, so press v gives KeyCode.V. A number that names no key,
                // such as 5, is rejected, while 97 passes as A.
                case "press" when Enum.TryParse<KeyCode>(argument, true, out var key) && Enum.IsDefined(key):
                    Engine.RunFrame(key);
                    Console.WriteLine("Pressed " + key + " in frame " + Time.frameCount);
                    return true;
                // Zero runs no frame and only prints the current count; a negative count fails the
                // guard.
                case "frames" when int.TryParse(argument, out var count) && count >= 0:
                    for (int i = 0; i < count; i++)
                    {
                        Engine.RunFrame();
                    }
                    Console.WriteLine("Frame " + Time.frameCount);
                    return true;
                case "show" when inventory != null:
                    Show(inventory);
                    return true;
                default:
                    return false;
            }
        }

        private static void Load()
        {
            if (!File.Exists(SaveFile))
            {
                Console.WriteLine("No saved game in " + SaveFile);
                return;
            }

            var data = new PlayerInventory.PlayerInventorySaveData();
            foreach (var line in File.ReadAllLines(SaveFile))
            {
                // Each line must be two integers separated by one space, as Save writes them, for
                // example 12 3; an empty line makes int.Parse throw.
                var fields = line.Split(' ');
                data.Amounts[int.Parse(fields[0])] = int.Parse(fields[1]);
            }

            var inventory = new PlayerInventory();
            // The data is read into a new PlayerInventory, not the current one, before EnterWorld
            // receives it.
            inventory.Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnDeserialize(data);
            LocalPlayer.EnterWorld(inventory);
            Console.WriteLine("Loaded " + SaveFile + ", in the world");
        }

        private static void Save(PlayerInventory inventory)
        {
            var data = inventory.Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnSerialize();
            // File.WriteAllLines throws if the saves folder is missing; CreateDirectory makes it
            // and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            // Writes one "id amount" line per serialized entry, which is the form that Load parses
            // back.
            File.WriteAllLines(SaveFile, data.Amounts.Select(saved => saved.Key + " " + saved.Value));
            Console.WriteLine("Saved " + SaveFile);
        }

        private static void Show(PlayerInventory inventory)
        {
            Console.WriteLine("View " + inventory.CurrentView + ", right hand " + ItemLabel(inventory.RightHandItemId)
                + ", left hand " + ItemLabel(inventory.LeftHandItemId));
            // Only entries with a positive amount are listed, so the list can be empty.
            Console.WriteLine("Owned: " + string.Join(", ", inventory.Amounts
                .Where(owned => owned.Value > 0)
                .Select(owned => ItemLabel(owned.Key) + " x" + owned.Value)));

            // Inactive groups are included, so hidden mats still print, with active showing false.
            foreach (var group in Object.FindObjectsOfType<InventoryLayoutItemGroup>(true))
            {
                var renderers = new List<Renderer>();
                foreach (var item in group.GetComponentsInChildren<InventoryLayoutItem>(true))
                {
                    for (int i = 0; i < item._renderers.Count; i++)
                    {
                        renderers.Add(item._renderers[i]);
                    }
                }

                // The centres and sizes that Describe reports are given in the space of the
                // group's parent transform.
                var mat = group.transform.parent;
                Console.WriteLine("Mat " + group.name + ": " + ItemLabel(group.ItemId)
                    + ", active " + group.gameObject.activeInHierarchy + ", " + Describe(renderers, mat));

                // Searches the group's whole subtree, the group itself included, and takes the
                // first transform with that name.
                var model = group.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "KnightVModel");
                if (model != null)
                {
                    Console.WriteLine("  KnightVModel scale " + model.localScale + ", rotation " + model.localRotation
                        + ", " + Describe(model.GetComponentsInChildren<Renderer>(true), mat));
                }
            }
        }

        // The box around the renderers' meshes in the mat's space, which is not turned
        private static string Describe(IEnumerable<Renderer> renderers, Transform mat)
        {
            var withMesh = renderers.Where(renderer => renderer.GetComponent<MeshFilter>().sharedMesh != null).ToList();
            if (withMesh.Count == 0)
            {
                return "no mesh";
            }

            // Seeding with the first renderer's box keeps the world origin out of the union, which
            // a default Bounds at zero would pull in.
            var bounds = withMesh[0].bounds;
            foreach (var renderer in withMesh)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            // A world box centred at (2,0,0) with extents (1,1,1), under a mat at (1,0,0) with
            // unit scale, gives min (0,-1,-1) and max (2,1,1), so centre (1,0,0) and size (2,2,2).
            var min = mat.InverseTransformPoint(bounds.center - bounds.extents);
            var max = mat.InverseTransformPoint(bounds.center + bounds.extents);
            // Draws is true if at least one renderer with a mesh is enabled and not forced off.
            return "centre " + (min + max) * 0.5f + ", size " + (max - min)
                + ", draws " + withMesh.Any(renderer => renderer.enabled && !renderer.forceRenderingOff);
        }

        private static string ItemLabel(int itemId)
        {
            var item = ItemDatabaseManager.ItemById(itemId);
            // When the database has no item for the id, 0 prints as empty and any other id, such
            // as 999, prints as "999 ?".
            return item == null ? (itemId == 0 ? "empty" : itemId + " ?") : itemId + " " + item.Name;
        }
    }
}
