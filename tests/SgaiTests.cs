/*
 * Exercises the per-creature SGAI records: creating and finding them, forming groups around
 * alphas, per-frame detection and shared-target expiry, hunger and digestion, startle and rage
 * timers, and threat-based engagement. Every test builds creatures in its own Scene through small
 * helpers that make animal classes, spawn records at chosen x/z positions and start alphas with a
 * given slot count, then advances time with Scene.Tick. The asserted timings put one second at 20
 * ticks, so 190 ticks is 9.5 s and 1210 ticks just passes a minute. The last test reaches the same
 * group logic through configured AI tasks instead of direct calls.
 */
using Singularity.EAI;
using Xunit;

namespace Singularity.Tests
{
    public class SgaiTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh scene and
        /// no spawned creature carries over between tests.
        /// </summary>
        private readonly Scene _scene = new Scene();
        /// <summary>
        /// Default class for most creatures: an enemy animal with 100 health and 15 hand damage.
        /// </summary>
        private readonly EntityClass _wolf = Animal("Wolf");

        /// <summary>
        /// The extra entries in more are spread after the fixed ones, so callers can add sight,
        /// targeting and AI task properties to the same class.
        /// </summary>
        private static EntityClass Animal(string name, int health = 100, int damage = 15, params string[] more)
        {
            return Scene.Class(name, ["Class=EntityEnemyAnimal", $"Health={health}", $"HandDamage={damage}", "EntityFlags=Animal", .. more]);
        }

        /// <summary>
        /// Spawns a creature of the wolf class unless cls is given, and returns its record, created
        /// on first use.
        /// </summary>
        private SGAI.EData Data(float x, float z, EntityClass cls = null)
        {
            return SGAI.GetOrCreate(_scene.Spawn(cls ?? _wolf, x, z));
        }

        /// <summary>
        /// Spawns a creature and makes it the alpha of a new group; as the tests below show, -1
        /// slots takes any number of followers and 0 leaves no room for any.
        /// </summary>
        private EntityAlive Alpha(float x, float z, short slots, EntityClass cls = null)
        {
            EntityAlive alpha = _scene.Spawn(cls ?? _wolf, x, z);
            SGAI.GetOrCreate(alpha).TryStartOwnGroup(slots);
            return alpha;
        }

        /// <summary>
        /// 1000 damage is far above any health used in these tests, so the entity is always dead
        /// afterwards.
        /// </summary>
        private static void Kill(EntityAlive entity)
        {
            entity.DamageEntity(new DamageSource(null), 1000, false, 1f);
        }

        [Fact]
        public void GetOrCreateMakesOneRecordPerCreatureAndTryGetDataCreatesNone()
        {
            EntityAlive wolf = _scene.Spawn(_wolf, 0, 0);

            // TryGetData must not create a record as a side effect, so it fails before the first
            // GetOrCreate and succeeds with the same instance afterwards.
            Assert.False(SGAI.TryGetData(wolf, out _));
            SGAI.EData data = SGAI.GetOrCreate(wolf);
            Assert.Same(data, SGAI.GetOrCreate(wolf));
            Assert.True(SGAI.TryGetData(wolf, out SGAI.EData found));
            Assert.Same(data, found);
        }

        [Theory]
        [InlineData(0f, SGAI.GroupRole.None)]
        [InlineData(1f, SGAI.GroupRole.Follower)]
        public void InitializeGroupDataGivesAFollowerRoleByChance(float chance, SGAI.GroupRole role)
        {
            SGAI.EData data = Data(0, 0);

            // A chance of 0 never makes a follower and 1 always does; either way the group data
            // counts as initialized.
            data.InitializeGroupData(chance);

            Assert.True(data.IsGroupDataInitialized);
            Assert.Equal(role, data.Role);
        }

