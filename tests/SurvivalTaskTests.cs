/*
 * Drives the survival AI tasks through whole scene ticks: block breaking, area wrecking, digestion
 * with healing, fleeing from entities or noise, retreating when hurt, and territorial patrols.
 * Each test builds its own Scene from classes given as property strings, where an AITask entry
 * names a task and the text after the bar holds semicolon-separated key=value parameters. Results
 * are read from entity state, SGAI records, navigator path goals and Scene.Runs, which tells
 * whether a task is running on an entity. Time runs at 20 ticks per second, and the threat figures
 * quoted below fit health times hand damage.
 */
using Singularity.EAI;
using UnityEngine;
using Xunit;

namespace Singularity.Tests
{
    public class SurvivalTaskTests
    {
        /// <summary>
        /// The class name carries damage and flags, so each combination gets its own class; with
        /// 100 health its threat is 100 times handDamage.
        /// </summary>
        private static EntityClass Zombie(int handDamage, string flags = "Zombie")
        {
            return Scene.Class("zombie" + handDamage + flags, "Class=EntityZombie", "Health=100", "HandDamage=" + handDamage, "EntityFlags=" + flags);
        }

        private static EntityClass Player()
        {
            return Scene.Class("player", "Class=EntityPlayer", "Health=100", "HandDamage=20", "EntityFlags=Player");
        }

        /// <summary>
        /// The prey has 80 health and 10 hand damage, a threat of 800, is Edible, and takes its
        /// fleeing parameters and panic speed from the arguments.
        /// </summary>
        private static EntityClass Prey(string fleeData, string moveSpeedPanic = "5")
        {
            return Scene.Class("prey", "Class=EntityAnimal", "Health=80", "HandDamage=10", "EntityFlags=Animal,Edible",
                "MoveSpeedPanic=" + moveSpeedPanic, "AITask-1=RunawayFromEntitySG|" + fleeData);
        }

        /// <summary>
        /// Creates a creature with only RunawayWhenHurtSG, configured by data, on an 80-health
        /// class.
        /// </summary>
        private static EntityClass Hurtable(string data)
        {
            return Scene.Class("hurtable", "Class=EntityAnimal", "Health=80", "MoveSpeedPanic=5", "AITask-1=RunawayWhenHurtSG|" + data);
        }

        private static void Hurt(EntityAlive creature, int damage)
        {
            creature.DamageEntity(new DamageSource(null), damage, false, 1f);
        }

        /// <summary>
        /// A point on the world surface, the height at which goals on the ground are expected.
        /// </summary>
        private static Vector3 Ground(float x, float z)
        {
            return new Vector3(x, World.SURFACE_Y, z);
        }

        [Fact]
        public void BreakBlockSGBreaksBlocksOnlyOnceItHasATargetTooStrongToEngage()
        {
            var scene = new Scene();
            EntityAlive zombie = scene.Spawn(Scene.Class("breaker", "Class=EntityZombie", "Health=80", "HandDamage=10", "AITask-1=BreakBlockSG"), 0, 0);
            EntityAlive player = scene.Spawn(Player(), 5, 0);
            // Food 50 counts as full here, as the digestion test with 50 shows, so hunger never
            // drives the breaking.
            SGAI.GetOrCreate(zombie).Eat(50);

            // With no attack target there is nothing to break towards.
            scene.Tick(5);
            Assert.False(zombie.IsBreakingBlocks);

            // The player's threat of 2000 exceeds the zombie's 800, so it is too strong to engage
            // and the zombie breaks blocks.
            zombie.SetAttackTarget(player, 1000);
            scene.Tick(15);
            Assert.True(zombie.IsBreakingBlocks);
        }

