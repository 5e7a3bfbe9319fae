/*
 * Drives the SG tasks through a Scene. Each test builds classes from property strings, where
 * AITask-n and AITarget-n name a task with its data after a bar. It then spawns creatures at x and
 * z on flat ground, ticks, and asserts on positions, health, targets, shared SGAI records and
 * which tasks run. A tick is 0.05 s, so 20 make a second and a speed of 2 covers 0.1 per tick.
 */
using System.Collections.Generic;
using System.Linq;
using Singularity.EAI;
using Xunit;

namespace Singularity.Tests
{
    /// <summary>
    /// Threats (Health × HandDamage): a wolf 1000, a deer 100 unless its hand damage is raised.
    /// </summary>
    public class PackTaskTests
    {
        /// <summary>
        /// Every wolf is an EntityEnemyAnimal flagged Animal but not Edible. Extra properties are
        /// appended after the base stats, which is how each test adds its tasks or a SeeDistance.
        /// </summary>
        private static EntityClass Wolf(params string[] properties)
        {
            string[] stats = { "Class=EntityEnemyAnimal", "EntityFlags=Animal", "Health=100", "HandDamage=10", "MoveSpeed=2", "MoveSpeedAggro=4" };
            return Scene.Class("wolf", stats.Concat(properties).ToArray());
        }

        /// <summary>
        /// Defaults to an Edible animal of health 100, so its threat is 100 × handDamage: hand
        /// damage 1 gives a deer 100, and health 1000 with damage 50 gives a bear 50000.
        /// </summary>
        private static EntityClass Creature(string type, int handDamage, string flags = "Animal,Edible", int health = 100)
        {
            return Scene.Class(type, "Class=" + type, "EntityFlags=" + flags, "Health=" + health, "HandDamage=" + handDamage);
        }

        /// <summary>
        /// Deals damage equal to the current health so Health lands on exactly 0; the null attacker
        /// sets no revenge or damaged target. The corpse stays loaded for 60 s of ticks before it
        /// counts as marked for unload.
        /// </summary>
        private static EntityAlive Corpse(Scene scene, EntityClass cls, float x, float z)
        {
            EntityAlive corpse = scene.Spawn(cls, x, z);
            corpse.DamageEntity(new DamageSource(null), corpse.Health, false, 1f);
            return corpse;
        }

