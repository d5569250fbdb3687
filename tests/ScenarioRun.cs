using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BeetleballGoalSpeedometer.Tests
{
    // Starts the example host on a scenario, as a user does, in a new folder whose UserData/ may hold a
    // stats file or preferences first; the mod's static state then starts anew for every run.
    internal sealed class ScenarioRun
    {
        public string Output { get; private set; }
        // What each `screen` line printed: Screens[1] is the first, Screens[0] all before it.
        public string[] Screens => Output.Split(": screen");
        public string Stats { get; private set; }
        public string Preferences { get; private set; }

        public static ScenarioRun Play(string scenario, string stats = null, string preferences = null)
        {
            // Each run gets a fresh folder, so no run can see another's stats or preferences.
            string folder = Path.Combine(Path.GetTempPath(), "speedometer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "UserData"));
            if (stats != null) File.WriteAllText(Path.Combine(folder, "UserData", "BeetleballGoalSpeedometer-FastestGoals.txt"), stats);
            if (preferences != null) File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), preferences);
            File.WriteAllText(Path.Combine(folder, "scenario.txt"), scenario);
            // A set DOTNET_HOST_PATH names the dotnet host to use. Otherwise "dotnet" is looked up
            // on the path.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BeetleballGoalSpeedometer.Example.dll"));
            start.ArgumentList.Add("scenario.txt");
            using Process host = Process.Start(start);
            // Output is read to the end before waiting, since a full output pipe would block the
            // host and it would never exit.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // The host must exit with 0. Both files are then read, and a missing one throws, so
            // the host must leave both behind.
            Assert.Equal(0, host.ExitCode);
            ScenarioRun run = new ScenarioRun
            {
                Output = output,
                Stats = File.ReadAllText(Path.Combine(folder, "UserData", "BeetleballGoalSpeedometer-FastestGoals.txt")),
                Preferences = File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")),
            };
            Directory.Delete(folder, true);
            return run;
        }
    }
}
