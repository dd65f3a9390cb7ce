/*
 * Shared fade opacity, reset to zero at subsystem registration even without domain reload.
 */
using UnityEngine;

namespace Conflux.Game
{
	public static class BootFadeLevel
	{
		public static float Opacity;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetForDomainReloadOff()
		{
			Opacity = 0f;
		}
	}
}
