// Stands in for the game's run service: what the service reads from an uploaded report (RunReportWire's compact form).
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RunService
{
    internal sealed class ReportSummary
    {
        public string RunId, Version, Outcome;
        public int PartySize;

        /// <summary>Complete, ranked-eligible and covered from its start tick: the runs the board takes.</summary>
        public bool Ranked;

        /// <summary>The report's players in order: actor id, class, name.</summary>
        public readonly List<(int Actor, int Class, string Name)> Players = new List<(int, int, string)>();

        /// <summary>
        /// The compact report: q 1 and s 1, i the run id, v the version, o the outcome, m the eleven
        /// numbers (seed, start tick, end tick, coverage start, floor, room, cleared floor, cleared
        /// room, party size, complete, ranked), p the players (i actor, c class, n name).
        /// Null when the text is no such report.
        /// </summary>
        public static ReportSummary Read(string json)
        {
            try
            {
                var report = JsonNode.Parse(json) as JsonObject;
                var numbers = report?["m"] as JsonArray;
                if (report == null || Int(report["q"]) != 1 || Int(report["s"]) != 1 || numbers == null || numbers.Count != 11)
                    return null;

                var summary = new ReportSummary
                {
                    RunId = (string)report["i"], Version = (string)report["v"], Outcome = (string)report["o"],
                    PartySize = Int(numbers[8]),
                    Ranked = Int(numbers[9]) == 1 && Int(numbers[10]) == 1 && Int(numbers[3]) == Int(numbers[1]),
                };
                if (report["p"] is JsonArray players)
                {
                    foreach (var player in players)
                    {
                        if (player is JsonObject p) summary.Players.Add((Int(p["i"]), Int(p["c"]), (string)p["n"] ?? ""));
                    }
                }
                return summary;
            }
            catch (JsonException) { return null; }
            catch (System.InvalidOperationException) { return null; }
            catch (System.FormatException) { return null; }
        }

        private static int Int(JsonNode node) => node == null ? 0 : (int)node;
    }
}
