/*
 * Records a tune's native sound output and turns it into a 4-bit volume stream for one AY channel,
 * then packs a player, a title screen and the stream into a CPR cartridge. capture runs the tune
 * for up to 61 seconds while each sound tick appends a 16-bit sample, averages that 44100 Hz
 * stream down to 8000 Hz, trims long trailing silence and maps each sample to the nearest AY
 * level. export takes that result, patches and assembles a player and a boot loader, and writes
 * everything with the 16 KB sample banks as a RIFF file.
 */
using System;
using System.Text;
using System.IO;
using Sid2Cpc;
using static Sid2Cpc.Arrays;
using static Sid2Cpc.JMath;

namespace Sid2Cpc{
 class SampleDac{
  internal const int RATE=8000;
  public const string PROFILE="Sample DAC (8 kHz, mono)";
  // AY8910 log DAC curve, normalized to 15.
  internal static double[] CURVE={
   0,0.291348135,0.377409018,0.405813687,0.599450675,0.741130694,1.12748913,
   2.08514534,2.36758984,4.09155413,5.64934768,6.96772717,8.8908217,10.8194095,12.9095903,15};
  /// <summary>
  /// The curve is scaled to 0..32767, so code 15 becomes 32767 and code 0 becomes 0.
  /// </summary>
  internal static int[] LEVELS=new int[16];static SampleDac(){for(int i=0;i<16;i++)LEVELS[i]=(int)Round(CURVE[i]/15*32767);}
  internal static Conversion.Result capture(Path input,SIDFile sid,int song,int limit,Action<string> log,Action<int> progress){
   int second=Conversion.secondAddress(input);
   if(sid.isRSID()&&second!=0)throw new IOException("Dual-chip RSID execution is not supported yet.");
   if(song<1||song>sid.getSongs())throw new IOException("Invalid subtune.");
   if(sid.getEndAddress()>65536)throw new IOException("SID payload exceeds C64 memory.");
   int seconds=Math.Min(limit,61);
   int clock=(sid.getFlags()>>2&3)==2?SID.NTSC_CLOCK:SID.PAL_CLOCK;
   Conversion.Memory memory;MC6502 cpu;
   if(sid.isRSID()){
    RsidMachine rs=new RsidMachine(sid,clock,song);memory=rs;cpu=rs.cpu;
   }else{
    memory=new Conversion.Memory(clock,(sid.getFlags()>>4&3)!=1);
    System.Array.Copy(sid.getData(),0,memory.ram,sid.getLoadAddress(),sid.getDataLength());
    if(second!=0){memory.second=new Conversion.Memory(clock,(sid.getFlags()>>6&3)!=1);memory.secondAddress=second;}
    cpu=new MC6502(clock);cpu.setMemoryDevice(memory);cpu.setA(song-1);cpu.setX(0);cpu.setY(0);cpu.setFlags(52);
    Conversion.call(cpu,memory,sid.getInitAddress()==0?sid.getLoadAddress():sid.getInitAddress());
   }
   bool irq=!sid.isRSID()&&sid.getPlayAddress()==0;int play=sid.getPlayAddress();
   // When the header play address is 0, the handler comes from the vector at $FFFE, or from $0314
   // if that is zero.
   if(irq){play=(memory.ram[0xfffe]&255)|(memory.ram[0xffff]&255)<<8;if(play==0)play=(memory.ram[0x314]&255)|(memory.ram[0x315]&255)<<8;if(play==0)throw new IOException("The PSID init routine did not install an IRQ handler.");}
   ByteBuffer nativePcm=new ByteBuffer();
   memory.audio=new Action<Conversion.Memory>(state=>{
    int v=((NativeSID)state.sid).sample();
    if(state.second!=null)v=(v + ((NativeSID)state.second.sid).sample())/2;nativePcm.write(v);nativePcm.write(v>>8);});
   // Bit song-1 of the speed word selects CIA timing (the $DC04/$DC05 period plus one) over a
   // fixed 50 or 60 Hz call; songs above 32 all use bit 31.
   bool ciaTiming=(sid.getSpeedFlags()>>Math.Min(31,song-1)&1)!=0;long played=0;
   log("Capturing native "+(sid.isRSID()?"RSID":(second==0?"PSID":"dual PSID mono mix"))+" audio for 8-kHz mono AY DAC. Cartridge capacity limits capture to 61 seconds; CPR only.");
   log("DAC captures the complete native chip mix; manual three-voice routing is not applied.");
   for(int call=0;call<seconds;call++){
    long target=(long)(call+1)*clock;
    if(memory is RsidMachine){
     RsidMachine rs=(RsidMachine)memory;while(rs.cycles<target)rs.step();
    }
    else while(played<target){int cycles=ciaTiming?(memory.ram[0xdc04]&255|(memory.ram[0xdc05]&255)<<8)+1:(int)Round(clock/((sid.getFlags()>>2&3)==2?60.0:50.0));
     if(cycles<500)throw new IOException("Extreme PSID CIA rate is outside this capture engine's supported range.");
     // When play uses more cycles than the period, no extra time is advanced and played moves by
     // the larger amount, so the schedule never falls behind.
     long used=Conversion.invoke(cpu,memory,play,irq);memory.advance((int)Math.Max(0,cycles-used));played+=Math.Max(cycles,used);}
    progress((call+1)*80/seconds);
   }
   byte[] pcm=nativePcm.toByteArray();int frames=pcm.Length/2;int outFrames=Math.Min(seconds*RATE,(int)((long)frames*RATE/44100));double[] mono=new double[outFrames];double peak=0;
   // Each output sample averages the input samples from floor(i*44100/8000) up to
   // floor((i+1)*44100/8000); for i=1 that is samples 5 to 10.
   for(int i=0;i<outFrames;i++){int start=(int)(i*44100L/RATE),end=(int)((i+1)*44100L/RATE);double s=0;for(int j=start;j<end;j++)s+=(short)((pcm[j*2]&255)|(pcm[j*2+1]<<8));mono[i]=s/(end-start);peak=Math.Max(peak,Math.Abs(mono[i]));}
   if(peak<1)throw new IOException("No native SID audio captured.");
   // Samples below 0.2% of the peak are scanned off the end; the stream is cut to 2000 samples
   // past the last loud one only when more than 16000 are quiet.
   int lastLoud=outFrames-1;while(lastLoud>0&&Math.Abs(mono[lastLoud])<peak*.002)lastLoud--;if(outFrames-lastLoud>16000){outFrames=Math.Min(outFrames,lastLoud+2000);log("Removed a trailing native-audio silence; playback loops the captured audio, not a confirmed song loop.");}
   // Each 8-bit value maps to the nearest AY level around 16383.5 with a span of ±14745, so raw
   // 128 targets 16383.5 and raw 0 targets 1638.5.
   int[] codes=new int[256];for(int raw=0;raw<256;raw++){double target=16383.5+(raw-128)*14745/128.0;double best=double.MaxValue;for(int c=0;c<16;c++){double d=Math.Abs(LEVELS[c]-target);if(d<best){best=d;codes[raw]=c;}}}
   // Padding fills whole 16 KB banks with the code for raw 128, the midpoint.
   int padded=(outFrames+16383)/16384*16384;byte[] dac=new byte[padded];Arrays.fill(dac,(byte)codes[128]);
   for(int i=0;i<outFrames;i++){int raw=(int)Round(128+mono[i]/peak*127);raw=Math.Max(0,Math.Min(255,raw));dac[i]=(byte)codes[raw];}
   var result=new Conversion.Result();result.sid=sid;result.profile=PROFILE;result.dac=dac;result.packed=dac;result.frames=new byte[(padded*50+RATE-1)/RATE*11];
   result.sourceHz=RATE;result.loop=0;log(JFormat.Format("AY DAC: %.2f seconds, %d bytes; one volume channel B, identical left/right signal, no SID note conversion.",(double)padded/RATE,padded));progress(100);return result;
  }
  internal static Path export(Conversion.Result r,Path output,bool cpr,Action<string> log){
   if(!cpr)throw new IOException("Sample DAC needs a Plus/GX4000 CPR cartridge. Select CPR instead of DSK.");
   int banks=r.dac.Length/16384;if(banks<1||banks>30)throw new IOException("Sample DAC exceeds cartridge capacity.");
   Path src=output.toAbsolutePath().resolveSibling(output.getFileName()+"_source");Files.createDirectories(src);Files.write(src.resolve("sample.bin"),r.dac);
   string asm=Exporter.text(Exporter.resource("sample.asm"));
   int loopStart=TextExtensions.indexOf(asm,"sample:\n"),loopEnd=TextExtensions.indexOf(asm,"sample_end:\n");
   // The template's sample loop becomes one that sends the next byte to AY register 9 and then
   // runs 60 NOPs, which sets the per-sample timing.
   StringBuilder loop=new StringBuilder("sample:\n ld a,(hl)\n inc hl\n ld e,a\n ld a,9\n call ay\n");for(int i=0;i<60;i++)loop.Append(" nop\n");
   asm=TextExtensions.substring(asm,0,loopStart)+loop.ToString()+TextExtensions.substring(asm,loopEnd);
   // A write of 0 to register 8 goes before the register 10 write, and the bank compare becomes
   // 130+banks, so 135 for 5 banks.
   asm=TextExtensions.replace(TextExtensions.replace(asm,"ld a,10\n ld e,0","ld a,8\n ld e,0\n call ay\n ld a,10\n ld e,0"),"cp #85","cp #"+JFormat.Hex(130+banks));
   Files.write(src.resolve("sample.asm"),System.Text.Encoding.UTF8.GetBytes(asm));Exporter.assemble(null,src,"sample.asm","program.raw",log);byte[] raw=Files.readAllBytes(src.resolve("program.raw"));
   // The boot code moves a loader to #B000; it copies the player, stored at offset #1000 of the
   // first bank, to #2000 and copies 16 KB at #C000, then jumps to the player.
   string boot="org 0\ndi\nld sp,#3ff0\nld hl,loader\nld de,#b000\nld bc,loader_end-loader\nldir\njp #b000\nloader:\nld bc,#df80\nout (c),c\nld bc,#7f85\nout (c),c\nld bc,#7fc0\nout (c),c\nld hl,#d000\nld de,#2000\nld bc,"+raw.Length+"\nldir\nld bc,#df81\nout (c),c\nld hl,#c000\nld de,#c000\nld bc,#4000\nldir\nld bc,#7f8d\nout (c),c\njp #2000\nloader_end:\n";
   Files.write(src.resolve("boot.asm"),System.Text.Encoding.UTF8.GetBytes(boot));Exporter.assemble(null,src,"boot.asm","boot.raw",log);byte[] first=new byte[16384];byte[] b=Files.readAllBytes(src.resolve("boot.raw"));System.Array.Copy(b,0,first,0,b.Length);System.Array.Copy(raw,0,first,0x1000,raw.Length);
   byte[] screen=new byte[16384];byte[] font=Exporter.resource("assets/font.bin");Exporter.draw(screen,font,"SID2CPC / AY DAC",24,40,2);Exporter.draw(screen,font,Exporter.cut(r.sid.getTitle(),18),16,90,2);Exporter.draw(screen,font,"8 KHZ / MONO AY DAC",24,130,1);Exporter.draw(screen,font,"LOOP / RESET TO EXIT",24,160,1);Exporter.draw(screen,font,"By Example Group",100,112,1);Exporter.draw(screen,font,"For Example Party Wild Compo",52,148,1);Files.write(src.resolve("screen.raw"),screen);
   // Each chunk is cbNN with length 16384: cb00 holds boot and player, cb01 the screen, and cb02
   // onward the sample banks.
   ByteBuffer ams=new ByteBuffer();ams.write(TextExtensions.getBytes("AMS!","US-ASCII"));for(int i=0;i<banks+2;i++){ams.write(TextExtensions.getBytes(JFormat.Format("cb%02d",i),"US-ASCII"));Exporter.le32(ams,16384);ams.write(i==0?first:(i==1?screen:Arrays.copyOfRange(r.dac,(i-2)*16384,(i-1)*16384)));}
   ByteBuffer rif=new ByteBuffer();rif.write(TextExtensions.getBytes("RIFF","US-ASCII"));Exporter.le32(rif,ams.size());ams.writeTo(rif);Files.write(output,rif.toByteArray());
   Files.write(src.resolve("README.txt"),TextExtensions.getBytes("SID2CPC AY DAC\nTitle: "+r.sid.getTitle()+"\n8000 Hz, one AY channel B, equal left/right signal, CPU driven; no DMA.\nCPR / Plus / GX4000, 64K. Loops captured audio; reset to exit.\nNo pause, scope display or Escape handling in this dedicated sample player.\nBank changes have a brief extra delay.\n","UTF-8"));log("Exported AY DAC cartridge: "+output);return output;
  }
 }
}