        [Fact]
        public void ApproachAndAttackTargetSGChasesAndHitsItsAttackTarget()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITask-1=ApproachAndAttackTargetSG"), 0, 0);
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), 8, 0);
            // The deer is 8 away and the hand reaches 1.5, so the wolf must close about 6.5 within
            // 100 ticks (5 s); deer Health below 100 shows that at least one swing landed.
            wolf.SetAttackTarget(deer, 1000);

            scene.Tick(100);

            Assert.True(wolf.GetDistance(deer) < 1.5f);
            Assert.True(deer.Health < 100);
        }

        [Fact]
        public void ApproachAndAttackTargetSGPackmateAdoptsTheSharedTarget()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=ApproachAndAttackTargetSG");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            EntityAlive follower = scene.Spawn(wolf, 3, 0);
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), 20, 0);
            // One tick lets GroupUpSG form the pack first; only the alpha's target is set by hand,
            // so the follower must get the same target through the pack.
            scene.Tick(1);

            alpha.SetAttackTarget(deer, 1000);
            scene.Tick(10);

            Assert.Same(deer, follower.GetAttackTarget());
            Assert.True(Scene.Runs<EAIApproachAndAttackTargetSG>(follower));
        }

        /// <summary>
        /// The deer stays beyond the wolf's see distance of 5. Grouped (the alpha of a group of
        /// one), chaseTimeMax is set far above the group's 10 s so only the group's limit can end
        /// the chase.
        /// </summary>
        [Theory]
        [InlineData("chance=0", "chaseTimeMax=3", 3)]
        [InlineData("chance=1", "chaseTimeMax=30", 10)]
        public void ApproachAndAttackTargetSGGivesUpAnUnsensedTargetAfterItsLimit(string groupData, string data, int seconds)
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("SeeDistance=5", "MoveSpeedAggro=0.5", "AITask-1=GroupUpSG|" + groupData,
                "AITask-2=ApproachAndAttackTargetSG|" + data), 0, 0);
            // At 40 away with an aggro speed of 0.5 (0.025 per tick), the wolf stays far beyond
            // its see distance of 5 for the whole test, so the target is never sensed.
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), 40, 0);
            scene.Tick(1);
            wolf.SetAttackTarget(deer, 10000);

            // Checks half a second before the limit that the chase still runs, and half a second
            // after that it has ended: 50 then 20 more ticks for 3 s, and 190 then 20 for 10 s.
            scene.Tick(seconds * 20 - 10);
            Assert.True(Scene.Runs<EAIApproachAndAttackTargetSG>(wolf));
            scene.Tick(20);
            Assert.False(Scene.Runs<EAIApproachAndAttackTargetSG>(wolf));
            // Giving up also clears the attack target, though its hold of 10000 ticks would have
            // lasted far longer.
            Assert.Null(wolf.GetAttackTarget());
        }

        [Fact]
        public void ApproachAndAttackTargetSGWaitsOutAStartle()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITask-1=ApproachAndAttackTargetSG"), 0, 0);
            // At 1 away the deer is already within hand range, so any delay comes from the
            // startle, not from walking.
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), 1, 0);
            SGAI.GetOrCreate(wolf).TryStartle(100f);
            wolf.SetAttackTarget(deer, 1000);

            // 50 ticks is 2.5 s, during which the task must not run and the deer must stay
            // untouched; within 30 more ticks (1.5 s) the deer must have been hit.
            scene.Tick(50);
            Assert.False(Scene.Runs<EAIApproachAndAttackTargetSG>(wolf));
            Assert.Equal(100, deer.Health);
            scene.Tick(30);
            Assert.True(deer.Health < 100);
        }

        [Fact]
        public void FeedSGWalksToACorpseAndGainsItsBitesOnAlternateIntervals()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITask-1=FeedSG"), 0, 0);
            // The corpse lies 6 away, so the wolf walks first; the hold of 10000 ticks keeps the
            // corpse as the attack target through the whole 300-tick loop.
            EntityAlive deer = Corpse(scene, Creature("EntityAnimal", 1), 6, 0);
            wolf.SetAttackTarget(deer, 10000);
            SGAI.EData data = SGAI.GetOrCreate(wolf);

            var bites = new List<int>();
            // Food is sampled around each single tick so every change is caught on the tick it
            // happens, and each change must be one bite of exactly 10.
            for (int tick = 0; tick < 300; tick++)
            {
                int food = data.Food;
                scene.Tick(1);
                if (data.Food != food)
                {
                    Assert.Equal(food + 10, data.Food);
                    bites.Add(tick);
                }
            }

            Assert.True(wolf.GetDistance(deer) < 1.6f);
            Assert.True(bites.Count >= 3);
            for (int i = 1; i < bites.Count; i++)
            {
                // Gaps between bites must be 50 to 70 ticks, that is 2.5 to 3.5 s; at least three
                // bites in 300 ticks leaves at least two gaps to check.
                Assert.InRange(bites[i] - bites[i - 1], 50, 70);
            }
        }

        [Fact]
        public void FeedSGNeverEatsAPackmate()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=FeedSG");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            EntityAlive follower = scene.Spawn(wolf, 1, 0);
            scene.Tick(1);
            // The follower is killed only after grouping, so it is a packmate's corpse; 100 damage
            // equals a wolf's full health.
            follower.DamageEntity(new DamageSource(null), 100, false, 1f);
            alpha.SetAttackTarget(follower, 1000);

            scene.Tick(200);

            Assert.Equal(0, SGAI.GetOrCreate(alpha).Food);
        }

        [Fact]
        public void FeedSGStopsEatingToDefendItself()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITask-1=FeedSG"), 0, 0);
            EntityAlive deer = Corpse(scene, Creature("EntityAnimal", 1), 1, 0);
            // A bear of health 1000 flagged Animal only, not Edible.
            EntityAlive bear = scene.Spawn(Creature("EntityAnimal", 50, "Animal", 1000), 5, 0);
            wolf.SetAttackTarget(deer, 10000);
            scene.Tick(10);
            // Ten ticks with the corpse 1 away are enough for eating to have begun.
            Assert.True(wolf.IsEating);

            // A hit with the bear as attacker makes the bear the wolf's revenge target; within two
            // ticks FeedSG must stop and IsEating must be cleared.
            wolf.DamageEntity(new DamageSource(bear), 5, false, 1f);
            scene.Tick(2);

            Assert.False(Scene.Runs<EAIFeedSG>(wolf));
            Assert.False(wolf.IsEating);
        }

        [Fact]
        public void FollowAlphaSGWalksAFarFollowerIntoTheStopRadius()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=FollowAlphaSG");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            // The follower starts 15 from the alpha, twice the 7.5 stop radius.
            EntityAlive follower = scene.Spawn(wolf, 15, 0);

            scene.Tick(20);
            // While the follower is still beyond 7.5, FollowAlphaSG must be running on every tick;
            // the 200-tick cap ends the loop if it never arrives.
            for (int i = 0; i < 200 && follower.GetDistance(alpha) > 7.5f; i++)
            {
                Assert.True(Scene.Runs<EAIFollowAlphaSG>(follower));
                scene.Tick(1);
            }
            // Another 200 ticks confirm that it stays inside the radius and that the task has
            // stopped.
            scene.Tick(200);

            Assert.True(follower.GetDistance(alpha) <= 7.5f);
            Assert.False(Scene.Runs<EAIFollowAlphaSG>(follower));
        }

        [Fact]
        public void FollowAlphaSGPausesWhileThePackHasALivingSharedTarget()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=FollowAlphaSG");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            EntityAlive follower = scene.Spawn(wolf, 15, 0);
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), 0, 40);
            scene.Tick(1);
            // The shared target is set by hand on the alpha's group record after one tick of
            // grouping.
            SGAI.GetOrCreate(alpha).Group.SharedTarget = deer;
            float distance = follower.GetDistance(alpha);

            scene.Tick(100);
            // Exact equality means the follower has not moved at all; the alpha has no move task
            // and stays still too.
            Assert.Equal(distance, follower.GetDistance(alpha));

            // Killing the deer leaves the shared target dead; at a speed of 2, 100 ticks cover up
            // to 10, enough to bring 15 down to 7.5.
            deer.DamageEntity(new DamageSource(null), 100, false, 1f);
            scene.Tick(100);
            Assert.True(follower.GetDistance(alpha) <= 7.5f);
        }

        [Fact]
        public void GroupUpSGFormsPacksUpToGroupSize()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1;groupSize=3");
            EntityAlive[] wolves = Enumerable.Range(0, 4).Select(i => scene.Spawn(wolf, i * 2, 0)).ToArray();

            scene.Tick(1);

            SGAI.EData first = SGAI.GetOrCreate(wolves[0]);
            // Wolves stand at x 0, 2, 4 and 6. A groupSize of 3 counts the alpha, so the first
            // three form one pack and wolves[3], left over, becomes an alpha itself.
            Assert.Equal(SGAI.GroupRole.Alpha, first.Role);
            Assert.Equal(wolves.Take(3), first.Group.Members);
            Assert.Same(wolves[0], SGAI.GetOrCreate(wolves[2]).MyAlpha);
            Assert.Equal(SGAI.GroupRole.Alpha, SGAI.GetOrCreate(wolves[3]).Role);
        }

        /// <summary>
        /// Packs of two form as 0-1, 2-3 and 4 alone; with 0 and 2 dead, 1 joins 4 and 3 is left to
        /// found its own.
        /// </summary>
        [Fact]
        public void GroupUpSGFollowerOfADeadAlphaJoinsAnotherOrFoundsItsOwn()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1;groupSize=2");
            EntityAlive[] wolves = Enumerable.Range(0, 5).Select(i => scene.Spawn(wolf, i * 2, 0)).ToArray();
            scene.Tick(1);

            wolves[0].DamageEntity(new DamageSource(null), 100, false, 1f);
            wolves[2].DamageEntity(new DamageSource(null), 100, false, 1f);
            // 170 ticks, or 8.5 s, give the orphaned followers time to regroup.
            scene.Tick(170);

            Assert.Same(wolves[4], SGAI.GetOrCreate(wolves[1]).MyAlpha);
            Assert.Equal(SGAI.GroupRole.Alpha, SGAI.GetOrCreate(wolves[3]).Role);
            Assert.Equal(new[] { wolves[3] }, SGAI.GetOrCreate(wolves[3]).Group.Members);
        }

        /// <summary>
        /// A groupSize of 0 and a missing groupSize both put all seven spawned wolves in the first
        /// pack, while a groupSize of 1 leaves the alpha alone.
        /// </summary>
        [Theory]
        [InlineData("chance=1;groupSize=5", 5)]
        [InlineData("chance=1;groupSize=1", 1)]
        [InlineData("chance=1;groupSize=0", 7)]
        [InlineData("chance=1", 7)]
        public void GroupUpSGGroupSizeCountsTheAlpha(string data, int firstPackSize)
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|" + data);
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            for (int i = 1; i < 7; i++)
            {
                scene.Spawn(wolf, i, 0);
            }

            scene.Tick(1);

            Assert.Equal(firstPackSize, SGAI.GetOrCreate(alpha).Group.Members.Count);
        }

        [Fact]
        public void SetTargetSGTargetsTheNearestLivingPreyOverACorpse()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITarget-1=SetTargetSG"), 0, 0);
            EntityClass deer = Creature("EntityAnimal", 1);
            // A corpse at 3, a living deer 20 away at z 20, and another 10 away at x -10: the
            // nearer living deer must win even though the corpse is nearest of all.
            Corpse(scene, deer, 3, 0);
            scene.Spawn(deer, 0, 20);
            EntityAlive near = scene.Spawn(deer, -10, 0);

            scene.Tick(2);

            Assert.Same(near, wolf.GetAttackTarget());
        }

        /// <summary>
        /// A pack of two (confidence 2000) whose packmate is moved far off, so only the hunter sees
        /// the candidates: a bear targeting the hunter (threat 50000), a zombie targeting the
        /// hunter (500), a raider targeting the packmate (500) and a deer (100). The higher
        /// priority stands at 30, the lower at 10; the bear, a threat not to engage, wins with no
        /// target set.
        /// </summary>
        [Theory]
        [InlineData("bear", "zombie", false)]
        [InlineData("zombie", "raider", true)]
        [InlineData("raider", "deer", true)]
        public void SetTargetSGPrefersTheHigherPriorityOverTheNearer(string farKind, string nearKind, bool targetsFar)
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITarget-1=SetTargetSG", "AITask-1=GroupUpSG|chance=1");
            EntityAlive hunter = scene.Spawn(wolf, 0, 0);
            EntityAlive packmate = scene.Spawn(wolf, 2, 0);
            // The tick lets the pair group up; moving the packmate to x -200 afterwards puts it
            // far from every candidate.
            scene.Tick(1);
            packmate.position.x = -200;

            // The far candidate stands at x 30 and the near one at 10, so each row weighs priority
            // against distance.
            EntityAlive far = Candidate(scene, farKind, 30, hunter, packmate);
            Candidate(scene, nearKind, 10, hunter, packmate);
            scene.Tick(5);

            Assert.Same(targetsFar ? far : null, hunter.GetAttackTarget());
            // A raider that targets a packmate must also become the group's shared target.
            if (farKind == "raider")
            {
                Assert.Same(far, SGAI.GetOrCreate(hunter).Group.SharedTarget);
            }
        }

        private static EntityAlive Candidate(Scene scene, string kind, float x, EntityAlive hunter, EntityAlive packmate)
        {
            // The bear's threat is 50000 and the deer's 100; zombie and raider are both
            // EntityZombie classes of threat 500, told apart only by whom they target.
            EntityAlive candidate = scene.Spawn(kind == "bear" ? Creature("EntityAnimal", 50, "Animal", 1000)
                : kind == "deer" ? Creature("EntityAnimal", 1) : Creature("EntityZombie", 5, "Zombie"), x, 0);
            if (kind != "deer")
            {
                // Bear and zombie target the hunter, the raider targets the packmate, and the deer
                // targets no one.
                candidate.SetAttackTarget(kind == "raider" ? packmate : hunter, 1000);
            }

            return candidate;
        }

        /// <summary>
        /// In the class data, the last number after each type acts as its notice range: a deer at 8
        /// is noticed with range 10 and one at 15 is not. A Bogus type's range of 30 does not widen
        /// it, and a list naming only EntityZombie ignores the deer.
        /// </summary>
        [Theory]
        [InlineData("class=EntityAnimal,0,10", 8, true)]
        [InlineData("class=EntityAnimal,0,10", 15, false)]
        [InlineData("class=Bogus,0,30,EntityAnimal,0,10", 15, false)]
        [InlineData("class=EntityZombie,0,30", 8, false)]
        public void SetTargetSGClassDataNamesTheLivingTypesAndTheirNoticeRange(string data, float distance, bool targets)
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITarget-1=SetTargetSG|" + data), 0, 0);
            EntityAlive deer = scene.Spawn(Creature("EntityAnimal", 1), distance, 0);

            scene.Tick(2);

            Assert.Equal(targets, wolf.GetAttackTarget() == deer);
        }

        [Theory]
        [InlineData("EntityEnemyAnimal", "", "EntityEnemyAnimal", "Animal,Edible", false)]
        [InlineData("EntityEnemyAnimal", "cannibalismChance=1", "EntityEnemyAnimal", "Animal,Edible", true)]
        [InlineData("EntityZombie", "", "EntityAnimal", "Animal,Edible", false)]
        [InlineData("EntityZombie", "", "EntityPlayer", "Player,Edible", true)]
        [InlineData("EntityEnemyAnimal", "", "EntityAnimal", "Animal", false)]
        [InlineData("EntityEnemyAnimal", "class=EntityAnimal;corpseFlags=None", "EntityAnimal", "Animal", true)]
        [InlineData("EntityEnemyAnimal", "", "EntityAnimal", "Animal,Edible", false, 50)]
        [InlineData("EntityEnemyAnimal", "class=EntityPlayer;corpseClass=EntityAnimal", "EntityAnimal", "Animal,Edible", true)]
        public void SetTargetSGCorpseRules(string eaterType, string data, string corpseType, string corpseFlags, bool eats, int food = 0)
        {
            var scene = new Scene();
            EntityClass eater = Scene.Class("eater", "Class=" + eaterType, "EntityFlags=Animal", "Health=100", "HandDamage=10",
                "AITarget-1=SetTargetSG|" + data);
            EntityAlive creature = scene.Spawn(eater, 0, 0);
            // Eat starts the eater at the given food; only the row with 50 starts fed.
            SGAI.GetOrCreate(creature).Eat(food);
            // The corpse lies 5 from the eater.
            EntityAlive corpse = Corpse(scene, Creature(corpseType, 1, corpseFlags), 5, 0);

            scene.Tick(2);

            Assert.Equal(eats, creature.GetAttackTarget() == corpse);
        }

        [Fact]
        public void TrackPreySGWalksToTheNearestPreyAndStopsWithinStopDistance()
        {
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf("AITask-1=TrackPreySG|class=EntityAnimal;stopDistance=3"), 0, 0);
            EntityClass deer = Creature("EntityAnimal", 1);
            EntityAlive near = scene.Spawn(deer, 0, 20);
            // The prey at z 20 is nearer than the one at x -30, and stopDistance 3 must leave the
            // wolf between 2.5 and 3 from it after 300 ticks.
            scene.Spawn(deer, -30, 0);

            scene.Tick(300);

            Assert.InRange(wolf.GetDistance(near), 2.5f, 3f);
            Assert.False(Scene.Runs<EAITrackPreySG>(wolf));
        }

        /// <summary>
        /// The loner wolf's confidence is 1000; a player prey's threat is 500, lowered by light
        /// (1 - light / 200) only with useLightModifier.
        /// </summary>
        [Theory]
        [InlineData("EntityAnimal", 20, 0f, false, false)]
        [InlineData("EntityPlayer", 5, 50f, true, true)]
        [InlineData("EntityPlayer", 5, 150f, true, false)]
        [InlineData("EntityPlayer", 5, 150f, false, true)]
        public void TrackPreySGGoesOnlyWhileConfidenceBeatsThreat(string preyType, int preyDamage, float light, bool useLight, bool tracks)
        {
            // An animal with hand damage 20 has a threat of 2000, above the loner's 1000. For the
            // player, the same light of 150 stops tracking only with useLightModifier on, while
            // light 50 with the modifier on still tracks.
            var scene = new Scene();
            EntityAlive wolf = scene.Spawn(Wolf($"AITask-1=TrackPreySG|class={preyType};useLightModifier={useLight}"), 0, 0);
            EntityAlive prey = scene.Spawn(Creature(preyType, preyDamage), 20, 0);
            if (prey is EntityPlayer player)
            {
                player.Stealth.lightLevel = light;
            }

            scene.Tick(40);

            // After 40 ticks (2 s), a wolf that tracks has moved past x 1 toward prey at 20; one
            // that does not stays at 0.
            Assert.Equal(tracks, wolf.position.x > 1f);
        }

        /// <summary>
        /// The deer's threat of 1500 beats one wolf but not the pack of two.
        /// </summary>
        [Fact]
        public void TrackPreySGInAPackOnlyTheAlphaTracksOnThePacksConfidence()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=TrackPreySG|class=EntityAnimal");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            EntityAlive follower = scene.Spawn(wolf, 0, 2);
            scene.Spawn(Creature("EntityAnimal", 15), 20, 0);

            scene.Tick(40);

            Assert.True(alpha.position.x > 1f);
            // The follower must still stand exactly at x 0, so it neither tracked the deer nor
            // moved after it.
            Assert.Equal(0f, follower.position.x);
        }

        [Fact]
        public void TrackPreySGAlphaPassesOverItsOwnPackmates()
        {
            var scene = new Scene();
            EntityClass wolf = Wolf("AITask-1=GroupUpSG|chance=1", "AITask-2=TrackPreySG|class=EntityEnemyAnimal");
            EntityAlive alpha = scene.Spawn(wolf, 0, 0);
            // This packmate at z 5 is itself an EntityEnemyAnimal and nearer than the prey at x
            // -20; movement toward negative x shows the alpha chose the prey.
            scene.Spawn(wolf, 0, 5);
            scene.Spawn(Creature("EntityEnemyAnimal", 1), -20, 0);

            scene.Tick(40);

            Assert.True(alpha.position.x < -1f);
        }
    }
}
