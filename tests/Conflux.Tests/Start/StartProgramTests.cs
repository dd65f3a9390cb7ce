using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Conflux.Tests.Start
{
    /// The start program as a player starts it: its own process, its scenes, typed input.
    public class StartProgramTests
    {
        [Fact]
        public void AClaimAtAPedestalAndTheRiftTakeTheHubToARunningDungeonRoom()
        {
            string data = Path.Combine(Path.GetTempPath(), "conflux-start-test-" + Guid.NewGuid().ToString("N"));
            string script = Path.Combine(data, "claim-and-run.txt");
            Directory.CreateDirectory(data);
            // The spawn is at 0,0; the Cryomancer's pedestal 4 units south, the rift's gate 9.2 to
            // 11.85 units north; a caster walks 7 units a second, a frame is 1/60 s.
            File.WriteAllLines(script, new[]
            {
                "wait 10", "click Enter", "wait 60", "screen",
                "press s 34", "screen", "press f", "wait 3",
                "press w 34", "press w 84", "wait 500", "screen",
            });
            try
            {
                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                };
                string program = typeof(global::Conflux.Start.Program).Assembly.Location;
                start.ArgumentList.Add(program);
                start.ArgumentList.Add(script);
                start.Environment["CONFLUX_DATA"] = data;
                start.Environment["CONFLUX_SERVICES"] = Path.Combine(data, "services");
                start.Environment["CONFLUX_FRAME_PACING"] = "off";

                using Process process = Process.Start(start);
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the start program did not end");
                string log = errors.Result;

                Assert.Equal(0, process.ExitCode);
                Assert.DoesNotContain("Exception", log);
                string[] screens = output.Split("-- frame ", StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, screens.Length);
                // The hub opens with the local player's vitals on the HUD.
                Assert.Contains("scene Hub", screens[0]);
                Assert.Contains("100 / 100", screens[0]);
                // At the pedestal the interact prompt names its class.
                Assert.Contains("Cryomancer", screens[1]);
                // The run's room: its floor and room on the HUD, read from the running world.
                Assert.Contains("scene DungeonRoom", screens[2]);
                Assert.Contains("Floor 1 · Room 1", screens[2]);
                // The claim was the player's pick, kept in the profile.
                Assert.Contains("\"classId\": 1", File.ReadAllText(Path.Combine(data, "profile.json")));
            }
            finally
            {
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }
    }
}