        /// <summary>
        /// A target it should engage (its threat 0 against the zombie's 800) stops the breaking
        /// unless hunger or rage allows it.
        /// </summary>
        [Theory]
        [InlineData(50, false, false)]
        [InlineData(0, false, true)]
        [InlineData(50, true, true)]
        public void BreakBlockSGBreaksForAWeakTargetOnlyWhenHungryOrEnraged(int food, bool enraged, bool breaks)
        {
            var scene = new Scene();
            EntityAlive zombie = scene.Spawn(Scene.Class("breaker", "Class=EntityZombie", "Health=80", "HandDamage=10", "AITask-1=BreakBlockSG"), 0, 0);
            // Zombie(0) has a threat of 0, so the breaker should engage it.
            EntityAlive weak = scene.Spawn(Zombie(0), 5, 0);
            SGAI.EData data = SGAI.GetOrCreate(zombie);
            // Rows: fed and calm leaves breaking off; an empty stomach turns it on; fed but
            // enraged turns it on too.
            data.Eat(food);
            if (enraged)
            {
                data.Rage(8f, false);
            }

            zombie.SetAttackTarget(weak, 1000);
            scene.Tick(5);

            Assert.Equal(breaks, zombie.IsBreakingBlocks);
        }

        [Fact]
        public void DestroyAreaSGWrecksOnlyWhileEnraged()
        {
            var scene = new Scene();
            EntityClass wrecker = Scene.Class("wrecker", "Class=EntityZombie", "AITask-1=DestroyAreaSG");
            EntityAlive enraged = scene.Spawn(wrecker, 0, 0);
            // The calm wrecker stands 20 m away, so the two creatures stay separate and only rage
            // decides which one wrecks.
            EntityAlive calm = scene.Spawn(wrecker, 20, 0);
            SGAI.GetOrCreate(enraged).Rage(8f, false);

            scene.Tick(5);

            Assert.True(Scene.Runs<EAIDestroyAreaSG>(enraged));
            Assert.False(Scene.Runs<EAIDestroyAreaSG>(calm));
        }

        [Fact]
        public void DigestSGDigestsAMealAfterTheDigestionTimeAndHeals()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Scene.Class("wolf", "Class=EntityEnemyAnimal", "Health=80", "AITask-1=DigestSG"), 0, 0);
            SGAI.EData data = SGAI.GetOrCreate(wolf);
            data.Eat(30);
            // 70 damage leaves health at 10.
            Hurt(wolf, 70);

            // At 2380 ticks the meal is still there; 40 ticks later, past 2400 ticks (two
            // minutes), it is digested and health has risen from 10 to 60.
            scene.Tick(2380);
            Assert.Equal(30, data.Food);

