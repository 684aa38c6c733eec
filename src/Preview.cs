 /*
  * Plays either the original tune or the converted AY stream on a background task that streams
  * 16-bit stereo PCM to a wave output. The original tune runs its player code on an emulated 6502
  * with SID chips. Only one playback runs at a time, because starting another cancels the previous
  * token. Gain and Scope are read during playback, and Frame reports the AY renderer's position to
  * other threads.
  */
 using Jemu;
 using System;
 using System.IO;
 using System.Threading;
 using System.Threading.Tasks;

 namespace Sid2Cpc {

 sealed class Preview:IDisposable {
  CancellationTokenSource cancellation;
  internal Task Completion { get; private set; } = Task.CompletedTask;
  internal volatile float Gain=0.80f;internal Action<float,float,float> Scope;internal volatile int Frame=0;
  /// <summary>
  /// Each token source is disposed when its task ends, so a later Cancel is caught and ignored.
  /// </summary>
  internal void Stop() { try { cancellation?.Cancel(); } catch (ObjectDisposedException) { } }
  void Start(Action<CancellationToken> action,Action<string> error) {
   Stop();var source=new CancellationTokenSource();cancellation=source;
   // Cancellation ends playback quietly, and other errors reach the callback only if the run was
   // not cancelled.
   Completion=Task.Run(()=>{ Cancellation.Token=source.Token;try { action(source.Token); } catch (OperationCanceledException) { } catch (Exception e) { if (!source.IsCancellationRequested) error(e.Message); } finally { source.Dispose(); } });
  }
  internal void PlayOriginal(string file,int song,int[] shown,Action<string> error) {
   // Run the source C64 player itself on an approximate 6510 and render each SID's PCM as it is written.
   Start(delegate(CancellationToken token) {
	var sid=Conversion.inspect((Path)file);
	// Video flag bits 2-3 equal to 2 select 1022727 Hz, and any other value selects 985248 Hz.
	bool pal=(sid.getFlags()>>2&3)!=2;int rate=pal ? SID.PAL_CLOCK : SID.NTSC_CLOCK;
	int secondAddress=Conversion.secondAddress((Path)file);
	if (sid.isRSID() && secondAddress!=0) throw new InvalidOperationException("Dual-chip RSID is not supported.");
	Conversion.Memory memory=sid.isRSID() ? new RsidMachine(sid,rate,song) : new Conversion.Memory(rate,(sid.getFlags()>>4&3)!=1);
	if (!sid.isRSID()) Array.Copy(sid.getData(),0,memory.ram,sid.getLoadAddress(),sid.getDataLength());
	if (secondAddress!=0) { memory.second=new Conversion.Memory(rate,(sid.getFlags()>>6&3)!=1);memory.secondAddress=secondAddress; }
	MC6502 cpu=sid.isRSID() ? ((RsidMachine)memory).cpu : new MC6502(rate);
	// Init receives the zero-based song number in A and runs from the init address, or from the
	// load address when that is 0.
	if (!sid.isRSID()) { cpu.setMemoryDevice(memory);cpu.setA(song-1);cpu.setFlags(0x34);Conversion.call(cpu,memory,sid.getInitAddress()==0?sid.getLoadAddress():sid.getInitAddress()); }
	int play=sid.getPlayAddress();bool irq=!sid.isRSID() && play==0;
	// With no play address, the play routine comes from the vector at 0xFFFE, or from the one at
	// 0x0314 if that is zero.
	if (irq) { play=memory.ram[0xfffe]|memory.ram[0xffff]<<8;if (play==0) play=memory.ram[0x0314]|memory.ram[0x0315]<<8;
	 if (play==0) throw new InvalidOperationException("No IRQ handler installed.");}
	using (var output=new WaveOutput(token)) {
	 // 3528 bytes hold 882 stereo frames of two 16-bit samples, and the buffer is written only
	 // when it is full.
	 byte[] pcm=new byte[3528];int offset=0;
	 memory.audio=state=>{
	  token.ThrowIfCancellationRequested();
	  var shownLevels=new float[3];
	  // shown entries 0-2 are voices of the first chip and 3-5 voices of the second, and a missing
	  // second chip shows 0.
	  for (int i=0;i<3;i++) { int actual=shown[i];Conversion.Memory source=actual<3 ? state : state.second;shownLevels[i]=source==null?0:(float)((NativeSID)source.sid).voiceSample(actual%3); }
	  Scope?.Invoke(shownLevels[0],shownLevels[1],shownLevels[2]);
	  // The left channel is the first chip and the right is the second, or a copy of the first
	  // when there is only one.
	  int one=((NativeSID)state.sid).sample();int two=state.second==null ? one : ((NativeSID)state.second.sid).sample();
	  Put(pcm,offset,(int)(one*Gain));Put(pcm,offset+2,(int)(two*Gain));offset+=4;
	  if (offset==pcm.Length) { output.Write(pcm);offset=0; }
	 };
	 // Honor the exact selected-song speed bit. PSID speed covers songs 1 through 32; RSID is raster based.
	 bool ciaTiming=(sid.getSpeedFlags()>>Math.Min(31,song-1)&1)!=0;
	 while (true) {
	  token.ThrowIfCancellationRequested();
	  if (memory is RsidMachine rsid) rsid.step();
	  else {
	   // Waits the CIA timer latch plus one cycle, or one video frame (985248/50 rounds to 19705
	   // on PAL), minus the cycles the play routine used.
	   int interval=ciaTiming ? (memory.ram[0xdc04]|memory.ram[0xdc05]<<8)+1 : (int)JMath.Round(rate/(pal?50.0:60.0));
	   if (interval<500) throw new InvalidOperationException("Extreme PSID CIA rate is unsupported.");
	   long used=Conversion.invoke(cpu,memory,play,irq);memory.advance((int)Math.Max(0,interval-used));
	  }
	 }
	}
   },error);
  }
  internal void PlayAy(Conversion.Result result,Action<string> error) {
   Start(delegate(CancellationToken token) {
	var renderer=new AyRenderer(result);Frame=0;
	using (var output=new WaveOutput(token)) { while (true) { token.ThrowIfCancellationRequested();output.Write(renderer.Next(Gain,Scope));Frame=renderer.Frame; } }
   },error);
  }
  /// <summary>
  /// Clamps to 16 bits and stores the low byte first.
  /// </summary>
  static void Put(byte[] pcm,int at,int value) { value=Math.Max(-32768,Math.Min(32767,value));pcm[at]=(byte)value;pcm[at+1]=(byte)(value>>8); }
  public void Dispose() { Stop(); }
 }
 }
