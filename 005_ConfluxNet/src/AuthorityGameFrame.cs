/*
 * Stores byte payloads keyed by kind and id for one game frame. Each key is indexed in an
 * open-addressing hash table, and each payload is copied into a shared, growable byte arena.
 * TryAdd validates and appends a record, and Find, Record and the payload accessors read records
 * back by index. SwapContents exchanges all storage and counters with another frame without
 * copying.
 */
using System;
namespace Conflux.Net {
public sealed class AuthorityGameFrame {
 /// <summary>
 /// _lookup holds each record's index plus one, so zero marks an empty slot.
 /// </summary>
 AuthorityGameRecord[] _records; byte[] _arena; int[] _lookup;
 public int Epoch, MetadataRevision, Sequence, Tick;
 public AuthorityGameLimits Limits {get;}
 public int RecordCount {get;private set;}
 public int ArenaUsed {get;private set;}
 public AuthorityGameFrame():this(AuthorityGameLimits.Default){}
 public AuthorityGameFrame(AuthorityGameLimits limits){
  if(limits.Records<1 || limits.ArenaBytes<1 || limits.RecordBytes<1) throw new ArgumentOutOfRangeException(nameof(limits));
  Limits=limits;
  _records=new AuthorityGameRecord[limits.Records];
  // The arena starts at no more than 64 KiB, and TryAdd grows it up to Limits.ArenaBytes.
  _arena=new byte[Math.Min(limits.ArenaBytes,1<<16)];
  // The table size is the smallest power of two that is at least twice Records (Records 5 gives
  // 16), so it is at most half full and probing always reaches an empty slot.
  int n=2; while(n<limits.Records*2) n<<=1; _lookup=new int[n];}
 /// <summary>
 /// Only the counters and the table are reset; later adds overwrite the old record and arena
 /// contents.
 /// </summary>
 public void Clear(){RecordCount=ArenaUsed=Tick=Sequence=MetadataRevision=Epoch=0; Array.Clear(_lookup,0,_lookup.Length);}
 public AuthorityGameRecord Record(int index){
  if((uint)index>=(uint)RecordCount) throw new ArgumentOutOfRangeException(nameof(index));
  return _records[index];}
 public ReadOnlySpan<byte> Payload(int index){
  var r=Record(index); return new ReadOnlySpan<byte>(_arena,r.Offset,r.Length);}
 internal ArraySegment<byte> PayloadSegment(int index){
  var r=Record(index); return new ArraySegment<byte>(_arena,r.Offset,r.Length);}
 internal Span<byte> MutablePayload(int index){
  var r=Record(index); return new Span<byte>(_arena,r.Offset,r.Length);}
 /// <summary>
 /// Masking works because the size is a power of two, and it also turns negative products into
 /// valid slots.
 /// </summary>
 int Hash(byte kind,int id)=>(id*unchecked((int)0x9E3779B1)^kind*unchecked((int)0x85EBCA77))&(_lookup.Length-1);
 public int Find(byte kind,int id){
  // Linear probing stops at the first empty slot.
  for(int s=Hash(kind,id);_lookup[s]!=0;s=(s+1)&(_lookup.Length-1)){int i=_lookup[s]-1; if(_records[i].Kind==kind&&_records[i].Id==id) return i;}
  return -1;}
 public bool TryAdd(byte kind,int id,int order,ReadOnlySpan<byte> payload,out AuthorityGameFailure failure){
  failure=AuthorityGameFailure.None;
  // Only the first failing check is reported.
  if(kind==0||id<0||order<0) failure=AuthorityGameFailure.InvalidKey;
  else if(Find(kind,id)>=0) failure=AuthorityGameFailure.DuplicateKey;
  else if(RecordCount==_records.Length) failure=AuthorityGameFailure.RecordLimit;
  else if(payload.Length>Limits.RecordBytes) failure=AuthorityGameFailure.RecordTooLarge;
  else if(payload.Length>Limits.ArenaBytes-ArenaUsed) failure=AuthorityGameFailure.ArenaLimit;
  if(failure!=AuthorityGameFailure.None) return false;
  int need=ArenaUsed+payload.Length;
  // The earlier ArenaLimit check keeps need within the cap, so the doubling loop ends; for
  // example, 65536 with need 70000 becomes 131072.
  if(need>_arena.Length){long n=_arena.Length; while(n<need) n=Math.Min(Limits.ArenaBytes,n*2); Array.Resize(ref _arena,(int)n);}
  int h=Hash(kind,id);
  while(_lookup[h]!=0) h=(h+1)&(_lookup.Length-1);
  payload.CopyTo(new Span<byte>(_arena,ArenaUsed,payload.Length));
  _records[RecordCount]=new AuthorityGameRecord(kind,id,order,ArenaUsed,payload.Length);
  _lookup[h]=++RecordCount;
  ArenaUsed+=payload.Length;
  return true;}
 internal void SwapContents(AuthorityGameFrame other){
  var records=_records; _records=other._records; other._records=records;
  var arena=_arena; _arena=other._arena; other._arena=arena;
  var lookup=_lookup; _lookup=other._lookup; other._lookup=lookup;
  int i=Epoch;Epoch=other.Epoch;other.Epoch=i;
  i=MetadataRevision;MetadataRevision=other.MetadataRevision;other.MetadataRevision=i;
  i=Sequence;Sequence=other.Sequence;other.Sequence=i;
  i=Tick;Tick=other.Tick;other.Tick=i;
  i=RecordCount;RecordCount=other.RecordCount;other.RecordCount=i;
  i=ArenaUsed;ArenaUsed=other.ArenaUsed;other.ArenaUsed=i;}
}}