        [Fact]
        public void TryFindAlphaTakesTheNearestLivingAlphaOfTheClassWithAFreeSlotWithinGroupRadius()
        {
            // Along x from the seeker at 0: a groupless wolf at 0.5, the excluded alpha at 1, a
            // bear alpha at 2 of another class, a dead alpha at 3 and a zero-slot alpha at 4, so
            // the first alpha that qualifies is the one at 6, nearer than the one at 8.
            SGAI.EData seeker = Data(0, 0);
            Data(0.5f, 0);
            EntityAlive excluded = Alpha(1, 0, 3);
            Alpha(2, 0, 3, Animal("Bear"));
            Kill(Alpha(3, 0, 3));
            Alpha(4, 0, 0);
            EntityAlive expected = Alpha(6, 0, 3);
            Alpha(8, 0, 3);
            // The loner's only alpha, at (115, 15), is about 21.2 m away, so for the call to fail
            // that distance must lie outside the group radius.
            SGAI.EData loner = Data(100, 0);
            Alpha(115, 15, -1);

            Assert.True(seeker.TryFindAlpha(out EntityAlive alpha, excluded));
            Assert.Same(expected, alpha);
            Assert.False(loner.TryFindAlpha(out _, null));
        }

        [Fact]
        public void TryJoinGroupMakesAFollowerOfTheAlphaUntilTheGroupIsFull()
        {
            EntityAlive alpha = Alpha(0, 0, 1);
            SGAI.EData first = Data(1, 0);
            SGAI.EData second = Data(2, 0);

            // One slot admits one follower: the first joiner gets in and the second is turned
            // away, while Members then counts the alpha plus the follower, which makes 2.
            Assert.True(first.TryJoinGroup(alpha));
            Assert.False(second.TryJoinGroup(alpha));

            Assert.Same(SGAI.GetOrCreate(alpha).Group, first.Group);
            Assert.Same(alpha, first.MyAlpha);
            Assert.Equal(SGAI.GroupRole.Follower, first.Role);
            Assert.Null(second.Group);
            Assert.Equal(2, first.Group.Members.Count);
        }

        [Fact]
        public void TryStartOwnGroupMakesAnAlphaOutsideAGroupAndMinusOneSlotsTakesAnyNumber()
        {
            EntityAlive alpha = Alpha(0, 0, -1);
            SGAI.EData alphaData = SGAI.GetOrCreate(alpha);

            Assert.Equal(SGAI.GroupRole.Alpha, alphaData.Role);
            // A creature that already leads a group cannot start another one.
            Assert.False(alphaData.TryStartOwnGroup(3));
            for (int i = 1; i <= 10; i++)
            {
                Assert.True(Data(i, 0).TryJoinGroup(alpha));
            }

            // Ten joins succeed under the unlimited slot count, and Members holds them plus the
            // alpha, which makes 11.
            Assert.Equal(11, alphaData.Group.Members.Count);
        }

        [Fact]
        public void IsInSameGroupAsHoldsOnlyWhileBothShareOneGroupUntilLeaveGroup()
        {
            EntityAlive alpha = Alpha(0, 0, 3);
            EntityAlive otherAlpha = Alpha(5, 0, 3);
            EntityAlive wolf = _scene.Spawn(_wolf, 1, 0);
            SGAI.EData follower = SGAI.GetOrCreate(wolf);
            SGAI.EData loner = Data(2, 0);
            EntityAlive otherLoner = _scene.Spawn(_wolf, 3, 0);
            SGAI.GetOrCreate(otherLoner);

            // Two loners share no group, so the check is false even though neither belongs to one.
            Assert.False(loner.IsInSameGroupAs(otherLoner));
            follower.TryJoinGroup(alpha);
            Assert.True(follower.IsInSameGroupAs(alpha));
            // The relation holds from the alpha towards the follower as well as the other way
            // round.
            Assert.True(SGAI.GetOrCreate(alpha).IsInSameGroupAs(wolf));
            Assert.False(follower.IsInSameGroupAs(otherAlpha));
            Assert.False(follower.IsInSameGroupAs(null));

            // Leaving clears the follower's Group and MyAlpha and removes it from Members, while
            // the alpha keeps its group.
            follower.LeaveGroup();

            Assert.False(follower.IsInSameGroupAs(alpha));
            Assert.Null(follower.Group);
            Assert.Null(follower.MyAlpha);
            Assert.DoesNotContain(wolf, SGAI.GetOrCreate(alpha).Group.Members);
        }

