using Conflux.Sim;

namespace Conflux.Game
{
	/// <summary>
	/// Press bits gather between polls and are cleared by Take.
	/// </summary>
	public struct ButtonLatch
	{
		private Buttons _pressed;

		/// <summary>A tap counts toward the next poll even if both transitions landed before it.</summary>
		public void NotePressed(Buttons buttons)
		{
			_pressed |= buttons;
		}

		public Buttons Take(Buttons held)
		{
			return Take(held, out _);
		}

		public Buttons Take(Buttons held, out Buttons pressed)
		{
			pressed = _pressed;
			_pressed = Buttons.None;
			// A held button and one tapped since the last poll both show as down.
			return held | pressed;
		}
	}
}
