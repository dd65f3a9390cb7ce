using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using Unity.Collections;
using UnityEngine;

namespace Conflux.Game {
	/// Captures the next N rendered frames to PNG and writes the audio that accompanies them.
	/// Fixed framerate capture, so slow real-time rendering still produces an evenly spaced
	/// sequence. AudioRenderer taps the mixer as it renders, so the WAV lines up with the
	/// frames from the first sample.
	public sealed class FrameRecorder : MonoBehaviour {
		public const string AudioFile = "audio.wav";

		private readonly List<float> _samples = new List<float>();
		private string _folder;
		private int _frames;
		private bool _audio;

		public static void Record(string folder, int frames, int fps, bool audio = true) {
			Directory.CreateDirectory(folder);
			var runner = new GameObject("Frame Recorder");
			DontDestroyOnLoad(runner);
			var recorder = runner.AddComponent<FrameRecorder>();
			recorder._folder = folder;
			recorder._frames = frames;
			recorder._audio = audio;
			// With a capture frame rate set, game time moves by 1/fps each frame however long
			// rendering takes, so the frames stay evenly spaced.
			Time.captureFramerate = fps;
			// A failed start leaves the whole sequence without audio.
			if (audio) {
				recorder._audio = AudioRenderer.Start();
			}
			recorder.StartCoroutine(recorder.Run());
		}

		private IEnumerator Run() {
			double frameMs = 1000d / Time.captureFramerate;
			var clock = Stopwatch.StartNew();
			int late = 0;
			double worst = 0;
			for (int i = 0; i < _frames; i++) {
				// The screenshot is taken after the frame has finished rendering.
				yield return new WaitForEndOfFrame();
				// Four-digit names sort in order up to 10000 frames; later ones still save but
				// grow longer.
				string shot = Path.Combine(_folder, i.ToString("0000") + ".png");
				ScreenCapture.CaptureScreenshot(shot);
				if (_audio) {
					RenderAudio();
				}
				// A frame finished inside its slot waits out the remainder, so the sequence is
				// paced by the frame clock. Arriving more than a frame late is counted and
				// reported once at the end rather than logged as it happens.
				double behind = clock.Elapsed.TotalMilliseconds - (i + 1) * frameMs;
				if (behind < 0d) {
					// Sleeping out the slot holds capture to real-time speed, so audio is not
					// rendered ahead of playback.
					Thread.Sleep((int)-behind);
				} else if (behind > frameMs) {
					late++;
					worst = Math.Max(worst, behind);
				}
			}
			// Setting 0 returns the game to real-time stepping before the audio is written.
			Time.captureFramerate = 0;
			UnityEngine.Debug.Log($"[FrameRecorder] {_frames} frames to {_folder}; {late} more than a frame behind real time (worst {worst:0} ms).");
			if (_audio) {
				AudioRenderer.Stop();
				WriteWav(Path.Combine(_folder, AudioFile), _samples, AudioSettings.outputSampleRate, Channels());
			}
			Destroy(gameObject);
		}

		private void RenderAudio() {
			// The sample count is per channel, so it is multiplied by the channel count to size
			// the interleaved buffer.
			int n = AudioRenderer.GetSampleCountForCaptureFrame() * Channels();
			if (n <= 0) {
				return;
			}
			using (var buffer = new NativeArray<float>(n, Allocator.Temp)) {
				AudioRenderer.Render(buffer);
				for (int i = 0; i < n; i++) {
					_samples.Add(buffer[i]);
				}
			}
		}

		private static int Channels() {
			switch (AudioSettings.speakerMode) {
				case AudioSpeakerMode.Mono:   return 1;
				case AudioSpeakerMode.Quad:   return 4;
				case AudioSpeakerMode.Surround: return 5;
				case AudioSpeakerMode.Mode5point1: return 6;
				case AudioSpeakerMode.Mode7point1: return 8;
				default:                      return 2;
			}
		}

		private static void WriteWav(string path, List<float> samples, int rate, int channels) {
			using (var writer = new BinaryWriter(File.Create(path))) {
				// Each float sample takes 4 bytes.
				int dataSize = samples.Count * 4;
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				// The RIFF size counts everything after this field: 36 header bytes plus the data.
				writer.Write(36 + dataSize);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)3); // IEEE float — no conversion, no dither, nothing touched
				writer.Write((short)channels);
				writer.Write(rate);
				// Byte rate: at 48000 Hz stereo that is 48000 * 2 * 4 = 384000.
				writer.Write(rate * channels * 4);
				writer.Write((short)(channels * 4));
				writer.Write((short)32);
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(dataSize);
				foreach (float sample in samples) {
					writer.Write(sample);
				}
			}
		}
	}
}