            scene.Tick(40);
            Assert.Equal(0, data.Food);
            Assert.Equal(60, wolf.Health);
        }

        /// <summary>
        /// 1.9 minutes truncates to 1, so the meal goes after one minute, not two.
        /// </summary>
        [Fact]
        public void DigestSGTakesHealAndTruncatedDigestDurationFromData()
        {
            var scene = new Scene();
            // heal=false turns healing off, and 1220 ticks passes the 1200 ticks of the truncated
            // one-minute duration.
            EntityAlive wolf = scene.Spawn(Scene.Class("wolf", "Class=EntityEnemyAnimal", "Health=80", "AITask-1=DigestSG|heal=false;digestDuration=1.9"), 0, 0);
            SGAI.EData data = SGAI.GetOrCreate(wolf);
            data.Eat(30);
            Hurt(wolf, 70);

            scene.Tick(1220);

            Assert.Equal(0, data.Food);
            Assert.Equal(10, wolf.Health);
        }

        /// <summary>
        /// A full creature never starts digesting; a hungry one with an empty stomach has nothing
        /// to digest.
        /// </summary>
        [Theory]
        [InlineData(50, false)]
        [InlineData(0, true)]
        public void DigestSGNeverHealsWithoutAMealToDigest(int food, bool digesting)
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Scene.Class("wolf", "Class=EntityEnemyAnimal", "Health=80", "AITask-1=DigestSG"), 0, 0);
            SGAI.EData data = SGAI.GetOrCreate(wolf);
            // With 50 food the task never starts; with 0 it runs but finds nothing to digest, and
            // health stays at 10 either way.
            data.Eat(food);
            Hurt(wolf, 70);

            scene.Tick(2420);

            Assert.Equal(digesting, Scene.Runs<EAIDigestSG>(wolf));
            Assert.Equal(food, data.Food);
            Assert.Equal(10, wolf.Health);
        }

        /// <summary>
        /// At 5 m/s it is 30 m clear near tick 140; the default 38 would keep it fleeing past 160.
        /// </summary>
        [Fact]
        public void RunawayFromEntitySGFleesAStrongerZombieUntilSafeDistance()
        {
            var scene = new Scene();
            EntityAlive prey = scene.Spawn(Prey("flags=Zombie;safeDistance=30"), 0, 0);
            // The zombie's threat of 2000 exceeds the prey's 800, and it stands only 10 m away.
            EntityAlive zombie = scene.Spawn(Zombie(20), 10, 0);

            scene.Tick(5);
            Assert.True(Scene.Runs<EAIRunawayFromEntitySG>(prey));

            // After 165 ticks in total the prey has stopped and is at least 30 m clear.
            scene.Tick(160);
            Assert.False(Scene.Runs<EAIRunawayFromEntitySG>(prey));
            Assert.True(prey.GetDistance(zombie) >= 30f);
        }

        /// <summary>
        /// The prey's threat is 800; a zombie with HandDamage 20 has 2000, one with 0 has 0.
        /// </summary>
        [Theory]
        [InlineData("flags=Zombie", "Zombie", 0, false, false)]
        [InlineData("flags=Animal", "Animal", 0, false, false)]
        [InlineData("flags=Player;forced=EntityZombie", "Zombie", 0, false, true)]
        [InlineData("flags=Zombie;safeFlags=Edible", "Zombie,Edible", 20, false, false)]
        [InlineData("flags=Zombie", "Zombie", 20, true, false)]
        [InlineData("flags=Corpse", "Zombie", 20, false, false)]
        [InlineData("flags=Corpse", "Zombie", 20, true, true)]
        [InlineData("flags=Zombie,Corpse", "Zombie", 20, true, true)]
        public void RunawayFromEntitySGFleesByFlagsForcedTypesAndCorpses(string data, string zombieFlags, int handDamage, bool dead, bool flees)
        {
            var scene = new Scene();
            EntityAlive prey = scene.Spawn(Prey(data), 0, 0);
            // Rows: a zero-damage zombie is weaker and not fled; forced=EntityZombie flees that
            // class even at threat 0; an Edible zombie is exempt under safeFlags; a dead zombie is
            // not fled under Zombie; a Corpse entry flees only a dead zombie.
            EntityAlive zombie = scene.Spawn(Zombie(handDamage, zombieFlags), 10, 0);
            if (dead)
            {
                Hurt(zombie, 1000);
            }

            scene.Tick(5);

            Assert.Equal(flees, Scene.Runs<EAIRunawayFromEntitySG>(prey));
        }

        [Theory]
        [InlineData(60f, true)]
        [InlineData(40f, false)]
        public void RunawayFromEntitySGIsStartledIntoFleeingOnlyByALoudNoise(float volume, bool flees)
        {
            var scene = new Scene();
            EntityAlive prey = scene.Spawn(Prey("flags=Zombie"), 0, 0);
            var player = (EntityPlayer)scene.Spawn(Player(), 20, 0);
            // The noise fields are set directly; 60 is at least the startle threshold of 50 and 40
            // is below it, so only the loud noise startles and starts fleeing.
            prey.noisePlayer = player;
            prey.noisePlayerVolume = volume;

            scene.Tick(5);

            Assert.Equal(flees, Scene.Runs<EAIRunawayFromEntitySG>(prey));
            Assert.Equal(flees, SGAI.GetOrCreate(prey).IsStartled);
        }

        /// <summary>
        /// The unseen player is heard 35 m away, too quiet to startle: within hearDistance, which
        /// defaults to safeDistance.
        /// </summary>
        [Theory]
        [InlineData("flags=Player;safeDistance=30", false)]
        [InlineData("flags=Player;safeDistance=40", true)]
        [InlineData("flags=Player;safeDistance=30;hearDistance=40", true)]
        public void RunawayFromEntitySGFleesAHeardPlayerWithinHearDistance(string data, bool flees)
        {
            var scene = new Scene();
            EntityAlive prey = scene.Spawn(Prey(data), 0, 0);
            // At 35 m and volume 20 the player cannot startle, so it is fled only when the hear
            // distance, or safeDistance in its absence, reaches 35.
            var player = (EntityPlayer)scene.Spawn(Player(), 35, 0);
            prey.noisePlayer = player;
            prey.noisePlayerVolume = 20f;

            scene.Tick(5);

            Assert.Equal(flees, Scene.Runs<EAIRunawayFromEntitySG>(prey));
        }

        /// <summary>
        /// With no panic speed the prey never moves, so each 1 s window counts as stuck; it keeps
        /// fleeing through four repaths, then may rage, and a rage ends the fleeing.
        /// </summary>
        [Fact]
        public void RunawayFromEntitySGStuckPastItsRepathsRagesAndStopsFleeing()
        {
            var scene = new Scene();
            // A panic speed of "0" keeps the prey in place, so every stuck check fails.
            EntityAlive prey = scene.Spawn(Prey("flags=Zombie", "0"), 0, 0);
            scene.Spawn(Zombie(20), 10, 0);
            SGAI.EData data = SGAI.GetOrCreate(prey);

            // 95 ticks stays short of five 1 s windows, so through four repaths it keeps fleeing
            // and stays calm.
            for (int i = 0; i < 95; i++)
            {
                scene.Tick(1);
                Assert.True(Scene.Runs<EAIRunawayFromEntitySG>(prey) && !data.IsEnraged);
            }

            // The rage is left to chance, so up to 1000 more ticks are allowed for it.
            for (int i = 0; i < 1000 && !data.IsEnraged; i++)
            {
                scene.Tick(1);
            }

            Assert.True(data.IsEnraged);
            // Once enraged, the prey stops fleeing within 100 ticks.
            scene.Tick(100);
            Assert.False(Scene.Runs<EAIRunawayFromEntitySG>(prey));
        }

        [Fact]
        public void RunawayWhenHurtSGRetreatsToItsSafePlaceWhenHurtBelowHealthPer()
        {
            var scene = new Scene();
            EntityAlive deer = scene.Spawn(Hurtable("healthPer=0.5"), 0, 0);
            // The first ticks record the spawn point at the origin as a safe place before the deer
            // is moved 40 m away.
            scene.Tick(5);
            deer.position = Ground(40, 0);

            // 30 damage leaves 50 of 80 health, 0.625, above healthPer 0.5; 20 more leave 30 of
            // 80, 0.375, below it.
            Hurt(deer, 30);
            scene.Tick(5);
            Assert.False(Scene.Runs<EAIRunawayWhenHurtSG>(deer));

            Hurt(deer, 20);
            scene.Tick(5);
            Assert.True(Scene.Runs<EAIRunawayWhenHurtSG>(deer));

            // Within 200 ticks the deer reaches less than 4 m from the recorded place and the
            // retreat ends.
            scene.Tick(200);
            Assert.False(Scene.Runs<EAIRunawayWhenHurtSG>(deer));
            Assert.True(Vector3.Distance(deer.position, Ground(0, 0)) < 4f);
        }

        /// <summary>
        /// Places are recorded at 0 and then at 40; hurt at 45, the newest is 5 away.
        /// </summary>
        [Theory]
        [InlineData("healthPer=0.5;minSafeDistance=10", 0f)]
        [InlineData("healthPer=0.5;minSafeDistance=4.5", 40f)]
        public void RunawayWhenHurtSGUsesThePreviousPlaceWhenTheNewestIsTooNear(string data, float goalX)
        {
            var scene = new Scene();
            EntityAlive deer = scene.Spawn(Hurtable(data), 0, 0);
            scene.Tick(5);
            deer.position = Ground(40, 0);
            // After 220 more ticks the place at 40 has been recorded too, then the deer moves to
            // 45, 5 m from it.
            scene.Tick(220);
            deer.position = Ground(45, 0);

            Hurt(deer, 50);
            scene.Tick(5);

            // A minSafeDistance of 10 rejects the newest place at 5 m and falls back to the
            // origin; 4.5 accepts 40.
            Assert.True(Scene.Runs<EAIRunawayWhenHurtSG>(deer));
            Assert.Equal(goalX, deer.navigator.getPath().goal.x);
        }

        /// <summary>
        /// A place 0.5 above the surface has ground below it; one 1.5 above has air in both blocks,
        /// so a random ground point replaces it (seed 2 puts the first one 8 m away, past the 4 m
        /// at which a retreat is dropped).
        /// </summary>
        [Theory]
        [InlineData(0.5f, true)]
        [InlineData(1.5f, false)]
        public void RunawayWhenHurtSGRetreatsOnlyToAPlaceOverGround(float height, bool toRecordedPlace)
        {
            var scene = new Scene();
            EntityAlive deer = scene.Spawn(Hurtable("healthPer=0.5"), 0, 0);
            // The height decides whether the recorded place has ground beneath it.
            deer.position = new Vector3(0, World.SURFACE_Y + height, 0);
            scene.Tick(5);
            deer.position = Ground(10, 0);
            // Seeding Unity's random generator makes the fallback ground point the same on every
            // run.
            UnityEngine.Random.InitState(2);

            Hurt(deer, 50);
            scene.Tick(5);

            Assert.True(Scene.Runs<EAIRunawayWhenHurtSG>(deer));
            Vector3 goal = deer.navigator.getPath().goal;
            Assert.Equal(toRecordedPlace, goal.x == 0f && goal.z == 0f);
            // A fallback point always lies on the surface, while a recorded place keeps its own
            // height.
            Assert.Equal(toRecordedPlace ? World.SURFACE_Y + height : World.SURFACE_Y, goal.y);
        }

        /// <summary>
        /// A cooldown that never passes leaves nothing recorded, so it runs to a ground point within
        /// 20 m (8 m for seed 2).
        /// </summary>
        [Fact]
        public void RunawayWhenHurtSGWithNoSafePlaceRetreatsToANearbyGroundPoint()
        {
            var scene = new Scene();
            // The cooldown never passes within the test, so no safe place is ever recorded.
            EntityAlive deer = scene.Spawn(Hurtable("healthPer=0.5;updateCooldown=1000000"), 0, 0);
            scene.Tick(5);
            UnityEngine.Random.InitState(2);

            Hurt(deer, 50);
            scene.Tick(5);

            Assert.True(Scene.Runs<EAIRunawayWhenHurtSG>(deer));
            Vector3 goal = deer.navigator.getPath().goal;
            Assert.Equal(World.SURFACE_Y, goal.y);
            // The fallback point is on the surface, more than 4 m away and no farther than 20 m.
            Assert.InRange(Vector3.Distance(goal, Ground(0, 0)), 4f, 20f);
        }

        [Fact]
        public void TerritorialSGPatrolsForLonersAndAlphasButNotFollowers()
        {
            var scene = new Scene();
            // chance=1 always groups the two pack creatures, while the loner at x=30 runs only
            // TerritorialSG.
            EntityClass pack = Scene.Class("pack", "Class=EntityEnemyAnimal", "AITask-1=GroupUpSG|chance=1", "AITask-2=TerritorialSG");
            EntityAlive alpha = scene.Spawn(pack, 0, 0);
            EntityAlive follower = scene.Spawn(pack, 3, 0);
            EntityAlive loner = scene.Spawn(Scene.Class("loner", "Class=EntityEnemyAnimal", "AITask-1=TerritorialSG"), 30, 0);

            // After 100 ticks the follower still stands at its spawn point, while the alpha and
            // the loner have both moved away from theirs.
            scene.Tick(100);

            Assert.Equal(SGAI.GroupRole.Follower, SGAI.GetOrCreate(follower).Role);
            Assert.Equal(Ground(3, 0), follower.position);
            Assert.NotEqual(Ground(0, 0), alpha.position);
            Assert.NotEqual(Ground(30, 0), loner.position);
        }
    }
}
