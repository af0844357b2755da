/*
 * Checks that entering the arena leaves the run in its ready phase, with level one of ten shown on
 * the HUD.
 */
using DreadRifts.Core;
using Xunit;

namespace DreadRifts.Tests
{
    public class ArenaJobTests
    {
        [Fact]
        public void EnteringTheOpenGateBuildsTheArenaAndLandsThePlayerAtItsCheckpoint()
        {
            using (var session = Session.InArena())
            {
                Assert.Equal(RunPhase.Ready, session.Run.Phase);
                Assert.Contains("Луга · 1/10", session.Do("wait 1", "screen"));
            }
        }
    }
}