        [Fact]
        public void TickFrameClearsTheDetectionOncePerFrame()
        {
            SGAI.GroupData group = SGAI.GetOrCreate(Alpha(0, 0, 3)).Group;

            // The first TickFrame opens the frame and the report marks it; a second TickFrame
            // within the same scene frame keeps the mark.
            group.TickFrame();
            group.ReportSenseSuccess();
            group.TickFrame();
            Assert.True(group.HasDetectedThisFrame);

            // One scene tick starts a new frame, so the next TickFrame clears the detection.
            _scene.Tick(1);
            group.TickFrame();

            Assert.False(group.HasDetectedThisFrame);
        }

        /// <summary>
        /// The limit is 10 s: 190 ticks stay under it, 210 pass it.
        /// </summary>
        [Fact]
        public void SharedTargetIsAbandonedAfterTenUnsensedSecondsCountedFromTheLastSenseOrNewTarget()
        {
            SGAI.GroupData group = SGAI.GetOrCreate(Alpha(0, 0, 3)).Group;
            EntityAlive deer = _scene.Spawn(_wolf, 10, 0);
            // With no shared target, no amount of elapsed time counts as abandoning one.
            _scene.Tick(210);
            Assert.False(group.HasAbandonedTarget());

            // Setting a target starts the 10 s clock, and 190 ticks stays inside it.
            group.SharedTarget = deer;
            _scene.Tick(190);
            Assert.False(group.HasAbandonedTarget());
            // A sense success restarts the clock: 380 ticks after the target was set it still
            // holds, and 20 more ticks reach 210 since the last sense.
            group.ReportSenseSuccess();
            _scene.Tick(190);
            Assert.False(group.HasAbandonedTarget());
            _scene.Tick(20);
            Assert.True(group.HasAbandonedTarget());
            // Assigning the same target again does not restart the clock; only a different entity
            // does.
            group.SharedTarget = deer;
            Assert.True(group.HasAbandonedTarget());

            group.SharedTarget = _scene.Spawn(_wolf, 12, 0);

            Assert.False(group.HasAbandonedTarget());
        }

        [Fact]
        public void EatFillsTheStomachUpToMaxFoodAndOnlyAFullStomachEndsHunger()
        {
            SGAI.EData data = Data(0, 0);

            // One short of MaxFood still counts as hungry; the following 10 overshoot, and Food is
            // clamped to exactly MaxFood.
            data.Eat(data.MaxFood - 1);
            Assert.True(data.IsHungry);
            data.Eat(10);
            Assert.Equal(data.MaxFood, data.Food);
            Assert.False(data.IsHungry);

            // AlwaysHungry overrides a full stomach.
            data.AlwaysHungry = true;

            Assert.True(data.IsHungry);
        }

        [Fact]
        public void TryDigestEmptiesAStomachWithFoodOnceTheDurationHasPassedSinceTheLastDigestion()
        {
            SGAI.EData data = Data(0, 0);
            // With a one-minute duration, 1210 ticks is just past 1200 ticks, which is 60 s at 20
            // ticks per second.
            data.DigestionDurationMinutes = 1;
            data.Eat(10);

            Assert.False(data.TryDigest());
            _scene.Tick(1210);
            Assert.True(data.TryDigest());
            Assert.Equal(0, data.Food);
            Assert.True(data.IsHungry);
            // A successful digestion restarts the clock, so a new meal waits another full
            // duration.
            data.Eat(10);
            Assert.False(data.TryDigest());
            _scene.Tick(1210);
            Assert.True(data.TryDigest());
            // After that second digestion the stomach is empty, so TryDigest fails even though the
            // duration has passed again.
            _scene.Tick(1210);
            Assert.False(data.TryDigest());
        }

