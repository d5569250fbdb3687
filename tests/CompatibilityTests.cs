/*
 * Runs scenarios through ScenarioRun that bring in the replay mod and the legacy Practice Mod,
 * then checks the host's output, stats file and preferences. A replayed goal is measured and drawn
 * like a live one, but it leaves every count at zero and adds no top or recent line. A Practice
 * Mod menu bound to F7 is moved to F11, while one on any other key is left alone.
 */
using Xunit;

namespace BeetleballGoalSpeedometer.Tests
{
    // Jobs 8 and 9: the replay mod and the legacy Practice Mod.
    public sealed class CompatibilityTests
    {
        [Fact]
        public void ReplayedGoalIsMeasuredAndShownButNotRecorded()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 80 server
                ball 7 0 1 -150 0 0 300
                wait 1
                replay 0.5 0 1 0
                screen
                """);

            Assert.Contains("Replay integration enabled", run.Output);
            // The 380 ms window is the player's recorded ping of 80 plus the default extra of 300.
            Assert.Contains("[Speedometer] Replay goal speed=300.00 cm/s; replayBall=7; logged=false; recordedPing=80ms; window=380ms", run.Output);
            Assert.Contains("label \"300.00 cm/s\" RGBA(1.000, 0.000, 0.000, 1.000)", run.Output);
            Assert.Contains("C|Lobby|0\nC|InGame|0\nC|InGameVsYou|0\nC|Teammates|0", run.Stats);
            // No line starting with T| or R| means the replayed goal added no top or recent entry.
            Assert.DoesNotMatch(@"(?m)^[TR]\|", run.Stats);
        }

        [Fact]
        public void ReplayCountsOnlyFramesOfTheWindowAndFallsBackToTheSpeedBetweenFrames()
        {
            // 400 before the window, then still (zero velocity) until a 5-unit jump in one frame,
            // then 600 after the event at 0.42 s.
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 0 server
                ball 1 0 1 0 0 0 400
                wait 0.02
                ball 1 0 1 0 0 0 0
                wait 0.3
                ball 1 0 1 5 0 0 0
                wait 0.1
                ball 1 0 1 0 0 0 600
                wait 0.2
                replay 0.42 0 1 40
                replay 0.42 0 1 0
                """);

            // The two replay lines differ only in their last number. The first draws this warning,
            // and the second gives a speed of 250. That speed comes from the one-frame jump, not
            // from the 400 before the window or the 600 after the event.
            Assert.Contains("[WARNING] [Speedometer] Replay goal had no recorded ball sample near the goal during its 300 ms lookback.", run.Output);
            Assert.Contains("[Speedometer] Replay goal speed=250.00 cm/s; replayBall=1; logged=false; recordedPing=0ms; window=300ms", run.Output);
        }

        [Fact]
        public void PracticeModMenuOnF7MovesToF11AndCloses()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                practice F7
                key F7
                screen
                """);

            Assert.Contains("Moved the legacy Practice Mod menu from F7 to F11", run.Output);
            Assert.Contains("[BeetleballPracticeMod]\nMenuKey = F11", run.Preferences);
            Assert.DoesNotContain("Practice Mod menu [", run.Output);
            Assert.Contains("label \"Fastest Goals\"", run.Output);
        }

        [Fact]
        public void PracticeModOnAnotherKeyKeepsIt()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                practice F8
                key F8
                screen
                """);

            Assert.DoesNotContain("Moved the legacy Practice Mod menu", run.Output);
            Assert.Contains("box \"Practice Mod menu [F8]\"", run.Output);
        }
    }
}
