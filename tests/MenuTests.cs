/*
 * Checks the Fastest Goals menu by playing scenarios and reading Screens, where each index holds
 * what one screen line printed. TwoGoals logs a 40 cm/s InGame goal and a 30 cm/s Teammates goal
 * for the Blue player with id 1. The tests then open the menu, switch tabs, delete and clear
 * goals, type or step the lookback extra, and rebind the menu key. They check the drawn labels,
 * the cursor state, the stats file and the saved preferences.
 */
using Xunit;

namespace BeetleballGoalSpeedometer.Tests
{
    // Jobs 5 to 7: the Fastest Goals menu, its settings tab and its menu key.
    public sealed class MenuTests
    {
        private const string TwoGoals = """
            scene Arena
            player Blue 1 0 server
            ball 1 0 1 0 0 0 40
            wait 0.3
            goal Red 0 1 0 1 0
            ball 1 0 1 0 0 0 30
            wait 0.4
            goal Red 0 1 0 2 0

            """;

        [Fact]
        public void MenuKeyOpensTheStatsAndEscapeRestoresTheCursor()
        {
            ScenarioRun run = ScenarioRun.Play(TwoGoals + """
                key F7
                click Ingame
                screen
                click Teammates
                screen
                key Escape
                screen
                """);
            string[] screens = run.Screens;

            // Opening the menu unlocks and shows the cursor. At screens[3], Escape locks and hides
            // it again and the menu is gone.
            Assert.Contains("cursor: lockState=None visible=True", screens[1]);
            foreach (string text in new[] { "label \"Fastest Goals\"", "button \"Lobby\"", "button \"Ingame\"", "button \"Ingame vs you\"", "button \"Teammates\"", "button \"Settings\"",
                "label \"Fastest:\"", "label \"Category average:\"", "label \"Goals in this category: 1\"", "label \"Last 5 average:\"", "label \"Last 10 average:\"",
                "label \"Last 20 average:\"", "label \"Window: 0 ping + 300 buffer = 300 ms\"", "label \"#01\"", "label \"●\"", "label \"40.00 cm/s\"", "button \"X\"",
                "button \"Clear all\"", "button \"Close [F7]\"" })
            {
                Assert.Contains(text, screens[1]);
            }
            Assert.Contains("label \"30.00 cm/s\"", screens[2]);
            Assert.Contains("cursor: lockState=Locked visible=False", screens[3]);
            Assert.DoesNotContain("label \"Fastest Goals\"", screens[3]);
        }

        [Fact]
        public void DeletingAndClearingKeepCountsAndRecentGoalsInStep()
        {
            ScenarioRun run = ScenarioRun.Play(TwoGoals + """
                ball 1 0 1 0 0 0 20
                wait 0.4
                goal Red 0 1 0 1 0
                key F7
                click Ingame
                click X
                screen
                click Clear all
                screen
                """);
            string[] screens = run.Screens;

            Assert.Contains("label \"Goals in this category: 1\"", screens[1]);
            // A third InGame goal at 20 is added. X removes the 40 entry, which leaves 20 as the
            // one goal and as the last-5 average.
            Assert.Contains("label \"Last 5 average:\" RGBA(1.000, 1.000, 1.000, 1.000) font=Fredoka-Regular\n  label \"20.00 cm/s\"", screens[1]);
            Assert.DoesNotContain("label \"40.00 cm/s\"", screens[1]);
            Assert.Contains("label \"Goals in this category: 0\"", screens[2]);
            Assert.Contains("label \"Last 5 average: no logged goals\"", screens[2]);
            Assert.Contains("C|InGame|0", run.Stats);
            Assert.DoesNotMatch(@"(?m)^[TR]\|\d+\|InGame\|", run.Stats);
            // Clear all empties only the open InGame tab, removing its count and lines, while
            // Teammates keeps its count and recent goal.
            Assert.Contains("C|Teammates|1", run.Stats);
            Assert.Contains("R|2|Teammates|30.000", run.Stats);
        }

        [Fact]
        public void TypedLookbackIsSavedToThePreferences()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                key F7
                click Settings
                key Y
                key Alpha1
                key Alpha2
                key Alpha0
                key Return
                screen
                """);

            // Y starts typing, the digits give 120, and Return saves it.
            Assert.Contains("label \"Current: ping + 120 ms\"", run.Output);
            Assert.Contains("GoalLookbackExtraMs = 120", run.Preferences);
        }

        [Fact]
        public void DigitEntryTakesThreeDigitsAtMost400AndCanBeUndone()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                key F7
                click Settings
                key Y
                key Alpha4
                key Alpha5
                key Alpha0
                key Return
                screen
                key Y
                key Alpha0
                key Alpha0
                key Alpha5
                key Alpha5
                key Backspace
                key Alpha7
                key Return
                key Y
                key Return
                key Y
                key Alpha9
                key Escape
                screen
                """);
            string[] screens = run.Screens;

            // Typing 4, 5, 0 stops at 45 because 450 is over 400. Then 0, 0, 5 fills three digits
            // and the fourth digit, 5, is refused; Backspace leaves 00 and 7 makes 007, which is
            // 7. An empty Return and an Escape after 9 both keep 7 and bring back the prompt.
            Assert.Contains("label \"Current: ping + 45 ms\"", screens[1]);
            Assert.Contains("label \"Current: ping + 7 ms\"", screens[2]);
            Assert.Contains("label \"[Y] Type a new value\"", screens[2]);
            Assert.Contains("GoalLookbackExtraMs = 7", run.Preferences);
        }

        [Fact]
        public void SettingsButtonsAndInformationPopup()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                key F7
                click Settings
                click -10
                click Apply
                screen
                click ?
                screen
                key Escape
                screen
                click ?
                click Close
                click +10
                click Reset 300
                screen
                """);
            string[] screens = run.Screens;

            // Pressing -10 then Apply turns the default 300 into 290. Escape closes only the
            // information popup and leaves the settings tab open. After +10, Reset 300 sets the
            // value back to 300 and it is saved.
            Assert.Contains("label \"Current: ping + 290 ms\"", screens[1]);
            Assert.Contains("label \"Buffer information\"", screens[2]);
            Assert.DoesNotContain("label \"Buffer information\"", screens[3]);
            Assert.Contains("label \"Goal lookback buffer\"", screens[3]);
            Assert.DoesNotContain("label \"Buffer information\"", screens[4]);
            Assert.Contains("label \"Current: ping + 300 ms\"", screens[4]);
            Assert.Contains("GoalLookbackExtraMs = 300", run.Preferences);
            Assert.DoesNotContain("was drawn", run.Output);
        }

        [Fact]
        public void MenuKeyCanBeChangedAndEscapeCancelsTheChange()
        {
            ScenarioRun run = ScenarioRun.Play("""
                scene Arena
                key F7
                click Settings
                key K
                key Escape
                key K
                key F11
                key F11
                key F7
                screen
                key F11
                screen
                """);
            string[] screens = run.Screens;

            // Escape cancels the first K capture, so K is never bound, and the second capture
            // takes F11. After that, F11 closes the menu, F7 no longer opens it, and F11 opens it
            // again with the new key shown on its Close button.
            Assert.Contains("[Speedometer] Fastest Goals menu key changed to F11", run.Output);
            Assert.DoesNotContain("changed to K", run.Output);
            Assert.DoesNotContain("label \"Fastest Goals\"", screens[1]);
            Assert.Contains("button \"Close [F11]\"", screens[2]);
            Assert.Contains("FastestGoalsMenuKey = F11", run.Preferences);
        }
    }
}