        [Fact]
        public void TryStartleNeedsAThresholdVolumeAndLastsStartleDuration()
        {
            SGAI.EData data = Data(0, 0);

            // 49 stays below the threshold and 50 reaches it, so a volume equal to the threshold
            // startles.
            Assert.False(data.TryStartle(49f));
            Assert.False(data.IsStartled);
            Assert.True(data.TryStartle(50f));
            // The creature is still startled after 58 ticks and calm after 62, so the startle
            // lasts about 3 s.
            _scene.Tick(58);
            Assert.True(data.IsStartled);
            _scene.Tick(4);

            Assert.False(data.IsStartled);
        }

        [Fact]
        public void RageWithoutThresholdLastsItsDurationEndsTheStartleAndBlocksNewOnes()
        {
            SGAI.EData data = Data(0, 0);
            data.TryStartle(60f);

            // Rage with a 2 s duration and no threshold ends the running startle and blocks new
            // startles while it lasts.
            data.Rage(2f, false);

            Assert.True(data.IsEnraged);
            Assert.False(data.IsStartled);
            Assert.False(data.TryStartle(60f));
            // 2 s is 40 ticks: the creature is still enraged after 38 and calm after 42.
            _scene.Tick(38);
            Assert.True(data.IsEnraged);
            _scene.Tick(4);
            Assert.False(data.IsEnraged);
        }

        [Fact]
        public void IndividualThreatGrowsWithHealthAndHandDamage()
        {
            EntityAlive wolf = _scene.Spawn(_wolf, 0, 0);
            float threat = SGAI.GetOrCreate(wolf).IndividualThreat;

            Assert.True(Data(1, 0, Animal("Big", health: 200)).IndividualThreat > threat);
            Assert.True(Data(2, 0, Animal("Sharp", damage: 30)).IndividualThreat > threat);
            // Threat follows current health, not just the class value, so 50 damage lowers it
            // below the baseline.
            wolf.DamageEntity(new DamageSource(null), 50, false, 1f);
            Assert.True(SGAI.GetOrCreate(wolf).IndividualThreat < threat);
        }

        [Fact]
        public void ComputeConfidenceAddsTheThreatOfLivingPackmatesOnly()
        {
            EntityAlive alpha = Alpha(0, 0, 3);
            SGAI.EData alphaData = SGAI.GetOrCreate(alpha);
            // A creature alone has a confidence equal to its own threat.
            float alone = alphaData.ComputeConfidence();
            EntityAlive living = _scene.Spawn(Animal("Weak", health: 10), 1, 0);
            EntityAlive dead = _scene.Spawn(_wolf, 2, 0);
            SGAI.GetOrCreate(living).TryJoinGroup(alpha);
            SGAI.GetOrCreate(dead).TryJoinGroup(alpha);

            // The dead member joined before it died, so ComputeConfidence must leave it out and
            // add only the living member's threat.
            Kill(dead);

            Assert.Equal(alphaData.IndividualThreat, alone);
            Assert.Equal(alone + SGAI.GetOrCreate(living).IndividualThreat, alphaData.ComputeConfidence());
        }

