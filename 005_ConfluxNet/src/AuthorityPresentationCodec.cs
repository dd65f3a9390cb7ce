/*
 * Turns an authority presentation batch into a flat little-endian packet, and reads such a packet
 * back with validation. Write sizes the packet with BytesFor and then emits a fixed header
 * followed by five sections in order: contexts, events, ended entries, bursts and strikes. TryRead
 * reads them in the same order, so the field order in the writer and reader methods must stay
 * matched. A context is sent either whole or as a span patch against an earlier matching context,
 * and PatchBase makes that choice for both sizing and writing. TryRead decodes into a private
 * staging batch and copies it to the caller's batch only after every check passes. PackSimEvent
 * and ReadPackedSimEvent give a separate bitmask encoding for a single sim event.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
	public sealed partial class AuthorityPresentationCodec
	{
		private const int Magic=0x50584643; // "CFXP" little-endian.
		private const int Revision=2;
		/// <summary>
		/// Five 4-byte ints (magic, revision, phase epoch, room generation, last tick), one
		/// discontinuity byte, then five 4-byte section counts: 20+1+20=41.
		/// </summary>
		private const int HeaderBytes=41;
		/// <summary>
		/// 12 bytes give 96 mask bits, enough for one bit per byte of the 90-byte fixed sim event.
		/// </summary>
		private const int EventMaskBytes=12;
		// stamp and ordinal · sim event · link count
		private const int EventBytes=110;
		// fixed-width sim event fields
		private const int SimEventBytes=90;
		/// <summary>
		/// Mode byte after each context header: Full is followed by the raw payload, Patch by base
		/// index, span count and the spans.
		/// </summary>
		private const byte Full=1,Patch=2;
		/// <summary>
		/// Scratch buffer where TryRead assembles each context payload; its size is also the
		/// largest context length TryRead accepts.
		/// </summary>
		private readonly byte[] _record=new byte[262144];
		/// <summary>
		/// TryRead decodes into this batch and copies it to the target only on success, so a
		/// rejected packet leaves the target unchanged.
		/// </summary>
		private readonly AuthorityPresentationBatch _staging;
		/// <summary>
		/// One slot per context index; the value AuthorityPresentationRecords.Read returns is
		/// passed back to it on the next read of the same index.
		/// </summary>
		private readonly object[] _validated;

		public AuthorityPresentationCodec():this(AuthorityPresentationLimits.Default)
		{
		}

		/// <summary>
		/// TryRead refuses any target whose limits differ from the limits given here, because the
		/// staging batch and _validated are sized from them.
		/// </summary>
		public AuthorityPresentationCodec(AuthorityPresentationLimits limits)
		{
			_staging=new AuthorityPresentationBatch(limits);
			_validated=new object[limits.Contexts];
		}

		public static int BytesFor(AuthorityPresentationBatch batch)
		{
			// Exact packet size. Each context header is 10 bytes (kind 1, id 4, length 4, mode 1)
			// and each ended entry is four ints. An event is 16 bytes of stamp and ordinal, 90
			// event bytes and a 4-byte link count, plus 4 per link. Checked arithmetic throws
			// OverflowException instead of wrapping.
			int bytes=checked(HeaderBytes+batch.ContextCount*10+batch.EndedCount*16);
			// Each context carries either its whole payload or a patch
			// against an earlier context of the same packet.
			for(int i=0;i<batch.ContextCount;i++)
			{
				// patchBytes is the full payload length, or the smaller patch size when a base is
				// chosen.
				PatchBase(batch,i,out int patchBytes,out int _);
				bytes=checked(bytes+patchBytes);
			}
			for(int i=0;i<batch.EventCount;i++)
				bytes=checked(bytes+EventBytes+batch.Event(i).ContextCount*4);
			for(int i=0;i<batch.BurstCount;i++)
			{
				// 294 = 12 stamp + 192 attack + 4 hazard + 40 footprint + 4 reaction + 1 flag + 40
				// third capsule + 1 frost flag. The optional 45 is shape byte, two vectors, half
				// width and source id.
				int optional=batch.Burst(i).Value.Frost.HasValue?45:0;
				bytes=checked(bytes+294+optional);
			}
			for(int i=0;i<batch.StrikeCount;i++)
			{
				int optional=batch.Strike(i).Value.Frost.HasValue?45:0;
				// 142 = 12 stamp + 4 reaction + 40 A + 4 hazard + 40 B + 1 flag + 40 third + 1
				// frost flag.
				bytes=checked(bytes+142+optional);
			}
			return bytes;
		}

		// Delta is a compact wire diff, never authoritative. Choose one already
		// encoded earlier same-id/same-length base when whole-context Replace
		// would require accepting more transport bytes; otherwise keep the
		// simpler self-contained Replace.
		private static int PatchBase(AuthorityPresentationBatch batch,int index,
			out int bytes,out int spans)
		{
			AuthorityPresentationContext context=batch.Context(index);
			bytes=context.Length;
			spans=0;
			int bestBase=-1;
			var value=batch.Payload(index);
			// Scanning backward takes the nearest earlier match, not the match with the fewest
			// differing bytes.
			for(int baseIndex=index-1;baseIndex>=0;baseIndex--)
			{
				AuthorityPresentationContext candidate=batch.Context(baseIndex);
				if(candidate.Kind!=context.Kind || candidate.Id!=context.Id ||
					candidate.Length!=context.Length)
				{
					continue;
				}
				bestBase=baseIndex;
				break;
			}
			if(bestBase<0)
				return -1;
			var basePayload=batch.Payload(bestBase);
			int changed=0;
			// Counts maximal runs of differing bytes. Example, 100-byte payload where bytes 1 and
			// 2 differ: one span, two changed bytes, patch = 8+8+2 = 18 < 100, so a patch is
			// chosen. For a 4-byte payload the same diff gives 18 >= 4, so the context is sent
			// Full.
			for(int i=0;i<value.Length;)
			{
				if(value[i]==basePayload[i]) { i++; continue; }
				spans++;
				do { changed++; i++; }
				while(i<value.Length && value[i]!=basePayload[i]);
			}
			// Header plus one offset/length row per changed span and the
			// replacement payload. Equal bytes are not worth receiver work.
			int patchBytes=checked(8+spans*8+changed);
			// No spans means an identical payload. That is sent Full rather than as an empty
			// patch, which TryRead would reject.
			if(spans==0 || patchBytes>=value.Length)
				return -1;
			bytes=patchBytes;
			return bestBase;
		}

		public static int Write(AuthorityPresentationBatch batch,byte[] buffer,int offset=0)
		{
			int total=BytesFor(batch);
			// Comparing offset against buffer.Length-total avoids computing offset+total. Both
			// checks throw ArgumentException before anything is written.
			if(buffer==null || offset<0 || offset>buffer.Length-total)
				throw new ArgumentException("Presentation output buffer too small");
			if(batch.PhaseEpoch<1 || batch.RoomGeneration<1 || batch.LastTick<0)
				throw new ArgumentException("Invalid presentation stamp");
			var w=new Writer(new Span<byte>(buffer,offset,total));
			w.I32(Magic);
			w.I32(Revision);
			w.I32(batch.PhaseEpoch);
			w.I32(batch.RoomGeneration);
			w.I32(batch.LastTick);
			w.Bool(batch.Discontinuity);
			w.I32(batch.ContextCount);
			w.I32(batch.EventCount);
			w.I32(batch.EndedCount);
			w.I32(batch.BurstCount);
			w.I32(batch.StrikeCount);
			for(int i=0;i<batch.ContextCount;i++)
			{
				AuthorityPresentationContext context=batch.Context(i);
				// The span loop below must split runs exactly as PatchBase does; otherwise the
				// written size drifts from BytesFor and the final budget check throws.
				int baseIndex=PatchBase(batch,i,out int patchBytes,out int spans);
				w.Byte(context.Kind);
				w.I32(context.Id);
				w.I32(context.Length);
				w.Byte(baseIndex<0 ? Full : Patch);
				var value=batch.Payload(i);
				if(baseIndex<0)
				{
					w.Bytes(value);
					continue;
				}
				// The base is a position within this same batch, which the reader checks is
				// earlier than the current context.
				w.I32(baseIndex);
				w.I32(spans);
				var old=batch.Payload(baseIndex);
				for(int at=0;at<value.Length;)
				{
					if(value[at]==old[at]) { at++; continue; }
					int start=at;
					do { at++; }
					while(at<value.Length && value[at]!=old[at]);
					w.I32(start);
					w.I32(at-start);
					w.Bytes(value[start..at]);
				}
			}
			for(int i=0;i<batch.EventCount;i++)
			{
				AuthorityPresentationEvent value=batch.Event(i);
				w.I32(value.PhaseEpoch);
				w.I32(value.RoomGeneration);
				w.I32(value.Tick);
				w.I32(value.Ordinal);
				// Writes the same fixed 90-byte layout that ReadEvent parses, not the packed mask
				// form.
				WriteEvent(ref w,value.Value);
				w.I32(value.ContextCount);
				for(int c=0;c<value.ContextCount;c++)
					w.I32(batch.EventContext(i,c));
			}
			for(int i=0;i<batch.EndedCount;i++)
			{
				AuthorityPresentationEnded value=batch.Ended(i);
				w.I32(value.PhaseEpoch); w.I32(value.RoomGeneration);
				w.I32(value.Tick); w.I32(value.Context);
			}
			for(int i=0;i<batch.BurstCount;i++)
			{
				AuthorityPresentationBurst value=batch.Burst(i);
				BurstLabel burst=value.Value;
				w.I32(value.PhaseEpoch); w.I32(value.RoomGeneration);
				w.I32(burst.Tick); WriteAttack(ref w,burst.Attack);
				w.I32(value.HazardContext);
				w.Capsule(burst.Footprint); w.I32((int)burst.Reaction);
				w.Bool(burst.HasThird); w.Capsule(burst.Third); w.Frost(burst.Frost);
			}
			for(int i=0;i<batch.StrikeCount;i++)
			{
				AuthorityPresentationStrike value=batch.Strike(i);
				StrikeLabel strike=value.Value;
				w.I32(value.PhaseEpoch); w.I32(value.RoomGeneration);
				w.I32(strike.Tick); w.I32((int)strike.Reaction);
				w.Capsule(strike.A); w.I32(value.HazardContext);
				w.Capsule(strike.B); w.Bool(strike.HasThird); w.Capsule(strike.Third);
				w.Frost(strike.Frost);
			}
			// Detects any disagreement between the size formula in BytesFor and the fields
			// actually written.
			if(w.Written!=total)
				throw new InvalidOperationException("Presentation byte budget mismatch");
			return total;
		}

		public bool TryRead(ReadOnlySpan<byte> buffer,AuthorityPresentationBatch target,
			out AuthorityGameFailure failure)
		{
			// Default reason for rejection. Only a null target, mismatched limits and a wrong
			// revision report something more specific.
			failure=AuthorityGameFailure.InvalidPacket;
			if(target==null) { failure=AuthorityGameFailure.InvalidArgument; return false; }
			AuthorityPresentationLimits limits=target.Limits;
			if(!limits.Equals(_staging.Limits))
			{
				failure=AuthorityGameFailure.CapacityMismatch;
				return false;
			}
			try
			{
				var r=new Reader(buffer);
				_staging.Clear(false);
				if(r.I32()!=Magic)
					return false;
				if(r.I32()!=Revision) { failure=AuthorityGameFailure.UnsupportedRevision; return false; }
				_staging.PhaseEpoch=r.I32();
				_staging.RoomGeneration=r.I32();
				_staging.LastTick=r.I32();
				_staging.Discontinuity=r.Bool();
				if(_staging.PhaseEpoch<1 || _staging.RoomGeneration<1 || _staging.LastTick<0)
					return false;
				// Count rejects negative values and values above the limit; bursts and strikes
				// share the Labels limit.
				int contexts=r.Count(limits.Contexts),events=r.Count(limits.Events),
					ended=r.Count(limits.Ended),bursts=r.Count(limits.Labels),
					strikes=r.Count(limits.Labels);
				// A discontinuity packet must be header-only; any nonzero section count rejects
				// it.
				if(_staging.Discontinuity && (contexts|events|ended|bursts|strikes)!=0)
					return false;
				for(int i=0;i<contexts;i++)
				{
					byte kind=r.Byte(); int id=r.I32();
					// Context length must lie in 1..262144, the scratch buffer size.
					int length=r.Count(_record.Length);
					if(length==0)
						return false;
					byte mode=r.Byte();
					if(mode==Full)
					{
						var value=r.Bytes(length);
						value.CopyTo(_record);
					}
					else if(mode==Patch)
					{
						int baseIndex=r.I32();
						// Only an earlier context of this packet may serve as
						// base, which rules out forward and cyclic references.
						if(baseIndex<0 || baseIndex>=i)
							return false;
						AuthorityPresentationContext basis=_staging.Context(baseIndex);
						if(basis.Kind!=kind || basis.Id!=id || basis.Length!=length)
							return false;
						var old=_staging.Payload(baseIndex);
						old.CopyTo(_record);
						// A patch needs at least one span and at most one span per payload byte.
						int spans=r.Count(length);
						int previousEnd=0;
						if(spans<1)
							return false;
						for(int span=0;span<spans;span++)
						{
							int start=r.I32(), count=r.Count(length);
							// Increasing, non-overlapping spans keep the diff canonical.
							if(count<1 || start<previousEnd || start>length-count)
								return false;
							var fresh=r.Bytes(count);
							fresh.CopyTo(_record.AsSpan(start,count));
							previousEnd=start+count;
						}
					}
					else
					{
						return false;
					}
					// Decodes the assembled record for its kind, and any exception it throws is
					// caught below as a rejection.
					_validated[i]=AuthorityPresentationRecords.Read(kind,id,_record,length,
						_validated[i],SkillTree.Full);
					// The staging index must equal the wire index, because patch bases and event
					// links refer to contexts by position.
					if(_staging.AddContext(kind,id,
						new ReadOnlySpan<byte>(_record,0,length))!=i)
						return false;
				}
				// Within the event section, ticks never decrease, ordinals strictly increase
				// within a tick, and rooms never decrease. Example: (tick 5, ordinal 2) then (5,
				// 2) fails; (6, 0) passes.
				int lastTick=-1,lastOrdinal=-1,lastRoom=1;
				for(int i=0;i<events;i++)
				{
					int phase=r.I32(), room=r.I32(), tick=r.I32(), ordinal=r.I32();
					SimEvent value=ReadEvent(ref r);
					Stamp(phase,room,tick);
					if(ordinal<0 || tick<lastTick || tick==lastTick && ordinal<=lastOrdinal ||
						room<lastRoom)
					{
						return false;
					}
					lastTick=tick; lastOrdinal=ordinal; lastRoom=room;
					int slot=_staging.AddEvent(phase,room,tick,ordinal,in value);
					// An event may link at most 32 contexts.
					int links=r.Count(32);
					for(int c=0;c<links;c++)
					{
						int context=r.I32();
						// Links may only name contexts of this packet.
						if((uint)context>=(uint)contexts)
							return false;
						AuthorityPresentationContext item=_staging.Context(context);
						// A context identity may appear only once per event.
						for(int old=0;old<c;old++)
						{
							AuthorityPresentationContext prior=
								_staging.Context(_staging.EventContext(slot,old));
							if(prior.Kind==item.Kind && prior.Id==item.Id)
								return false;
						}
						_staging.AddEventContext(slot,context);
					}
					// Confirms the staging batch stored every link.
					if(_staging.Event(slot).ContextCount!=links)
						return false;
				}
				for(int i=0;i<ended;i++)
				{
					int phase=r.I32(), room=r.I32(), tick=r.I32(), context=r.I32();
					Stamp(phase,room,tick);
					// An ended entry must point at an Effect-kind context of this packet.
					Kind(context,GameRecordKind.Effect);
					_staging.EndedStorage[_staging.EndedCount++]=
						new AuthorityPresentationEnded(phase,room,tick,context);
				}
				for(int i=0;i<bursts;i++)
				{
					int phase=r.I32(), room=r.I32(), tick=r.I32();
					EnemyAttackDecl attack=ReadAttack(ref r);
					int hazard=r.I32();
					// A hazard of -1 means no hazard; any other value must name a Hazard-kind
					// context.
					Stamp(phase,room,tick); OptionalHazard(hazard);
					var burst=new BurstLabel{Tick=tick,Attack=attack,
						Footprint=r.Capsule(),Reaction=(ReactedState)r.I32(),
						HasThird=r.Bool(),Third=r.Capsule(),Frost=r.Frost()};
					EnumValue(burst.Reaction);
					_staging.BurstStorage[_staging.BurstCount++]=
						new AuthorityPresentationBurst(phase,room,burst,hazard);
				}
				for(int i=0;i<strikes;i++)
				{
					int phase=r.I32(), room=r.I32(), tick=r.I32();
					// Object initializers evaluate left to right, so this matches Write's
					// interleaved strike field order.
					var strike=new StrikeLabel{Tick=tick,Reaction=(ReactedState)r.I32(),A=r.Capsule()};
					int hazard=r.I32(); Stamp(phase,room,tick); OptionalHazard(hazard);
					strike.B=r.Capsule(); strike.HasThird=r.Bool();
					strike.Third=r.Capsule(); strike.Frost=r.Frost();
					EnumValue(strike.Reaction);
					_staging.StrikeStorage[_staging.StrikeCount++]=
						new AuthorityPresentationStrike(phase,room,strike,hazard);
				}
				// Trailing bytes after the last strike make the packet invalid.
				if(r.Remaining!=0) return false;
				_staging.CopyTo(target);
				failure=AuthorityGameFailure.None;
				return true;
			}
			catch(ArgumentException) { return false; }
			catch(InvalidOperationException) { return false; }
			catch(OverflowException) { return false; }
		}

		/// <summary>
		/// Each entry must share the header's phase epoch and lie within rooms 1..RoomGeneration
		/// and ticks 0..LastTick. The throw becomes a false return in TryRead.
		/// </summary>
		private void Stamp(int phase,int room,int tick)
		{
			if(phase!=_staging.PhaseEpoch || room<1 || room>_staging.RoomGeneration ||
				tick<0 || tick>_staging.LastTick)
				throw new ArgumentException("Presentation stamp mismatch");
		}
		private void Kind(int context,GameRecordKind kind)
		{
			// The uint cast sends negative indexes above any count, so one comparison rejects both
			// ends.
			if((uint)context>=(uint)_staging.ContextCount ||
				_staging.Context(context).Kind!=(byte)kind)
				throw new ArgumentException("Presentation context kind mismatch");
		}
		private void OptionalHazard(int context)
		{
			if(context!=-1) Kind(context,GameRecordKind.Hazard);
		}
		private static void EnumValue<T>(T value) where T:struct,Enum
		{
			// Only declared enum members pass, so undeclared integers and flag combinations are
			// rejected.
			if(!Values<T>.Known.Contains(value))
				throw new ArgumentException("Unknown presentation selector");
		}

		internal static bool SameEvent(in SimEvent a,in SimEvent b)
		{
			// Compares exactly the fields WriteEvent puts on the wire, so events that are equal
			// here encode to identical bytes.
			return a.Type==b.Type && a.Subject==b.Subject && a.Other==b.Other &&
				a.Position==b.Position && a.SegmentEnd==b.SegmentEnd &&
				a.Amount==b.Amount && a.Element==b.Element && a.Reaction==b.Reaction &&
				a.Ability==b.Ability && a.Status==b.Status &&
				a.OtherElement==b.OtherElement && a.FromArea==b.FromArea &&
				a.Group==b.Group && a.Owner==b.Owner &&
				a.ReactionAmount==b.ReactionAmount && a.Crit==b.Crit;
		}

		// One bit per stable `SimEvent` wire byte.
		internal static int PackSimEvent(Span<byte> output,in SimEvent value)
		{
			// Encodes to the fixed 90-byte layout first. Bit i of the 12-byte mask marks nonzero
			// byte i, and only those bytes follow the mask. With an empty output it only measures:
			// an event with 7 nonzero bytes gives 12+7=19.
			Span<byte> fields=stackalloc byte[SimEventBytes];
			var w=new Writer(fields);
			WriteEvent(ref w,value);
			if(!output.IsEmpty) output[..EventMaskBytes].Clear();
			int written=EventMaskBytes;
			for(int i=0;i<fields.Length;i++)
			{
				if(fields[i]==0) continue;
				if(!output.IsEmpty)
				{
					ref byte mask=ref output[i>>3];
					mask=(byte)(mask|(1<<i%8));
					output[written]=fields[i];
				}
				written++;
			}
			return written;
		}
		internal static SimEvent ReadPackedSimEvent(ReadOnlySpan<byte> buffer,
			out int bytes)
		{
			// Mask byte 11 holds bits 88..95, and only bits 88 and 89 map to real fields, so its
			// top six bits must be zero.
			if(buffer.Length<EventMaskBytes || (buffer[11]>>2)!=0)
				throw new ArgumentException("Incomplete sim event mask");
			Span<byte> fields=stackalloc byte[SimEventBytes];
			fields.Clear();
			int at=EventMaskBytes;
			for(int i=0;i<fields.Length;i++)
			{
				if((buffer[i>>3]&(1<<i%8))==0) continue;
				// Only selected fields store bytes; every omitted wire byte is
				// an exact numeric zero before scalar/enum validation.
				if(at>=buffer.Length || buffer[at]==0)
					throw new ArgumentException("Invalid packed sim event");
				fields[i]=buffer[at++];
			}
			// bytes reports how much of the buffer was consumed, mask included.
			bytes=at;
			var r=new Reader(fields);
			return ReadEvent(ref r);
		}

		private static void WriteEvent(ref Writer w,in SimEvent value)
		{
			w.I32((int)value.Type); w.I32(value.Subject); w.I32(value.Other);
			w.Vec(value.Position); w.Vec(value.SegmentEnd); w.Scalar(value.Amount);
			w.I32((int)value.Element); w.I32((int)value.Reaction);
			w.I32((int)value.Ability); w.I32((int)value.Status);
			w.I32((int)value.OtherElement); w.Bool(value.FromArea);
			w.I32((int)value.Group); w.I32(value.Owner);
			w.Scalar(value.ReactionAmount); w.Bool(value.Crit);
		}
		private static SimEvent ReadEvent(ref Reader r)
		{
			int type=r.I32(),subject=r.I32(),other=r.I32();
			Vec2 position=r.Vec(),segment=r.Vec();
			SimScalar amount=r.Scalar();
			var element=(Element)r.I32();
			var reaction=(ReactedState)r.I32();
			var ability=(AbilityId)r.I32();
			var status=(StatusKind)r.I32();
			var otherElement=(Element)r.I32();
			bool area=r.Bool();
			var group=(DamageGroup)r.I32();
			int owner=r.I32(); SimScalar amb=r.Scalar(); bool crit=r.Bool();
			// Every field is read before any enum is checked, so a truncated buffer is reported
			// before a bad selector.
			EnumValue((SimEventType)type); EnumValue(element); EnumValue(reaction);
			EnumValue(ability); EnumValue(status); EnumValue(otherElement);
			EnumValue(group);
			// The constructor takes position before other and segment near the end, unlike the
			// wire order.
			return new SimEvent((SimEventType)type,subject,position,other,amount,
				element,reaction,ability,status,otherElement,area,group,owner,amb,
				crit,segment,default);
		}

		private static void WriteAttack(ref Writer w,in EnemyAttackDecl value)
		{
			w.I32(value.SourceKey); w.I32((int)value.Element); w.Capsule(value.Shape);
			w.Scalar(value.Value); w.Scalar(value.Rate); w.Bool(value.Burst);
			w.I32((int)value.Cover); w.Vec(value.Origin); w.Vec(value.Facing);
			w.Scalar(value.Radius); w.Scalar(value.HalfWidth); w.Scalar(value.Gap);
			w.Bool(value.Flag); w.Vec(value.Light); w.Bool(value.HasPrior);
			w.Scalar(value.PriorRadius); w.Bool(value.HasPriorShape);
			w.Capsule(value.PriorShape);
		}
		private static EnemyAttackDecl ReadAttack(ref Reader r)
		{
			var value=new EnemyAttackDecl{SourceKey=r.I32(),
				Element=(Element)r.I32(),Shape=r.Capsule(),
				Value=r.Scalar(),Rate=r.Scalar(),Burst=r.Bool(),
				Cover=(CoverKind)r.I32(),Origin=r.Vec(),Facing=r.Vec(),
				Radius=r.Scalar(),HalfWidth=r.Scalar(),Gap=r.Scalar(),
				Flag=r.Bool(),Light=r.Vec(),HasPrior=r.Bool(),
				PriorRadius=r.Scalar(),HasPriorShape=r.Bool(),
				PriorShape=r.Capsule()};
			// Only Element and Cover are checked as enums here; shape radii are checked inside
			// Capsule.
			EnumValue(value.Element); EnumValue(value.Cover);
			return value;
		}

		private static class Values<T> where T:struct,Enum
		{
			/// <summary>
			/// Built once per enum type on first use and then shared by every EnumValue call for
			/// that type.
			/// </summary>
			internal static readonly HashSet<T> Known=new HashSet<T>((T[])Enum.GetValues(typeof(T)));
		}

		private ref partial struct Writer
		{
			private readonly Span<byte> _bytes;
			public int Written;
			/// <summary>
			/// Writes stop at the end of the given span; Write sizes that span with BytesFor.
			/// </summary>
			internal Writer(Span<byte> bytes)
			{ _bytes=bytes; Written=0; }
			internal void Byte(byte value) => _bytes[Written++]=value;
			internal void Bool(bool value) => Byte((byte)(value?1:0));
			internal void I32(int value)
			{ for(int i=0;i<4;i++) Byte((byte)(value>>(8*i))); }
			internal void Scalar(SimScalar value)
			{
				// The 64-bit raw value is written bit for bit, so negative scalars keep their
				// two's-complement form.
				ulong raw=unchecked((ulong)value.Raw);
				for(int i=0;i<8;i++) Byte((byte)(raw>>(8*i)));
			}
			internal void Vec(Vec2 value) { Scalar(value.X); Scalar(value.Y); }
			internal void Capsule(in Capsule value)
			{ Vec(value.A); Vec(value.B); Scalar(value.Radius); }
			internal void Frost(in FrostPatch? value)
			{
				// One presence byte, then 45 more bytes only when a frost patch is present.
				Bool(value.HasValue);
				if(!value.HasValue) return;
				FrostPatch f=value.Value;
				Byte((byte)f.Shape); Vec(f.A); Vec(f.B);
				Scalar(f.HalfWidth); I32(f.SourceId);
			}
		}

		private ref partial struct Reader
		{
			private readonly ReadOnlySpan<byte> _bytes;
			private int _at;
			internal Reader(ReadOnlySpan<byte> bytes) { _bytes=bytes; _at=0; }
			internal byte Byte()
			{
				// Every read goes through this check, so any truncated field throws
				// ArgumentException, which TryRead turns into false.
				if(Remaining<1) throw new ArgumentException("Truncated presentation packet");
				return _bytes[_at++];
			}
			internal bool Bool()
			{
				byte value=Byte();
				// Only 0 and 1 are valid, which keeps boolean bytes canonical.
				if(value>1) throw new ArgumentException("Invalid presentation boolean");
				return value!=0;
			}
			internal int I32()
			{
				int value=0;
				// The fourth byte shifts into bits 24..31, which restores the sign of negative
				// values.
				for(int i=0;i<4;i++) value|=Byte()<<(8*i);
				return value;
			}
			internal SimScalar Scalar()
			{
				ulong raw=0;
				for(int i=0;i<8;i++) raw|=(ulong)Byte()<<(8*i);
				return SimScalar.FromRaw(unchecked((long)raw));
			}
			internal Vec2 Vec() => new Vec2(Scalar(),Scalar());
			internal Capsule Capsule()
			{
				var a=Vec(); var b=Vec(); var radius=Scalar();
				// Negative radii are rejected for every capsule, including unused Third capsules.
				if(radius<(SimScalar)0) throw new ArgumentException("Negative presentation radius");
				return new Capsule(a,b,radius);
			}
			internal FrostPatch? Frost()
			{
				if(!Bool()) return null;
				var value=new FrostPatch{Shape=(FrostShape)Byte(),A=Vec(),B=Vec(),
					HalfWidth=Scalar(),SourceId=I32()};
				// Checks shape and half width after reading, so a bad patch is rejected only once
				// it has been fully consumed.
				AuthorityPresentationCodec.EnumValue(value.Shape);
				if(value.HalfWidth<(SimScalar)0) throw new ArgumentException("Negative frost width");
				return value;
			}
			internal int Count(int max)
			{
				// Bounds every count so that lengths and loop counts cannot exceed the caller's
				// capacity.
				int value=I32(); if(value<0 || value>max) throw new ArgumentException("Presentation count exceeds capacity"); return value;
			}
		}
	}
}
