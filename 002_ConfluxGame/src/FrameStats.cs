/*
 * Times every frame of a stress run after a warm-up and reports whether the run meets fixed
 * frame-time limits. FrameStats collects unscaled frame durations and per-frame enemy and effect
 * counts while the runner is in stress mode, then Finish hands them to FrameStatsSummary.From,
 * which sorts a copy to get the average, 99th percentile and worst frame. The summary, plus peak
 * figures for a worst-room stress, is logged and written to stress.txt, and a player build then
 * quits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

using UnityEngine;
using Debug = UnityEngine.Debug;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;

namespace Conflux.Game
{
    /// <summary>Pass/fail summary of a measured run's frame times.</summary>
    public readonly struct FrameStatsSummary
    {
        public const float PassAverageMs = 8.3f;
        public const float PassP99Ms = 16.7f;

        public readonly float AverageMs, P99Ms, WorstMs;
        public readonly int Frames;
        public readonly float AverageEnemies, AverageEffects;

        FrameStatsSummary(float average, float p99, float worst, int frames,
                          float enemies, float effects)
        {
            AverageMs = average; P99Ms = p99; WorstMs = worst; Frames = frames;
            AverageEnemies = enemies; AverageEffects = effects;
        }

        /// <summary>
        /// Needs at least one frame, an average of 8.3 ms or less and a 99th percentile of 16.7 ms
        /// or less.
        /// </summary>
        public bool Passes => Frames > 0 && AverageMs <= PassAverageMs && P99Ms <= PassP99Ms;

        // Nearest-rank 99th percentile.
        public static FrameStatsSummary From(IReadOnlyList<float> frameMs,
            float averageEnemies, float averageEffects)
        {
            if (frameMs.Count == 0)
                return new FrameStatsSummary(0, 0, 0, 0, averageEnemies, averageEffects);
            // Sorting a copy leaves the caller's list in recorded order.
            var sorted = new List<float>(frameMs);
            sorted.Sort();
            double sum = 0; foreach (var ms in sorted) sum += ms;
            // For 1000 frames the index is ceil(990) - 1 = 989, the 990th smallest; a single frame
            // gives index 0.
            int percentile = Math.Max(0, (int)Math.Ceiling(0.99 * sorted.Count) - 1);
            return new FrameStatsSummary((float)(sum / sorted.Count), sorted[percentile],
                sorted[sorted.Count - 1], sorted.Count, averageEnemies, averageEffects);
        }

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture,
                "frames {0}\naverage {1:0.00} ms (pass <= {6:0.0})\np99 {2:0.00} ms (pass <= {7:0.0})\n" +
                "worst {3:0.00} ms\nenemies {4:0.0}\neffects {5:0.0}\nresult {8}\n",
                Frames, AverageMs, P99Ms, WorstMs, AverageEnemies, AverageEffects,
                PassAverageMs, PassP99Ms, Passes ? "PASS" : "FAIL");
    }

    /// <summary>Warm-up, then a measured window (longer for the worst-room stress), then the
    /// result to the console and stress.txt; a player build then quits.</summary>
    public sealed class FrameStats : MonoBehaviour
    {
        public const float WarmUpSeconds = 3f, RecordSeconds = 10f;

        [SerializeField] SimRunner _runner;

        readonly List<float> _frameMs = new List<float>(4096);
        float _elapsed;
        double _enemies;
        double _effects;
        bool _done;

        void Start()
        { }

        void Update()
        {
            if (_done || _runner == null || !_runner.Stress || _runner.Loop == null)
                return;
            var worst = _runner.WorstStress;
            // A worst-room stress uses 70 s of warm-up and 20 s of recording instead of 3 s and 10
            // s.
            float warm = worst != null ? 70f : WarmUpSeconds;
            float record = worst != null ? 20f : RecordSeconds;
            _elapsed += Time.unscaledDeltaTime;
            if (_elapsed < warm) return;   // warm-up

            var world = _runner.Loop.Sim.World;
            // The frame that crosses the warm-up boundary is already counted, as is the one that
            // ends recording.
            _frameMs.Add(Time.unscaledDeltaTime * 1000f);
            _enemies += world.Enemies.Count;
            _effects += world.Effects.Count;
            if (_elapsed >= warm + record) Finish();
        }

        void Finish()
        {
            _done = true;
            // The floor of 1 only guards the division; with no frames the averages come out as
            // zero.
            int count = Math.Max(1, _frameMs.Count);
            var summary = FrameStatsSummary.From(_frameMs,
                (float)(_enemies / count), (float)(_effects / count));
            string text = summary.ToString();
            var stress = _runner.WorstStress;
            if (stress != null)
                text += string.Format(CultureInfo.InvariantCulture,
                    "worst room: peak enemies {0}, peak hazards {1}, peak snapshot {2} bytes\n",
                    stress.PeakEnemies, stress.PeakHazards, stress.PeakSnapshotBytes);
            Debug.Log("Conflux stress run:\n" + text);
            // The editor writes under a relative Logs folder; a player writes into the folder that
            // contains its data folder.
            string path = Application.isEditor
                ? Path.Combine("Logs", "stress.txt")
                : Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "stress.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllText(path, text);
            if (!Application.isEditor) Application.Quit();
        }
    }
}
