/*
 * Moves presentation batches from an authority to a receiver as numbered sequences. Each sequence
 * is split into fragments of up to 948 bytes behind a 76-byte header, with a window of 16
 * sequences in flight. The sender takes entries from a journal in TryPacket, records each send
 * through AcceptPacket, and updates per-slot progress from acknowledgements in AcceptAck. It
 * retries on timers, or early when three later sequences arrive past a gap. The receiver stores
 * fragments per slot in Receive, hands out complete batches in sequence order through TryPeek and
 * Accept, and reports progress in WriteAck. Both sides drop packets whose scope, start, floor,
 * generation or state floor differ from their own.
 */
using System;
using System.IO;
using System.IO.Compression;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Sender state lives in 16 slots indexed by sequence modulo 16, so only sequences
    /// Acknowledged+1 through Acknowledged+16 are tracked at once.
    /// </summary>
    internal sealed class AuthorityGamePresentationSend
    {
        /// <summary>
        /// Per slot, _sequence is the sequence held, _part the next fragment to send, _sentParts
        /// the highest fragment count sent so far, and _received the sequence the receiver reported
        /// complete.
        /// </summary>
        private readonly AuthorityActionScope _scope; private readonly int _recovery, _room, _generation, _stateFloor; private readonly int[] _sequence = new int[16], _part = new int[16], _sentParts = new int[16], _totalParts = new int[16], _received = new int[16];
        /// <summary>
        /// Earliest time the slot may send again; zero lets it send at once.
        /// </summary>
        private readonly double[] _retry = new double[16];
        private readonly byte[] _attempts = new byte[16];
        private readonly int[] _gapHigh = new int[16];
        /// <summary>
        /// The flags hold 16 slots of 139 entries, which covers 131072 bytes at 948 per fragment.
        /// Every fragment is built in the single _packet buffer, so a returned packet stays valid
        /// only until the next TryPacket call.
        /// </summary>
        private readonly bool[] _fragmentReceived = new bool[2224]; private int _prepared, _sentHigh; private readonly byte[] _packet = new byte[1024];
        private bool ReceivedPart(int slot, int part) { return _fragmentReceived[slot * 139 + part]; }
        /// <summary>
        /// Returns parts when every fragment from part onward is marked received.
        /// </summary>
        private int NextMissing(int slot, int part, int parts) { while (part < parts && ReceivedPart(slot, part)) part++; return part; }
        internal bool PreparedRetransmission { get; private set; }
        internal int Start { get; }
        internal int FloorTick { get; }
        internal int FloorOrdinal { get; }
        internal int Acknowledged { get; private set; }
        /// <summary>
        /// Acknowledged and _sentHigh start one below start, so the first sequence sent is start.
        /// </summary>
        internal AuthorityGamePresentationSend(AuthorityActionScope scope, int recovery, int room, int start, int tick, int ordinal, int generation, int stateFloor)
        { _scope=scope; _recovery=recovery; _room=room; Start=start; FloorTick=tick; FloorOrdinal=ordinal; _generation=generation; _stateFloor=stateFloor; Acknowledged=_sentHigh=start-1; }
        internal bool TryPacket(AuthorityGamePresentationJournal journal, double now, out byte[] packet, out int length)
        {
            packet=null; length=0;
            // A long counter keeps Acknowledged+16 from overflowing near int.MaxValue.
            for (long sequence = Acknowledged+1L; sequence <= Math.Min(journal.Last,Acknowledged+16L); sequence++) {
                int value=(int)sequence; int slot=value%_part.Length;
                // A sequence missing from the journal ends the whole scan rather than skipping
                // ahead.
                if (_received[slot]==value) continue; AuthorityGamePresentationJournal.Entry entry=journal.Find(value); if (entry==null) return false;
                // A new sequence reusing the slot clears all progress left by the sequence that
                // held it before.
                if (_sequence[slot]!=value) { _sequence[slot]=value; _part[slot]=0; _sentParts[slot]=0; _gapHigh[slot]=0; _retry[slot]=0; _attempts[slot]=0; Array.Clear(_fragmentReceived,slot*139,139); }
                if (now < _retry[slot]) continue;
                // A 2000-byte entry gives total 3 (948, 948 and 104 bytes). Once a pass reaches
                // total, the pointer wraps to 0 so a retry resends only fragments not yet
                // acknowledged.
                int total=(entry.Length+948-1)/948; _totalParts[slot]=total; if (_part[slot]==total) _part[slot]=0; _part[slot]=NextMissing(slot,_part[slot],total); if (_part[slot]==total) continue;
                AuthorityGamePresentationWire.Scope(_packet,826691649,_scope,_recovery,_room); AuthorityGamePresentationWire.Put(_packet,36,Start); AuthorityGamePresentationWire.Put(_packet,40,FloorTick); AuthorityGamePresentationWire.Put(_packet,44,value); AuthorityGamePresentationWire.Put(_packet,48,entry.Length); AuthorityGamePresentationWire.Put(_packet,52,_part[slot]); AuthorityGamePresentationWire.Put(_packet,56,total); AuthorityGamePresentationWire.Put(_packet,60,entry.Tick); AuthorityGamePresentationWire.Put(_packet,64,FloorOrdinal); AuthorityGamePresentationWire.Put(_packet,68,_generation); AuthorityGamePresentationWire.Put(_packet,72,_stateFloor);
                int body=Math.Min(948,entry.Length-_part[slot]*948); Buffer.BlockCopy(entry.Bytes,_part[slot]*948,_packet,76,body);
                // A fragment index below _sentParts has gone out before, so this send is flagged
                // as a retransmission.
                PreparedRetransmission=_part[slot]<_sentParts[slot]; _prepared=value; packet=_packet; length=body+76; return true;
            } return false;
        }
        /// <summary>
        /// Must follow a successful TryPacket, because it reads total back from _packet and uses
        /// _prepared. After the last due fragment, the retry delay with the default receiptDelay
        /// grows 0.15, 0.3, then 0.6 seconds, since the exponent is capped at 2. A slot resent
        /// because of a gap waits a fixed 0.15 seconds.
        /// </summary>
        internal void AcceptPacket(double now,double receiptDelay=0.15) { int slot=_prepared%_part.Length; _sentParts[slot]=Math.Max(_sentParts[slot],_part[slot]+1); int total=AuthorityGamePresentationWire.Get(_packet,56); _part[slot]=NextMissing(slot,_part[slot]+1,total); if (_part[slot]==total) { _retry[slot]=now+(_gapHigh[slot]>0?.15:receiptDelay*(1<<_attempts[slot])); _attempts[slot]=(byte)Math.Min(2,_attempts[slot]+1); _sentHigh=Math.Max(_sentHigh,_prepared); } }
        internal bool AcceptAck(byte[] bytes,int length) {
            // All checks here and in the next four lines run before any state changes, so a
            // rejected acknowledgement leaves the sender untouched.
            if (!AuthorityGamePresentationWire.IsAck(bytes,length)||!AuthorityGamePresentationWire.Scoped(bytes,_scope,_recovery,_room)||AuthorityGamePresentationWire.Get(bytes,36)!=Start||AuthorityGamePresentationWire.Get(bytes,40)!=FloorTick||AuthorityGamePresentationWire.Get(bytes,48)!=FloorOrdinal||AuthorityGamePresentationWire.Get(bytes,52)!=_generation||AuthorityGamePresentationWire.Get(bytes,56)!=_stateFloor) return false;
            // start is the receiver's cumulative sequence. It may not move below Acknowledged or
            // past the highest sequence fully sent.
            int start=AuthorityGamePresentationWire.Get(bytes,44); if (start<Acknowledged||start>_sentHigh) return false;
            int mask=AuthorityGamePresentationWire.Get(bytes,60); if ((mask&0xffff0000)!=0) return false;
            // Each set bit says sequence start+1+bit is complete, which is only accepted for a
            // sequence whose fragments were all sent.
            for (int bit=0;bit<16;bit++) if ((mask&(1<<bit))!=0) { long value=start+1L+bit; if (value>_sentHigh) return false; int slot=(int)value%_sequence.Length; if (_sequence[slot]!=value || _totalParts[slot]<1 || _sentParts[slot]!=_totalParts[slot]) return false; }
            // Each sequence has five 32-bit fragment words, 160 bits, enough for 139 fragments. A
            // bit must name a fragment that exists and was already sent, and must not belong to a
            // sequence also flagged complete.
            for (int bit=0;bit<16;bit++) for (int chunk=0;chunk<5;chunk++) { int gap=AuthorityGamePresentationWire.FragmentMask(bytes,length,bit,chunk); if (gap==0) continue; long value=start+1L+bit; int slot=(int)(value%_sequence.Length); if (value>int.MaxValue||_sequence[slot]!=value||(mask&(1<<bit))!=0) return false; for (int part=0;part<32;part++) if ((gap&(1<<part))!=0 && (chunk*32+part>=_totalParts[slot]||chunk*32+part>=_sentParts[slot])) return false; }
            for (int bit=0;bit<16;bit++) { long value=start+1L+bit; if (value>int.MaxValue) break; int int32=(int)value; int slot=int32%_received.Length;
                if ((mask&(1<<bit))!=0) _received[slot]=int32;
                for (int chunk=0;chunk<5;chunk++) { int gap=AuthorityGamePresentationWire.FragmentMask(bytes,length,bit,chunk); if (gap!=0) for (int part=0;part<32;part++) if ((gap&(1<<part))!=0) _fragmentReceived[slot*139+chunk*32+part]=true; }
            }
            // Fast resend: a fully sent sequence still unconfirmed is retried at once when at
            // least three later sequences are complete. For example, with start 10, bit 0 clear
            // and bits 1 to 3 set, sequence 11 sees later=3 and newest=14. Bits stop at 12 so
            // three later bits can exist.
            for (int bit=0;bit<13;bit++) { long value=start+1L+bit; if (value>_sentHigh) break; int int32=(int)value; int slot=int32%_sequence.Length; if (_sequence[slot]!=int32 || _received[slot]==int32 || _totalParts[slot]<1 || _sentParts[slot]!=_totalParts[slot]) continue;
                int later=0, newest=0; for (int other=bit+1;other<16;other++) if ((mask&(1<<other))!=0) { later++; newest=start+1+other; }
                // Another fast resend for the same slot needs a newest sequence at least three
                // beyond the last one that triggered it.
                if (later>=3 && newest>=_gapHigh[slot]+3L) { _gapHigh[slot]=newest; _retry[slot]=0; } }
            Acknowledged=start; return true;
        }
    }
    /// <summary>
    /// Receive fills 16 slots from fragments; TryPeek and Accept then consume them strictly in
    /// order from _next.
    /// </summary>
    internal sealed class AuthorityGamePresentationReceive
    {
        internal int Start { get; private set; }
        internal int FloorTick { get; private set; }
        internal int FloorOrdinal { get; private set; }
        internal bool NeedsRecovery { get; private set; }
        internal long Discontinuities { get; private set; }
        /// <summary>
        /// The replay floor is whichever is later: the floor from the sender or the last consumed
        /// batch. With floor (5,2), consuming (7,0) yields (7,0), consuming (5,4) yields (5,4), and
        /// consuming nothing yields (5,2).
        /// </summary>
        internal int ReplayFloorTick => Math.Max(FloorTick,_consumedTick);
        internal int ReplayFloorOrdinal => _consumedTick>FloorTick ? _consumedOrdinal : _consumedTick==FloorTick ? Math.Max(FloorOrdinal,_consumedOrdinal) : FloorOrdinal;
        private readonly Slot[] _slots = new Slot[16];
        private readonly AuthorityActionScope _scope; private readonly AuthorityPresentationCodec _codec = new AuthorityPresentationCodec(); private readonly AuthorityPresentationBatch _batch = new AuthorityPresentationBatch(); private byte[] _inflated;
        /// <summary>
        /// _decoded is the sequence currently decoded into _batch, with 0 meaning none; sequences
        /// start at 1 or above.
        /// </summary>
        private readonly int _recovery,_room; private int _next,_decoded,_generation,_stateFloor,_consumedTick=-1,_consumedOrdinal=-1;
        internal AuthorityGamePresentationReceive(AuthorityActionScope scope,int recovery,int room){ _scope=scope;_recovery=recovery;_room=room; for(int i=0;i<_slots.Length;i++) _slots[i]=new Slot(); }
        /// <summary>
        /// Returns true when a fragment is stored or is an identical duplicate. confirmedTick and
        /// confirmedSequence bound the floor values the sender may claim.
        /// </summary>
        internal bool Receive(byte[] bytes,int length,int confirmedTick,int confirmedSequence) {
            if(!AuthorityGamePresentationWire.IsFragment(bytes,length)||length>1024||!AuthorityGamePresentationWire.Scoped(bytes,_scope,_recovery,_room)) return false;
            int start=AuthorityGamePresentationWire.Get(bytes,36),tick=AuthorityGamePresentationWire.Get(bytes,40),sequence=AuthorityGamePresentationWire.Get(bytes,44),size=AuthorityGamePresentationWire.Get(bytes,48),part=AuthorityGamePresentationWire.Get(bytes,52),parts=AuthorityGamePresentationWire.Get(bytes,56),batchTick=AuthorityGamePresentationWire.Get(bytes,60),floorOrdinal=AuthorityGamePresentationWire.Get(bytes,64),generation=AuthorityGamePresentationWire.Get(bytes,68),floor=AuthorityGamePresentationWire.Get(bytes,72);
            // The part count must match the size. For example, size 2000 needs parts 3, and part 2
            // must arrive as exactly 76+104 bytes.
            if(start<1||tick<0||tick>confirmedTick||floorOrdinal<-1||batchTick<tick||size<1||generation<1||generation<_generation||floor<1||floor>confirmedSequence||size>131072||part<0||part>=parts||parts!=(size+948-1)/948||length!=76+Math.Min(948,size-part*948)) return false;
            // A newer generation discards every slot and restarts delivery. It counts as a
            // discontinuity unless it is the very first generation 1.
            if(generation>_generation){ if(sequence<start||sequence>=(long)start+_slots.Length) return false; if(_generation>0||generation>1) Discontinuities++; foreach(Slot resetSlot in _slots){resetSlot.Sequence=resetSlot.Count=0;if(resetSlot.Seen!=null)Array.Clear(resetSlot.Seen,0,resetSlot.Seen.Length);} _generation=generation;_stateFloor=floor;_decoded=Start=0;NeedsRecovery=false;}
            if(NeedsRecovery || floor!=_stateFloor) return false;
            // The first fragment after a reset fixes Start, the floor, and the first sequence to
            // deliver.
            if(Start==0){ if(sequence<start||sequence>=(long)start+_slots.Length) return false; _next=Start=start;FloorTick=tick;FloorOrdinal=floorOrdinal; }
            if(start!=Start||tick!=FloorTick||floorOrdinal!=FloorOrdinal||sequence<_next||sequence>=(long)_next+_slots.Length) return false;
            // Once NeedsRecovery is set, every fragment is refused until a newer generation
            // arrives.
            Slot slot=_slots[sequence%_slots.Length]; if(slot.Sequence!=0&&slot.Sequence!=sequence){NeedsRecovery=true;return false;}
            // Buffers are allocated on first use and kept for reuse by later sequences.
            if(slot.Sequence==0){if(slot.Bytes==null){slot.Bytes=new byte[131072];slot.Seen=new bool[(slot.Bytes.Length+948-1)/948];}slot.Sequence=sequence;slot.Length=size;slot.Tick=batchTick;slot.Parts=parts;slot.Count=0;}
            if(slot.Length!=size||slot.Tick!=batchTick||slot.Parts!=parts) { NeedsRecovery=true;return false; }
            // A repeated fragment must match the stored bytes exactly; differing content marks the
            // stream as needing recovery.
            if(slot.Seen[part]){ for(int i=76;i<length;i++) if(slot.Bytes[part*948+i-76]!=bytes[i]) { NeedsRecovery=true; return false; } return true; }
            Buffer.BlockCopy(bytes,76,slot.Bytes,part*948,length-76); slot.Seen[part]=true; slot.Count++; return true;
        }
        /// <summary>
        /// Only the batch at _next is offered, and only when all its fragments are present and its
        /// tick is not beyond the given tick.
        /// </summary>
        internal bool TryPeek(double tick, out AuthorityPresentationBatch batch) {
            batch=null; if(Start==0||NeedsRecovery) return false; Slot s=_slots[_next%_slots.Length]; if(s.Sequence!=_next||s.Count!=s.Parts||s.Tick>tick) return false;
            // Decoding happens once per sequence, so repeated peeks reuse _batch. A batch that
            // fails to decode or carries the wrong epoch, room or last tick triggers recovery.
            if(_decoded!=_next){ if(!TryReadBatch(s)||_batch.Discontinuity||_batch.PhaseEpoch!=_scope.PhaseEpoch||_batch.RoomGeneration!=_room||_batch.LastTick!=s.Tick){NeedsRecovery=true;return false;}_decoded=_next; }
            batch=_batch; return true;
        }
        private bool TryReadBatch(Slot slot)
        {
            // A non-negative first word means the codec reads the raw bytes, this word included. A
            // negative word gives the inflated length of a deflate stream that follows.
            if(slot.Length<4) return false; int header=AuthorityGamePresentationWire.Get(slot.Bytes,0); AuthorityGameFailure failure;
            if(header>=0) return _codec.TryRead(new ReadOnlySpan<byte>(slot.Bytes,0,slot.Length),_batch,out failure);
            if(header<-131072) return false; int expected=-header; if(_inflated==null) _inflated=new byte[131072];
            // The stream must inflate to exactly the expected length and end there; short or
            // surplus output fails.
            try { using(MemoryStream source=new MemoryStream(slot.Bytes,4,slot.Length-4,false)) using(DeflateStream stream=new DeflateStream(source,CompressionMode.Decompress)) { int offset=0;while(offset<expected){int read=stream.Read(_inflated,offset,expected-offset);if(read==0)return false;offset+=read;} return stream.ReadByte()==-1&&_codec.TryRead(new ReadOnlySpan<byte>(_inflated,0,expected),_batch,out failure); } }
            catch(InvalidDataException) { return false; }
        }
        /// <summary>
        /// Records the highest ordinal among events in this scope at the batch's last tick, so the
        /// consumed position only moves forward. It then frees the slot and advances _next.
        /// </summary>
        internal void Accept(){ if(_decoded!=_next||Start==0) throw new InvalidOperationException("No presentation batch was peeked."); int ordinal=-1; for(int i=0;i<_batch.EventCount;i++){ AuthorityPresentationEvent e=_batch.Event(i); if(e.PhaseEpoch==_scope.PhaseEpoch&&e.RoomGeneration==_room&&e.Tick==_batch.LastTick) ordinal=Math.Max(ordinal,e.Ordinal);} if(_batch.LastTick>_consumedTick){_consumedTick=_batch.LastTick;_consumedOrdinal=ordinal;}else if(_batch.LastTick==_consumedTick)_consumedOrdinal=Math.Max(_consumedOrdinal,ordinal); Slot s=_slots[_next%_slots.Length];s.Sequence=s.Count=0;Array.Clear(s.Seen,0,s.Seen.Length);_next++;_decoded=0;}
        internal int WriteAck(byte[] bytes)
        {
            // 384 bytes holds a 64-byte header plus 16 sequences × 5 words × 4 bytes.
            if(Start==0||bytes==null||bytes.Length<384) return 0;
            AuthorityGamePresentationWire.Scope(bytes,826363969,_scope,_recovery,_room); AuthorityGamePresentationWire.Put(bytes,36,Start);AuthorityGamePresentationWire.Put(bytes,40,FloorTick);AuthorityGamePresentationWire.Put(bytes,44,_next-1);AuthorityGamePresentationWire.Put(bytes,48,FloorOrdinal);AuthorityGamePresentationWire.Put(bytes,52,_generation);AuthorityGamePresentationWire.Put(bytes,56,_stateFloor);int mask=0,length=64;Array.Clear(bytes,64,320);
            // Complete sequences set mask bits. Partial ones set fragment bits and extend the
            // length to cover their words; for example, a partial sequence at index 2 makes the
            // length 64+3×20=124. While recovery is pending, only the header goes out.
            if(!NeedsRecovery) for(int i=0;i<_slots.Length&&(long)_next+i<=int.MaxValue;i++) { int value=_next+i; Slot s=_slots[value%_slots.Length];if(s.Sequence==value&&s.Parts>=1){if(s.Count==s.Parts)mask|=1<<i;else for(int part=0;part<s.Parts;part++)if(s.Seen[part]){length=Math.Max(length,64+(i+1)*20);int entry=64+(i*5+part/32)*4;int bits=AuthorityGamePresentationWire.Get(bytes,entry)|(1<<(part%32));AuthorityGamePresentationWire.Put(bytes,entry,bits);}}}
            AuthorityGamePresentationWire.Put(bytes,60,mask);return length;
        }
        private sealed class Slot { internal byte[] Bytes; internal bool[] Seen; internal int Sequence, Length, Tick, Parts, Count; }
    }
}