        [Fact]
        public void ShouldEngageNeverNullDeadOrPackmatesAlwaysWhileEnragedElseOnConfidenceOverThreat()
        {
            EntityAlive alpha = Alpha(0, 0, 3);
            SGAI.EData alphaData = SGAI.GetOrCreate(alpha);
            EntityAlive packmate = _scene.Spawn(Animal("Pup", health: 1), 1, 0);
            SGAI.GetOrCreate(packmate).TryJoinGroup(alpha);
            EntityAlive weak = _scene.Spawn(Animal("Weak", health: 1), 2, 0);
            // The threats fit health times hand damage, matching the 800, 2000 and 0 figures of
            // the survival tests: the alpha's 1500 plus the pup's 15 is 1515, which equals this
            // 101-health class, and a tie does not engage; weak is 15 and strong is 7500.
            EntityAlive equal = _scene.Spawn(Animal("Equal", health: 101), 3, 0);
            EntityAlive strong = _scene.Spawn(Animal("Strong", health: 500), 4, 0);
            EntityAlive dead = _scene.Spawn(Animal("Dead", health: 1), 5, 0);
            Kill(dead);

            Assert.False(alphaData.ShouldEngage(null));
            Assert.False(alphaData.ShouldEngage(dead));
            // Packmates are never engaged, whatever their threat.
            Assert.False(alphaData.ShouldEngage(packmate));
            Assert.True(alphaData.ShouldEngage(weak));
            Assert.False(alphaData.ShouldEngage(equal));
            Assert.False(alphaData.ShouldEngage(strong));

            // Rage overrides the confidence comparison but not the rules against null, dead or
            // packmate targets.
            alphaData.Rage(5f, false);

            Assert.True(alphaData.ShouldEngage(strong));
            Assert.False(alphaData.ShouldEngage(packmate));
            Assert.False(alphaData.ShouldEngage(dead));
        }

        /// <summary>
        /// The fourth wolf stands beyond the pack's sight, so only the bear is ever a target. The
        /// pack must know it by the tick the attacked wolf's targeting picks it, before any chase
        /// runs.
        /// </summary>
        [Fact]
        public void PackFormsThroughTheTasksAndAThreatToOneMemberBecomesItsSharedTarget()
        {
            // SeeDistance 5 limits sight, GroupUpSG always groups with at most 3 per group,
            // SetTargetSG picks targets and ApproachAndAttackTargetSG chases them.
            EntityClass wolf = Animal("PackWolf", 100, 15, "SeeDistance=5", "AITarget-1=SetTargetSG",
                "AITask-1=GroupUpSG|chance=1;groupSize=3", "AITask-2=ApproachAndAttackTargetSG");
            // The first three stand within 2 m of each other, and the fourth at x=12 is beyond the
            // 5 m sight of all of them.
            EntityAlive alpha = _scene.Spawn(wolf, 0, 0);
            EntityAlive follower = _scene.Spawn(wolf, 1, 0);
            EntityAlive second = _scene.Spawn(wolf, 2, 0);
            EntityAlive founder = _scene.Spawn(wolf, 12, 0);
            // Five ticks are enough for grouping to settle: the wolf at 0 leads, the next two fill
            // the group size of 3 in spawn order, and the far wolf founds a group of its own.
            _scene.Tick(5);

            SGAI.GroupData pack = SGAI.GetOrCreate(alpha).Group;
            Assert.Equal(SGAI.GroupRole.Alpha, SGAI.GetOrCreate(alpha).Role);
            Assert.Equal(new[] { alpha, follower, second }, pack.Members);
            Assert.Same(alpha, SGAI.GetOrCreate(second).MyAlpha);
            Assert.Equal(SGAI.GroupRole.Alpha, SGAI.GetOrCreate(founder).Role);
            Assert.Equal(new[] { founder }, SGAI.GetOrCreate(founder).Group.Members);
            Assert.Null(pack.SharedTarget);

            EntityAlive bear = _scene.Spawn(Animal("Bear"), 1, 3);
            // The bear targets the follower and then hits it, so the follower's damage source
            // names the bear.
            bear.SetAttackTarget(follower, 600);
            follower.DamageEntity(new DamageSource(bear), 1, false, 1f);
            // Ticks one at a time, at most 20, only until the follower's SetTargetSG task runs, so
            // the check sees the shared target at the moment of picking.
            for (int i = 0; i < 20 && !Scene.Runs<EAISetTargetSG>(follower); i++)
            {
                _scene.Tick(1);
            }

            Assert.Same(bear, pack.SharedTarget);
            // The separate group at x=12 never learns of the bear.
            Assert.Null(SGAI.GetOrCreate(founder).Group.SharedTarget);
        }
    }
}
