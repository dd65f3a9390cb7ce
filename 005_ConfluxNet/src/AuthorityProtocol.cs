/*
 * Defines the fixed-layout packets around the authority stream: a resume key and the admission
 * packet carrying it, round-trip timing probes that estimate the host tick, and the input packet.
 * Each packet starts with its own magic int followed by AuthorityCodec.Revision. Readers reject a
 * mismatch of either or a wrong length. AuthorityTiming pairs WriteProbe on the client with
 * WriteReply on the host and Receive back on the client, which then drives LeadTicks and HostTick.
 */
using Conflux.Sim;
namespace Conflux.Net;
public readonly struct AuthorityResumeKey {
internal AuthorityResumeKey(int a,int b,int c,int d,int e,int f,int g,int h){A=a;B=b;C=c;D=d;E=e;F=f;G=g;H=h;}
internal readonly int A,B,C,D,E,F,G,H; public bool Valid=>(A|B|C|D|E|F|G|H)!=0;
/// <summary>
/// XOR differences are ORed across all eight fields, so every field is compared before the result;
/// both keys must be Valid.
/// </summary>
public bool Matches(AuthorityResumeKey other)=>Valid&&other.Valid&&((A^other.A)|(B^other.B)|(C^other.C)|(D^other.D)|(E^other.E)|(F^other.F)|(G^other.G)|(H^other.H))==0;
/// <summary>
/// Exactly 32 bytes are read as eight ints.
/// </summary>
public static AuthorityResumeKey FromSecret(byte[] secret){if(secret==null||secret.Length!=32)throw new System.ArgumentException("A resume key needs32bytes",nameof(secret));var r=new AuthorityCodec.Reader(secret);return new AuthorityResumeKey(r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get());}}
public sealed class AuthorityGuestReservation {
AuthorityResumeKey _owner;public bool Reserved=>_owner.Valid;
/// <summary>
/// The first valid key claims the reservation; later claims succeed only with a matching key until
/// Clear.
/// </summary>
public bool Claim(AuthorityResumeKey key){if(!key.Valid||(_owner.Valid&&!_owner.Matches(key)))return false;_owner=key;return true;}
public void Clear()=>_owner=default;}
public static class AuthorityAdmission {
public const int Magic=unchecked((int)0x4b414843);public const int Bytes=40;
public static bool IsPacket(byte[] bytes,int length)=>bytes!=null&&length>=4&&length<=bytes.Length&&new AuthorityCodec.Reader(bytes).Get()==Magic;
/// <summary>
/// Layout: magic, revision, then the eight key ints, 40 bytes in total; returns 0 for an invalid
/// key or a short buffer.
/// </summary>
public static int Write(AuthorityResumeKey key,byte[] bytes){if(!key.Valid||bytes==null||bytes.Length<Bytes)return 0;var w=new AuthorityCodec.Writer(bytes);w.Put(Magic);w.Put(AuthorityCodec.Revision);foreach(int v in new[]{key.A,key.B,key.C,key.D,key.E,key.F,key.G,key.H})w.Put(v);return Bytes;}
/// <summary>
/// Accepts only an exact 40-byte packet of the current revision carrying a valid key.
/// </summary>
public static bool Read(byte[] bytes,int length,out AuthorityResumeKey key){key=default;if(!IsPacket(bytes,length)||length!=Bytes)return false;var r=new AuthorityCodec.Reader(bytes);r.Get();if(r.Get()!=AuthorityCodec.Revision)return false;key=new AuthorityResumeKey(r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get(),r.Get());return key.Valid;}}
public sealed class AuthorityTiming {
/// <summary>
/// Eight probe slots, indexed by sequence % 8, hold send times; eight sample slots hold RTT and
/// clock offset.
/// </summary>
public const int Magic=unchecked((int)0x54414843); readonly int[] _probes=new int[8]; readonly double[] _sent=new double[8],_rtts=new double[8],_offsets=new double[8];
int _sequence,_sample; double _tick,_targetTick,_at;
public bool Ready{get;private set;} public double RttSeconds{get;private set;} public double LatestRttSeconds{get;private set;} public double JitterSeconds{get;private set;}
/// <summary>
/// Ticks to run ahead of the host: half the RTT plus twice the jitter plus one tick, in ticks,
/// rounded up and clamped to 2..8; 6 before any sample. Example: 3.2 + 1.0 + 1 = 5.2 ticks gives 6.
/// The tiny subtraction keeps an exact whole value such as 5.0 from rounding up to 6 through float
/// noise.
/// </summary>
public int LeadTicks=>Ready?System.Math.Max(2,System.Math.Min(8,(int)System.Math.Ceiling((RttSeconds*.5+2*JitterSeconds+(1d/Tuning.TicksPerSecond))*Tuning.TicksPerSecond-.000001))):6;
public static bool IsPacket(byte[] buffer,int length){if(buffer==null||length<4||length>buffer.Length)return false;var r=new AuthorityCodec.Reader(buffer);return r.Get()==Magic;}
/// <summary>
/// True only when a sample arrived less than three seconds ago and now is not before it.
/// </summary>
public bool Fresh(double now)=>Ready&&now>=_at&&now-_at<3;
/// <summary>
/// Probe: magic, revision, type 1, sequence, 16 bytes in total; returns 0 once the sequence reaches
/// int.MaxValue.
/// </summary>
public int WriteProbe(double now,byte[] buffer){if(double.IsNaN(now)||double.IsInfinity(now)||buffer==null||buffer.Length<16||_sequence==int.MaxValue)return 0;int s=++_sequence,i=s%_probes.Length;_probes[i]=s;_sent[i]=now;var w=new AuthorityCodec.Writer(buffer);w.Put(Magic);w.Put(AuthorityCodec.Revision);w.Put(1);w.Put(s);return 16;}
/// <summary>
/// Host side: echoes a valid probe's sequence as type 2 with the host epoch and tick, 24 bytes in
/// total.
/// </summary>
public static int WriteReply(byte[] probe,int length,int epoch,int tick,byte[] buffer){if(!IsPacket(probe,length)||length!=16||epoch<1||tick<0||buffer==null||buffer.Length<24)return 0;var r=new AuthorityCodec.Reader(probe);r.Get();if(r.Get()!=AuthorityCodec.Revision||r.Get()!=1)return 0;int sequence=r.Get();if(sequence<1)return 0;var w=new AuthorityCodec.Writer(buffer);w.Put(Magic);w.Put(AuthorityCodec.Revision);w.Put(2);w.Put(sequence);w.Put(epoch);w.Put(tick);return 24;}
/// <summary>
/// Rejects replies from another epoch, for a reused slot, with RTT below 0 or above 2 s, or
/// arriving before the last sample. Zeroing the probe slot makes a duplicate reply fail. The offset
/// assumes the host read its tick halfway through the round trip, and the sample with the lowest
/// stored RTT supplies the clock. After the first sample the estimate never steps backwards. The
/// RTT floor of 1e-6 keeps zero meaning an empty slot.
/// </summary>
public bool Receive(byte[] buffer,int length,int epoch,double now){if(!IsPacket(buffer,length)||length!=24||double.IsNaN(now)||double.IsInfinity(now))return false;var r=new AuthorityCodec.Reader(buffer);r.Get();if(r.Get()!=AuthorityCodec.Revision||r.Get()!=2)return false;int sequence=r.Get(),sampleEpoch=r.Get(),host=r.Get();if(sequence<1||epoch<1||epoch!=sampleEpoch||host<0)return false;int i=sequence%_probes.Length;double rtt=now-_sent[i];if(_probes[i]!=sequence||rtt<0||rtt>2||(Ready&&now<_at))return false;_probes[i]=0;LatestRttSeconds=rtt;int slot=_sample++%_rtts.Length;_rtts[slot]=System.Math.Max(.000001,rtt);_offsets[slot]=host+rtt*.5*Tuning.TicksPerSecond-now*Tuning.TicksPerSecond;int use=slot;for(int n=0;n<_rtts.Length;n++)if(_rtts[n]>0&&_rtts[n]<_rtts[use])use=n;double sampled=now*Tuning.TicksPerSecond+_offsets[use];_tick=Ready?System.Math.Max(HostTick(now),sampled):sampled;_targetTick=sampled;
// RTT moves 1/8 and jitter 1/4 of the way toward the new sample; the first sample sets RTT
// directly with zero jitter.
if(Ready){JitterSeconds+=(System.Math.Abs(rtt-RttSeconds)-JitterSeconds)*.25;RttSeconds+=(rtt-RttSeconds)*.125;}else{RttSeconds=rtt;JitterSeconds=0;}
_at=now; Ready=true;return true;}
/// <summary>
/// Extrapolates from the last sample, counting at most 2 s, and absorbs any lead over the sampled
/// tick at half speed. Example: 3 ticks ahead, after 4 elapsed ticks it reads target+5, and from 6
/// on it equals target plus elapsed.
/// </summary>
public double HostTick(double now){double elapsed=System.Math.Min(2,System.Math.Max(0,now-_at))*Tuning.TicksPerSecond,over=System.Math.Max(0,_tick-_targetTick);return _tick+elapsed-System.Math.Min(over,elapsed*.5);}
/// <summary>
/// The probe sequence counter survives, so replies to probes sent before the reset find cleared
/// slots and are dropped.
/// </summary>
public void Reset(){System.Array.Clear(_probes,0,_probes.Length);System.Array.Clear(_rtts,0,_rtts.Length);Ready=false;RttSeconds=LatestRttSeconds=JitterSeconds=_tick=_targetTick=_at=0;_sample=0;}
}
public static class AuthorityInputCodec {
/// <summary>
/// The header is twelve ints: magic, revision, sequence, tick, epoch, event ack, recovery flag,
/// command size, recovery token, press sequence, pressed buttons and press expiry. The encoded
/// command follows it.
/// </summary>
public const int Magic=unchecked((int)0x49414843);public const int Header=48;
/// <summary>
/// Throws on more than four actions, a token below 1 or a buffer too small for header plus command;
/// returns the total bytes written.
/// </summary>
public static int Write(AuthorityInput input,int epoch,int eventAck,bool recovery,byte[] buffer,int recoveryToken=1){int n=input.Command.Actions?.Count??0;if(n>4||recoveryToken<1||buffer==null||buffer.Length<Header+CommandCodec.BytesFor(n))throw new System.ArgumentOutOfRangeException(nameof(buffer));var w=new AuthorityCodec.Writer(buffer);w.Put(Magic);w.Put(AuthorityCodec.Revision);w.Put(input.Sequence);w.Put(input.Tick);w.Put(epoch);w.Put(eventAck);w.Put(recovery?1:0);w.Put(CommandCodec.BytesFor(n));w.Put(recoveryToken);w.Put(input.PressSequence);w.Put((int)input.Pressed);w.Put(input.PressExpires);return Header+CommandCodec.Write(in input.Command,buffer,Header);}
/// <summary>
/// Overload that discards the recovery token.
/// </summary>
public static bool Read(byte[] buffer,int length,out AuthorityInput input,out int epoch,out int eventAck,out bool recovery)=>Read(buffer,length,out input,out epoch,out eventAck,out recovery,out _);
/// <summary>
/// The size field must equal exactly the bytes after the header, fit four actions and be fully
/// consumed by the command reader. The flag must be 0 or 1 and the token at least 1.
/// </summary>
public static bool Read(byte[] buffer,int length,out AuthorityInput input,out int epoch,out int eventAck,out bool recovery,out int recoveryToken){input=default;epoch=eventAck=recoveryToken=0;recovery=false;if(buffer==null||length<110||length>buffer.Length)return false;var r=new AuthorityCodec.Reader(buffer);if(r.Get()!=Magic||r.Get()!=AuthorityCodec.Revision)return false;int seq=r.Get(),tick=r.Get();epoch=r.Get();eventAck=r.Get();int flag=r.Get(),size=r.Get();recoveryToken=r.Get();int pressSeq=r.Get();var pressed=(Buttons)r.Get();int pressExpires=r.Get();PlayerCommand command;int used;if(seq<1||tick<1||epoch<0||eventAck<0||flag<0||flag>1||recoveryToken<1||size!=length-Header||size>CommandCodec.BytesFor(4)||!CommandCodec.TryRead(buffer,Header,size,out command,out used)||used!=size)return false;input=new AuthorityInput(seq,tick,command,pressSeq,pressed,pressExpires,default);recovery=flag==1;return true;}
}
