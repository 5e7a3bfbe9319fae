using System.Linq;
using System.Xml.Linq;
using Singularity.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Singularity.Tests
{
    /// <summary>
    /// Sets a scene up the way the game does: the mod loaded through its IModApi class, entity
    /// classes as the config gives them, creatures whose tasks the stand-in's EAIManager builds
    /// from their task names, and a world to tick.
    /// </summary>
    public sealed class Scene
    {
        public readonly World World = new World();

        public Scene()
        {
            Game.LoadMod();
            UnityEngine.Random.InitState(1);
        }

        /// <summary>
        /// Each property is "Name=value", or "Name=value|key=value;key=value" with its data.
        /// </summary>
        public static EntityClass Class(string name, params string[] properties)
        {
            var element = new XElement("entity_class", new XAttribute("name", name));
            foreach (string property in properties)
            {
                string[] valueAndData = property.Split('|', 2);
                string[] nameAndValue = valueAndData[0].Split('=', 2);
                element.Add(new XElement("property", new XAttribute("name", nameAndValue[0]), new XAttribute("value", nameAndValue[1]),
                    valueAndData.Length > 1 ? new XAttribute("data", valueAndData[1]) : null));
            }

            return new EntityClass(element);
        }

        public EntityAlive Spawn(EntityClass entityClass, float x, float z)
        {
            return World.SpawnEntity(entityClass, x, z);
        }

        public void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                World.Tick();
            }
        }

        public static bool Runs<T>(EntityAlive creature)
        {
            return creature.aiManager.tasks.GetExecutingTasks().Concat(creature.aiManager.targets.GetExecutingTasks())
                .Any(entry => entry.action.GetType() == typeof(T));
        }
    }
}
