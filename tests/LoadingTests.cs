/*
 * Checks that, once a Scene exists, EAIManager resolves SG task names to the mod's classes and a
 * name without SG to the game's own class.
 */
using Singularity.EAI;
using Xunit;

namespace Singularity.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void InitModMapsEachSGNameAndLeavesOtherNamesToTheGame()
        {
            new Scene();

            Assert.Equal(typeof(EAIFeedSG), EAIManager.GetType("FeedSG"));
            Assert.Equal(typeof(EAITrackPreySG), EAIManager.GetType("TrackPreySG"));
            Assert.Equal(typeof(EAIApproachAndAttackTarget), EAIManager.GetType("ApproachAndAttackTarget"));
        }
    }
}
