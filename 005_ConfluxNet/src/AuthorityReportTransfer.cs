/*
 * Sends one large byte record per phase to a peer as numbered segments of at most 992 bytes. Each
 * segment sits behind a 32-byte header carrying a magic value, the action scope identity, the
 * phase, the total length and the segment index. The sender keeps up to eight unacknowledged
 * segments in flight and rewinds to the first unacknowledged one when its retry timer expires. The
 * receiver accepts segments strictly in order and acknowledges with the count received so far.
 */
using System;

namespace Conflux.Net
{
	// A bounded, windowed transfer for rare large control records with
	// cumulative acknowledgement and timed retransmission.
	public sealed class AuthorityReportTransfer
	{
		public const int MaximumBytes = 1048576, DataMagic = unchecked((int)0x31525047), AckMagic = unchecked((int)0x31415247);
		/// <summary>
		/// Header plus Payload is 1024, the packet size WriteNext requires and Receive accepts at
		/// most. Example: a 2000-byte record takes 3 segments of 992, 992 and 16 bytes.
		/// </summary>
		const int Header = 32, Payload = 992, Window = 8;
		byte[] _send, _receive;
		/// <summary>
		/// _ack counts segments the peer has confirmed, _next is the next segment to send and _sent
		/// the highest count ever sent; _received counts segments stored in order.
		/// </summary>
		int _sendPhase, _ack, _next, _sent, _receivePhase, _received;
		double _retry;

		public bool Acknowledged => _send != null && _ack == Parts(_send.Length);
		public int CompletedPhase => _receive != null && _received == Parts(_receive.Length) ? _receivePhase : 0;
		public byte[] CopyCompleted() { return CompletedPhase > 0 ? (byte[])_receive.Clone() : null; }
		static int Parts(int length) { return (length + Payload - 1) / Payload; }

		/// <summary>
		/// Phases must strictly increase. The bytes are cloned and all progress resets, with _retry
		/// at 0 so the first WriteNext starts at once.
		/// </summary>
		public bool Publish(int phase, byte[] bytes)
		{
			if (phase <= _sendPhase || bytes == null || bytes.Length < 1 || bytes.Length > MaximumBytes)
				return false;
			_send = (byte[])bytes.Clone(); _sendPhase = phase; _ack = _next = _sent = 0; _retry = 0;
			return true;
		}

		public int WriteNext(AuthorityActionScope scope, double now, byte[] packet)
		{
			if (_send == null || Acknowledged || scope.PhaseEpoch < _sendPhase || packet == null ||
				packet.Length < 1024 || double.IsNaN(now) || double.IsInfinity(now) || now < 0)
				return 0;
			// Once now reaches the retry time, sending restarts from the first unacknowledged
			// segment and the next retry is set 0.15 later, in now's units.
			if (now >= _retry) { _next = _ack; _retry = now + .15; }
			// Returns 0 instead of sending beyond eight segments past _ack or past the last
			// segment.
			if (_next >= Math.Min(Parts(_send.Length), _ack + Window)) return 0;
			WriteHeader(packet, DataMagic, scope, _sendPhase, _send.Length, _next);
			int start = _next * Payload, length = Math.Min(Payload, _send.Length - start);
			Buffer.BlockCopy(_send, start, packet, Header, length); _next++;
			if (_next > _sent) _sent = _next;
			return Header + length;
		}

		public bool Receive(AuthorityActionScope scope, byte[] packet, int length)
		{
			if (!Matches(scope, packet, length, DataMagic) || length > 1024) return false;
			int phase = Read(packet, 20), total = Read(packet, 24), index = Read(packet, 28);
			if (phase < _receivePhase || phase < 1 || phase > scope.PhaseEpoch ||
				total < 1 || total > MaximumBytes || index < 0 || index >= Parts(total) ||
				length != Header + Math.Min(Payload, total - index * Payload)) return false;
			if (phase > _receivePhase)
			{
				// A new phase must start at its first segment, otherwise a late
				// segment could discard in-progress progress while still failing
				// to establish a complete generation.
				if (index != 0) return false;
				_receive = new byte[total]; _receivePhase = phase; _received = 0;
			}
			// Only the next expected index is stored, so duplicates and out-of-order segments are
			// dropped and left to the sender's retransmission.
			if (_receive == null || total != _receive.Length || index != _received) return false;
			Buffer.BlockCopy(packet, Header, _receive, index * Payload, length - Header);
			_received++;
			return CompletedPhase > 0;
		}

		public int WriteAcknowledgement(AuthorityActionScope scope, byte[] packet)
		{
			// The index field carries the cumulative count of segments received.
			if (_receive == null || _received == 0 || packet == null || packet.Length < Header) return 0;
			WriteHeader(packet, AckMagic, scope, _receivePhase, _receive.Length, _received);
			return Header;
		}

		public bool ReceiveAcknowledgement(AuthorityActionScope scope, byte[] packet, int length)
		{
			if (_send == null || length != Header || !Matches(scope, packet, length, AckMagic) ||
				Read(packet, 20) != _sendPhase || Read(packet, 24) != _send.Length) return false;
			int ack = Read(packet, 28);
			// Stale or repeated acks, and acks for segments never sent, are ignored; moving _next
			// up avoids resending confirmed segments.
			if (ack <= _ack || ack > _sent || ack > Parts(_send.Length)) return false;
			_ack = ack; if (_next < ack) _next = ack; return true;
		}

		static bool Matches(AuthorityActionScope scope, byte[] packet, int length, int magic)
		{
			return packet != null && length >= Header && length <= packet.Length &&
				Read(packet, 0) == magic && Read(packet, 4) == scope.Session &&
				Read(packet, 8) == scope.SeatId && Read(packet, 12) == scope.OccupantGeneration &&
				Read(packet, 16) == scope.ConnectionGeneration;
		}

		static void WriteHeader(byte[] packet, int magic, AuthorityActionScope scope, int phase, int total, int index)
		{
			Put(packet, 0, magic); Put(packet, 4, scope.Session); Put(packet, 8, scope.SeatId);
			Put(packet, 12, scope.OccupantGeneration); Put(packet, 16, scope.ConnectionGeneration);
			Put(packet, 20, phase); Put(packet, 24, total); Put(packet, 28, index);
		}

		static int Read(byte[] bytes, int offset) { return AuthorityGameStateWire.Int(bytes, offset); }
		/// <summary>
		/// Writes the low byte first; AuthorityGameStateWire.Int must decode the same order for
		/// headers to round-trip.
		/// </summary>
		static void Put(byte[] bytes, int offset, int value)
		{
			for (int i = 0; i < 4; i++) bytes[offset + i] = (byte)(value >> (i * 8));
		}
	}
}
