/*
 * Runs a scene file end to end as a console program: it seeds the shared random source, loads the
 * mod once, and applies the scene's patch elements to a copy of its entity classes. The patched
 * classes become EntityClass objects keyed by name, and spawns place them in a World. Before every
 * world tick, each player's noise is pushed onto creatures within its hearing radius.
 * ReportChanges keeps a string snapshot per creature in a dictionary shared across calls and
 * prints only what differs, and a closing loop prints each creature's health and shared SGAI
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Singularity.EAI;
using UnityEngine;

namespace Singularity.Example
{
    /// <summary>
    /// Plays the game's part, since the mod has no main of its own: loads the mod, applies a scene's
    /// config patch to its entity classes, spawns the creatures and ticks their AI, printing each
    /// change as it happens.
    /// </summary>
    public static class Game
    {
        private static Mod _mod;

        public static void Main(string[] args)
        {
            // The first command-line argument, when given, replaces the bundled example scene
            // path.
            XElement scene = XElement.Load(args.Length > 0 ? args[0] : "example/scene.xml");
            // Seeding happens before the mod loads or anything spawns, so every later roll repeats
            // for the same seed.
            UnityEngine.Random.InitState(StringParsers.ParseSInt32(scene.GetAttribute("seed")));
            Mod mod = LoadMod();
            Console.WriteLine($"Loaded mod {mod.Name}");

            // Wrapping an element that already has a parent in a new XDocument copies it, so
            // patches change this copy and leave the scene's own entity_classes as loaded.
            var classFile = new XmlFile(new XDocument(scene.Element("entity_classes")));
            foreach (XElement patch in scene.Element("patch").Elements())
            {
                // Each patch gets a fresh XmlFile over a copy of the whole scene as its source
                // document.
                ApplyPatch(classFile, patch, new XmlFile(new XDocument(scene)), mod);
            }

            // ToDictionary throws on two entity_class elements with the same name, and a spawn
            // naming an unknown class fails on the lookup below.
            Dictionary<string, EntityClass> classes = classFile.XmlDoc.Root.Elements("entity_class")
                .Select(element => new EntityClass(element))
                .ToDictionary(entityClass => entityClass.Name);
            var world = new World();
            // One entry per player: the volume its noise carries and the radius within which
            // creatures hear it.
            var noises = new List<(EntityPlayer player, float volume, float radius)>();
            foreach (XElement spawn in scene.Element("spawns").Elements("spawn"))
            {
                EntityAlive entity = world.SpawnEntity(classes[spawn.GetAttribute("class")],
                    StringParsers.ParseFloat(spawn.GetAttribute("x")), StringParsers.ParseFloat(spawn.GetAttribute("z")));
                Console.WriteLine($"Spawned {Name(entity)} at {entity.position}");
                if (entity is EntityPlayer player)
                {
                    // A missing light, noise or hearing attribute counts as 0, so that player is
                    // unlit and, with radius 0, reaches only a creature on its exact spot.
                    player.Stealth.lightLevel = StringParsers.ParseFloat(spawn.GetAttribute("light") ?? "0");
                    noises.Add((player, StringParsers.ParseFloat(spawn.GetAttribute("noise") ?? "0"),
                        StringParsers.ParseFloat(spawn.GetAttribute("hearing") ?? "0")));
                }
            }

            // Holds the last printed state per creature; the first pass below only fills it, so
            // spawning itself prints no changes.
            var seen = new Dictionary<Entity, Dictionary<string, string>>();
            foreach (EntityAlive creature in world.Entities.OfType<EntityAlive>())
            {
                ReportChanges(creature, seen);
            }

            int ticks = StringParsers.ParseSInt32(scene.GetAttribute("ticks"));
            for (int tick = 0; tick < ticks; tick++)
            {
                // Runs before each world tick, so the AI sees the noise on the tick it is set;
                // nothing here clears it, and where two players reach one creature the later list
                // entry wins.
                foreach ((EntityPlayer player, float volume, float radius) in noises)
                {
                    foreach (EntityAlive creature in world.Entities.OfType<EntityAlive>())
                    {
                        // Dead creatures are included; with a radius of 5, a creature 4 away gets
                        // the noise and one 6 away does not.
                        if (creature != player && creature.GetDistance(player) <= radius)
                        {
                            creature.noisePlayer = player;
                            creature.noisePlayerVolume = volume;
                        }
                    }
                }

                world.Tick();
                foreach (EntityAlive creature in world.Entities.OfType<EntityAlive>())
                {
                    ReportChanges(creature, seen);
                }
            }

            Console.WriteLine($"After {ticks} ticks:");
            foreach (EntityAlive creature in world.Entities.OfType<EntityAlive>())
            {
                SGAI.EData data = SGAI.GetOrCreate(creature);
                Console.WriteLine($"  {Name(creature)} at {creature.position}, health {creature.Health}/{creature.GetMaxHealth()}, "
                    + $"role {data.Role}, alpha {Name(data.MyAlpha)}, food {data.Food}/{data.MaxFood}, hungry {data.IsHungry}, "
                    + $"startled {data.IsStartled}, enraged {data.IsEnraged}");
            }
        }

        /// <summary>
        /// As the game does: reads the mod's name from ModInfo.xml, then calls InitMod, once, on the
        /// class in the mod's assembly that implements IModApi.
        /// </summary>
        public static Mod LoadMod()
        {
            // Cached in a static field so InitMod runs only once per process, however often this
            // is called.
            if (_mod != null)
                return _mod;

            // ModInfo.xml is read from the program's base directory, not the working directory.
            string modInfo = Path.Combine(AppContext.BaseDirectory, "ModInfo.xml");
            _mod = new Mod { Name = XElement.Load(modInfo).Element("Name").GetAttribute("value") };
            // Single throws unless exactly one type in the SingularityAI assembly implements
            // IModApi.
            Type modApi = Assembly.Load("SingularityAI").GetTypes().Single(type => typeof(IModApi).IsAssignableFrom(type));
            ((IModApi)Activator.CreateInstance(modApi)).InitMod(_mod);
            return _mod;
        }

        /// <summary>
        /// Runs one set or setattribute through the game's patch methods, then prints each
        /// attribute it changed and the comment left beside it.
        /// </summary>
        private static void ApplyPatch(XmlFile classFile, XElement patch, XmlFile patchFile, Mod mod)
        {
            // The snapshot is keyed by attribute object, not name. An attribute the patch adds or
            // replaces has no entry and prints with old value none, while one changed in place
            // prints, for example, 100 -> 150.
            Dictionary<XAttribute, string> before = classFile.XmlDoc.Descendants().Attributes().ToDictionary(attribute => attribute, attribute => attribute.Value);
            if (patch.Name == "set")
                XmlPatchMethods.SetByXPath(classFile, patch.GetAttribute("xpath"), patch, patchFile, mod);
            else
                XmlPatchMethods.SetAttributeByXPath(classFile, patch.GetAttribute("xpath"), patch, patchFile, mod);

            foreach (XAttribute attribute in classFile.XmlDoc.Descendants().Attributes())
            {
                if (before.TryGetValue(attribute, out string old) && old == attribute.Value)
                    continue;

                XElement element = attribute.Parent;
                // Prints the parent entity_class's name, the property element's name, and then the
                // attribute itself.
                Console.WriteLine($"Patched {element.Parent.GetAttribute("name")} {element.GetAttribute("name")} {attribute.Name}: {old ?? "none"} -> {attribute.Value}");
                foreach (XComment comment in element.Nodes().OfType<XComment>())
                {
                    Console.WriteLine($"  <!--{comment.Value}-->");
                }
            }
        }

        /// <summary>
        /// Prints what changed about the creature since the last tick: its tasks, targets, health,
        /// and its shared record's group and food.
        /// </summary>
        private static void ReportChanges(EntityAlive creature, Dictionary<Entity, Dictionary<string, string>> seen)
        {
            var state = new Dictionary<string, string>
            {
                ["attack target"] = Name(creature.GetAttackTarget()),
                ["revenge target"] = Name(creature.GetRevengeTarget()),
                ["health"] = creature.IsDead() ? "0, dead" : creature.Health.ToString()
            };
            // Tasks are listed only while the creature is alive, so on death every task that was
            // running reports as ending.
            if (creature.IsAlive())
            {
                foreach (EAITaskEntry entry in creature.aiManager.targets.GetExecutingTasks().Concat(creature.aiManager.tasks.GetExecutingTasks()))
                {
                    // Keyed by class name, for example EAIFeedSG; a task that stops running leaves
                    // its key out, which reads as none below.
                    state[entry.action.GetType().Name] = "runs";
                }
            }

            // A creature with no shared record reports role None, alpha none and food 0 instead of
            // failing.
            SGAI.TryGetData(creature, out SGAI.EData data);
            state["role"] = (data?.Role ?? SGAI.GroupRole.None).ToString();
            state["alpha"] = Name(data?.MyAlpha);
            state["food"] = (data?.Food ?? 0).ToString();

            // The first call for a creature only stores the baseline and returns without printing.
            seen.TryGetValue(creature, out Dictionary<string, string> last);
            seen[creature] = state;
            if (last == null)
                return;

            // The union covers keys that appear or disappear between calls; a missing side reads
            // as none.
            foreach (string key in last.Keys.Union(state.Keys))
            {
                string was = last.GetValueOrDefault(key, "none");
                string now = state.GetValueOrDefault(key, "none");
                if (was == now)
                    continue;

                // Task keys print as starts or ends, for example ends EAIFeedSG; other keys print
                // old and new values, for example health: 100 -> 90.
                string change = key.StartsWith("EAI") ? (now == "runs" ? "starts " : "ends ") + key : $"{key}: {was} -> {now}";
                // Time.time is padded to six characters with two decimals, so tick 40 prints as [
                // 2.00s].
                Console.WriteLine($"[{Time.time,6:0.00}s] {Name(creature)} {change}");
            }
        }

        private static string Name(EntityAlive entity)
        {
            // Null prints as none; otherwise the entity name and id, for example wolf#3.
            return entity == null ? "none" : $"{entity.EntityName}#{entity.entityId}";
        }
    }
}
