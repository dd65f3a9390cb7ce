/*
 * Simulates an unreliable receive path. Each incoming packet is dropped with a set percentage
 * chance, or else copied into one of 128 fixed slots with a due time of now plus delay plus random
 * jitter. Drain later hands due packets to a callback, earliest due first, while counters track
 * queued, dropped and delivered packets.
 */
using System;

namespace Conflux.Net
{
	public sealed class AuthorityReceiveImpairment
	{
		const int Capacity = 128, MaximumBytes = 1024;
		readonly byte[][] _bytes = new byte[Capacity][];
		readonly int[] _peers = new int[Capacity];
		readonly int[] _lengths = new int[Capacity];
		readonly double[] _due = new double[Capacity];
		readonly int _loss;
		readonly double _jitter;
		readonly double _delay;
		/// <summary>
		/// xorshift32 state; a zero seed becomes 1 because a zero state would stay zero forever.
		/// </summary>
		uint _random;
		public int Queued { get; private set; }
		public long Dropped { get; private set; }
		public long Delivered { get; private set; }

		public AuthorityReceiveImpairment(int lossPercent, int jitterMilliseconds, uint seed,
			int delayMilliseconds = 0)
		{
			if (lossPercent < 0 || lossPercent > 100 || jitterMilliseconds < 0 ||
				jitterMilliseconds > 1000 || delayMilliseconds < 0 ||
				delayMilliseconds > 1000)
				throw new ArgumentOutOfRangeException();
			_loss = lossPercent; _jitter = jitterMilliseconds / 1000d;
			_random = seed == 0 ? 1u : seed; _delay = delayMilliseconds / 1000d;
			for (int i = 0; i < Capacity; i++)
				_bytes[i] = new byte[MaximumBytes];
		}

		uint Random()
		{
			_random ^= _random << 13;
			_random ^= _random >> 17;
			_random ^= _random << 5;
			return _random;
		}

		public void Receive(int peer, byte[] bytes, int length, double now)
		{
			if (bytes == null || length < 1 || length > bytes.Length || length > MaximumBytes ||
				double.IsNaN(now) || double.IsInfinity(now))
				throw new ArgumentOutOfRangeException();
			// A lossPercent of 0 never drops and 100 always drops, since the remainder lies in
			// 0..99. A full queue also counts as a drop.
			if (Random() % 100 < _loss)
			{
				Dropped++; return;
			}
			for (int i = 0; i < Capacity; i++)
				if (_lengths[i] == 0)
				{
					Buffer.BlockCopy(bytes, 0, _bytes[i], 0, length);
					_peers[i] = peer; _lengths[i] = length;
					// Jitter scales a random fraction of at most 1 by the configured seconds; a
					// length of 0 marks a slot as free.
					_due[i] = now + _delay + Random() / 4294967295.0 * _jitter;
					Queued++; return;
				}
			Dropped++;
		}

		/// <summary>
		/// Delivers at most 128 due packets per call, picking the smallest due time on each pass,
		/// with ties going to the lower slot. The slot is freed before the callback runs, so the
		/// buffer passed in must be used before the next Receive can reuse it.
		/// </summary>
		public void Drain(double now, Action<int, byte[], int> receive)
		{
			for (int pass = 0; pass < Capacity; pass++)
			{
				int selected = -1;
				for (int i = 0; i < Capacity; i++)
					if (_lengths[i] > 0 && _due[i] <= now &&
						(selected < 0 || _due[i] < _due[selected]))
						selected = i;
				if (selected < 0) return;
				int length = _lengths[selected];
				_lengths[selected] = 0; Queued--; Delivered++;
				if (receive != null)
					receive(_peers[selected], _bytes[selected], length);
			}
		}
	}
}
