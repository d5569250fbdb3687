/*
 * Drives the host through ScenarioRun and checks how goals are measured, categorised and kept.
 * Each test feeds a scenario, sometimes with a seeded stats file or preferences. It then matches
 * the log line for each goal, the drawn labels, and the stats file, where C lines hold a count per
 * category and T and R lines hold its top and recent goals. The load tests cover the lookback
 * migration and its clamp; the rest cover the window, the nearby-ball filter, the quarter-second
 * repeat guard, the categories, the 10 cm/s floor, trimming, and reading an older file.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BeetleballGoalSpeedometer.Tests
{
    // Jobs 1 to 4: load, measure a goal live, categorise and record, the stats file.
    public sealed class GoalTests
    {
        [Fact]
        public void LoadMigratesTheOldDefaultAndCreatesTheStatsFile()
        {
            // Revision 0 with the old 100 ms extra is raised to 300 and stamped revision 2.
            ScenarioRun run = ScenarioRun.Play("scene Arena\n", preferences: "[BeetleballGoalSpeedometer]\nGoalLookbackExtraMs = 100\nDefaultsRevision = 0\n");

            Assert.Contains("BeetleballGoalSpeedometer v2.9.0 loaded. Fastest Goals menu: F7; goal window: ping + 300 ms", run.Output);
            Assert.Contains("GoalLookbackExtraMs = 300\nDefaultsRevision = 2", run.Preferences);
            Assert.StartsWith("# Beetleball Goal Speedometer", run.Stats);
            Assert.Contains("C|Lobby|0", run.Stats);
        }

        [Fact]
        public void ExtraMsIsMigratedOnlyOnceAndClampedTo400()
        {
            // At revision 2 the stored 100 is kept, while 999 is cut to 400 and written back.
            ScenarioRun migrated = ScenarioRun.Play("scene Arena\n", preferences: "[BeetleballGoalSpeedometer]\nGoalLookbackExtraMs = 100\nDefaultsRevision = 2\n");
            ScenarioRun clamped = ScenarioRun.Play("scene Arena\n", preferences: "[BeetleballGoalSpeedometer]\nGoalLookbackExtraMs = 999\nDefaultsRevision = 2\n");

            Assert.Contains("goal window: ping + 100 ms", migrated.Output);
            Assert.Contains("goal window: ping + 400 ms", clamped.Output);
            Assert.Contains("GoalLookbackExtraMs = 400", clamped.Preferences);
        }

        [Fact]
        public void LiveGoalIsMeasuredShownAndRecorded()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 80 server
                ball 5 0 1 -125 0 0 250
                wait 0.5
                goal Red 0 1 0 1 0
                screen
                """);

            // A ping of 80 plus the 300 ms default gives the 380 ms window.
            Assert.Contains("Goal speed=250.00 cm/s; ball=5; category=InGame; logged=True; nearbyBalls=1; ping=80ms; window=380ms", run.Output);
            Assert.Contains("label \"250.00 cm/s\" RGBA(1.000, 0.404, 0.053, 1.000)", run.Output);
            Assert.Contains("C|InGame|1", run.Stats);
            Assert.Contains("T|1|InGame|250.000", run.Stats);
            Assert.Contains("R|1|InGame|250.000", run.Stats);
        }

        [Fact]
        public void AsAClientTheSpeedComesFromTheBallsMovement()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 80
                ball 5 0 1 -125 0 0 250
                wait 0.5
                goal Red 0 1 0 1 0
                """);

            // The player line has no server flag, so only a range around 250 is checked. The value
            // is parsed with the invariant culture so that the dot is read as the decimal point.
            float speed = float.Parse(Regex.Match(run.Output, @"Goal speed=([0-9.]+) cm/s").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(speed, 249f, 251f);
        }

        [Fact]
        public void LookbackCountsOnlySamplesInTheWindowAndWithin12Units()
        {
            // Ball 1 was at 400 before the 300 ms window, ball 2 is fast but 30 units away.
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 0 server
                ball 1 0 1 0 0 0 400
                ball 2 0 1 30 500 0 0
                wait 0.02
                ball 1 0 1 0 0 0 20
                wait 0.4
                goal Red 0 1 0 1 0
                """);

            // With ping 0 the window is 300 ms. The 400 sample is taken 0.42 s before the goal and
            // falls outside it, and ball 2 is 30 units away, beyond 12, so only ball 1's 20
            // counts.
            Assert.Contains("Goal speed=20.00 cm/s; ball=1; category=InGame; logged=True; nearbyBalls=1;", run.Output);
        }

        [Fact]
        public void ASecondGoalWithinAQuarterSecondIsIgnored()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 0 server
                ball 1 0 1 0 0 0 20
                wait 0.1
                goal Red 0 1 0 1 0
                wait 0.1
                goal Red 0 1 0 1 0
                wait 0.2
                goal Red 0 1 0 1 0
                """);

            // Goals come at 0.1, 0.2 and 0.4 s. The second is 0.1 s after the first and is
            // dropped, while the third is 0.3 s after the first and is counted. So the quarter
            // second runs from the last counted goal, not from the dropped one.
            Assert.Equal(2, Regex.Matches(run.Output, "Goal speed=").Count);
            Assert.Contains("C|InGame|2", run.Stats);
        }

        [Fact]
        public void ASceneLoadClearsTheBuffersAndClosesTheMenu()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                ball 1 0 1 0 0 0 20
                wait 0.3
                key F7
                scene Arena
                goal Red 0 1 0 0 0
                screen
                """);

            // The second scene line empties the sample buffers, so the goal finds no ball. It also
            // closes the menu opened by F7 and locks the cursor again.
            Assert.Contains("[WARNING] [Speedometer] Goal registered, but no recently sampled ball was near this goal. buffers=0", run.Output);
            Assert.Contains("cursor: lockState=Locked visible=False", run.Output);
            Assert.DoesNotContain("label \"Fastest Goals\"", run.Output);
            Assert.Contains("C|InGame|0", run.Stats);
        }

        [Fact]
        public void GoalsAreCategorisedByLobbyAndLastTouch()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                lobby yes
                player Blue 1 0 server
                ball 1 0 1 0 0 0 20
                wait 0.3
                goal Red 0 1 0 1 0
                lobby no
                ball 1 0 1 0 0 0 30
                wait 0.4
                goal Red 0 1 0 1 0
                ball 1 0 1 0 0 0 40
                wait 0.4
                goal Red 0 1 0 2 0
                ball 1 0 1 0 0 0 35
                wait 0.4
                goal Blue 0 1 0 0 5
                """);

            // The local player is Blue with id 1. In the lobby a goal is Lobby. Outside it, a Red
            // goal with 1 as its fourth number is InGame, one with 2 is Teammates, and a Blue goal
            // with 5 last is InGameVsYou.
            Assert.Contains("Goal speed=20.00 cm/s; ball=1; category=Lobby; logged=True", run.Output);
            Assert.Contains("Goal speed=30.00 cm/s; ball=1; category=InGame; logged=True", run.Output);
            Assert.Contains("Goal speed=40.00 cm/s; ball=1; category=Teammates; logged=True", run.Output);
            Assert.Contains("Goal speed=35.00 cm/s; ball=1; category=InGameVsYou; logged=True", run.Output);
            Assert.Contains("C|Lobby|1\nC|InGame|1\nC|InGameVsYou|1\nC|Teammates|1", run.Stats);
        }

        [Fact]
        public void NeutralGoalsWithoutAPlayerAreInGameWhileSpectatorsAndSlowGoalsAreNotLogged()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                ball 1 0 1 0 0 0 20
                wait 0.3
                goal Neutral 0 1 0 0 0
                player Blue 1 0 server
                ball 1 0 1 0 0 0 5
                wait 0.4
                goal Red 0 1 0 1 0
                player Spectator 1 0 server
                ball 1 0 1 0 0 0 20
                wait 0.4
                goal Red 0 1 0 1 0
                """);

            // With no player, a Neutral goal falls in InGame. A 5 cm/s goal is under the 10 cm/s
            // floor, and a spectator's goal is classed InGameVsYou; neither is logged.
            Assert.Contains("Goal speed=20.00 cm/s; ball=1; category=InGame; logged=True", run.Output);
            Assert.Contains("Goal speed=5.00 cm/s; ball=1; category=InGame; logged=False; reason=below-10cm/s", run.Output);
            Assert.Contains("Goal speed=20.00 cm/s; ball=1; category=InGameVsYou; logged=False; nearbyBalls=1", run.Output);
            Assert.Contains("C|Lobby|0\nC|InGame|1\nC|InGameVsYou|0\nC|Teammates|0", run.Stats);
        }

        [Fact]
        public void EachCategoryKeepsItsTop100AndLast20Goals()
        {
            string stats = "C|InGame|500\n"
                + string.Concat(Enumerable.Range(1, 100).Select(index => "T|" + index + "|InGame|" + (300 + index) + ".000\n"))
                + string.Concat(Enumerable.Range(81, 20).Select(index => "R|" + index + "|InGame|" + (300 + index) + ".000\n"));
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                player Blue 1 0 server
                ball 1 0 1 -9 0 0 450
                wait 0.04
                goal Red 0 1 0 1 0
                """, stats);

            // The seed holds 100 top goals at 301 to 400 and recent goals 81 to 100 at 381 to 400.
            // The 450 goal enters both lists, pushing out the slowest top entry (301) and the
            // oldest recent entry (81), and the count rises from 500 to 501.
            Assert.Equal(100, Regex.Matches(run.Stats, @"^T\|\d+\|InGame\|", RegexOptions.Multiline).Count);
            Assert.Matches(@"(?m)^T\|\d+\|InGame\|450\.000", run.Stats);
            Assert.DoesNotContain("|InGame|301.000", run.Stats);
            Assert.Equal(20, Regex.Matches(run.Stats, @"^R\|\d+\|InGame\|", RegexOptions.Multiline).Count);
            Assert.Matches(@"(?m)^R\|\d+\|InGame\|450\.000", run.Stats);
            Assert.DoesNotContain("R|81|", run.Stats);
            Assert.Contains("C|InGame|501", run.Stats);
        }

        [Fact]
        public void AnOlderStatsFileIsReadAndRewrittenInTheCurrentFormat()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                key F7
                click Teammates
                screen
                """, "# older file\n3|Teammates|150.5\n7|InGame|200\n88.25\n");

            // The older file has id|category|speed lines and a bare 88.25, which becomes Lobby
            // goal 8. Each category with a goal gets a count of 1, and the rewrite lists top lines
            // by category and recent lines by id.
            Assert.Contains("Loaded 3 top speeds plus 3 per-category recent goals", run.Output);
            Assert.Contains("Goals in this category: 1", run.Output);
            Assert.Contains("label \"150.50 cm/s\"", run.Output);
            Assert.Contains("C|Lobby|1\nC|InGame|1\nC|InGameVsYou|0\nC|Teammates|1", run.Stats);
            Assert.Contains("T|8|Lobby|88.250\nT|7|InGame|200.000\nT|3|Teammates|150.500\nR|3|Teammates|150.500\nR|7|InGame|200.000\nR|8|Lobby|88.250", run.Stats);
        }
    }
}
