using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Conflux.Characters;

namespace Conflux.Game {
	/// The display and graphics settings of the options menu, applied from the player profile.
	public static class DisplayOptions {
		/// The MSAA sample count set on the pipeline asset outside phones.
		public const int MsaaSamples = 4;

		/// Every resolution the platform offers, in the order offered, duplicates dropped.
		public static List<Vector2Int> Resolutions() {
			var result = new List<Vector2Int>();
			foreach (Resolution r in Screen.resolutions) {
				var size = new Vector2Int(r.width, r.height);
				// Screen.resolutions lists each size once per refresh rate, so sizes repeat; the
				// first one offered keeps its place.
				if (!result.Contains(size)) {
					result.Add(size);
				}
			}
			return result;
		}

		public static FullScreenMode ModeOf(WindowMode mode) {
			switch (mode) {
				case WindowMode.Fullscreen: return FullScreenMode.ExclusiveFullScreen;
				case WindowMode.Borderless: return FullScreenMode.FullScreenWindow;
				default: return FullScreenMode.Windowed;
			}
		}

		public static WindowMode WindowModeOf(FullScreenMode mode) {
			switch (mode) {
				case FullScreenMode.ExclusiveFullScreen: return WindowMode.Fullscreen;
				case FullScreenMode.FullScreenWindow: return WindowMode.Borderless;
				default: return WindowMode.Windowed;
			}
		}

		/// The frame rate the build asks the platform for, and -1 when it should not ask for
		/// one at all: on desktop only a cap without vsync is asked for. Phones always get a
		/// target, 60 unless the player set a cap, because vsync is never on there.
		public static int FrameTarget(ProfileData data, bool mobile) {
			if (!mobile) {
				// A cap of 0 or less means none, and with vsync on the display sets the pace
				// instead.
				return (!data.vsync && data.frameCap > 0) ? data.frameCap : -1;
			}
			return data.frameCap <= 0 ? 60 : data.frameCap;
		}

		/// Applies the vsync and frame-rate settings. The state is recomputed rather than
		/// tracked, so toggling vsync back off restores the player's own cap.
		public static void ApplyFrame(ProfileData data) {
			// Vsync is forced off on phones whatever the profile says, matching FrameTarget's
			// mobile branch.
			QualitySettings.vSyncCount = Application.isMobilePlatform || !data.vsync ? 0 : 1;
			Application.targetFrameRate = FrameTarget(data, Application.isMobilePlatform);
		}

		/// Applies the stored shadow choice through CameraRig.
		public static void ApplyShadows(ProfileData data) {
			CameraRig.SetShadowsEnabled(!data.disableShadows);
		}

		/// Applies the stored display choice, when there is one and the platform is not a
		/// phone. A missing width or height falls back to the current resolution.
		public static void ApplyDisplay(ProfileData data) {
			if (!data.displaySet || Application.isMobilePlatform) {
				return;
			}
			Resolution now = Screen.currentResolution;
			// Width and height fall back separately, so a profile with only a width keeps the
			// current height.
			int width = data.width > 0 ? data.width : now.width;
			int height = data.height > 0 ? data.height : now.height;
			Screen.SetResolution(width, height, ModeOf(data.windowMode));
		}

		/// The boot-time apply. An explicit -screen- command line argument wins over the
		/// stored display choice, and the editor applies nothing at all.
		public static void ApplyAtBoot(ProfileData data, string[] args) {
			if (Application.isEditor) {
				return;
			}
			// Phones take their own graphics path; the fixed 4x MSAA applies only elsewhere.
			if (Application.isMobilePlatform) {
				MobileGraphicsOptions.Apply(data);
			} else {
				ApplyAntiAliasing();
			}
			ApplyShadows(data);
			ApplyFrame(data);
			// Any argument starting with -screen- skips only the stored resolution and window
			// mode; shadows and frame rate are still applied.
			foreach (string a in args) {
				if (a.StartsWith("-screen-")) {
					return;
				}
			}
			ApplyDisplay(data);
		}

		/// Sets the MSAA sample count on the active Universal pipeline asset, if there is one.
		public static void ApplyAntiAliasing() {
			if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp) {
				urp.msaaSampleCount = MsaaSamples;
			}
		}
	}
}
