/*
 * Emulates enough of a C64 to run an RSID tune without ROM: a 6502 core, two CIA timers and a
 * raster counter share one RAM image, and each CPU cycle advances the timers, the raster line and
 * the sound chip by one tick. The CIA lines and the raster compare are merged into the CPU's IRQ
 * and NMI inputs after every change. Callers drive the machine by calling step until cycles
 * reaches a target.
 */
using System;
using System.IO;
using Sid2Cpc;

namespace Sid2Cpc{
 class RsidMachine:Conversion.Memory{
  internal MC6502 cpu;internal M6526 cia1=new M6526(),cia2=new M6526();internal bool cia1Line,cia2Line,nmiAsserted;
  internal long cycles,sidWrites,nmiEdges;internal TristarSoftSynth softwareVoices;internal int rasterCycle,rasterLine,rasterCompare,vicFlags,vicMask,lineCycles,lines;
  /// <summary>
  /// The payload is copied to its load address, and the CPU starts at the init address (or at the
  /// load address when init is 0) with the subtune index in A, SP at $FD and flags 52.
  /// </summary>
  internal RsidMachine(SIDFile file,int clock,int song):base(clock,(file.getFlags()>>4&3)!=1){
   if((file.getFlags()&2)!=0) throw new IOException("BASIC RSID requires C64 BASIC/KERNAL ROM boot, which is not supported.");
   if(file.getEndAddress()>65536) throw new IOException("SID payload exceeds C64 memory.");
   System.Array.Copy(file.getData(),0,ram,file.getLoadAddress(),file.getDataLength());
   cpu=new MC6502(clock);cpu.setMemoryDevice(this);
   cia1.setInterruptDevice(new CallbackDevice(v=>{cia1Line=v;updateIrq();}),1);
   cia2.setInterruptDevice(new CallbackDevice(v=>{cia2Line=v;updateIrq();}),1);
   cpu.setCycleDevice(new CallbackDevice(tick));cpu.setA(song-1);cpu.setX(0);cpu.setY(0);cpu.setSP(0xfd);cpu.setFlags(52);
   cpu.setPC(file.getInitAddress()==0?file.getLoadAddress():file.getInitAddress());
   // NTSC (video flag bits 2-3 equal to 2) gives 65 cycles per line and 263 lines; every other
   // value gives 63 and 312.
   bool ntsc=(file.getFlags()>>2&3)==2;lineCycles=ntsc?65:63;lines=ntsc?263:312;
  }
  internal override byte[] sample(){
   if(softwareVoices!=null){byte[] raw=softwareVoices.sample(this);return selector!=null?selector.select(raw,raw):raw;}
   return base.sample();
  }
  internal bool ioVisible(){return(ram[1]&4)!=0&&(ram[1]&3)!=0;}
  public override int readByte(int address){
   int a=address&0xffff;
   // Reads at $E000 and above while bit 1 of location 1 is set, or at $A000-$BFFF when its low two
   // bits are 3, throw because no ROM image is loaded.
   if((a>=0xe000&&(ram[1]&2)!=0)||(a>=0xa000&&a<0xc000&&(ram[1]&3)==3))
    throw new InvalidOperationException(JFormat.Format("RSID requires unavailable C64 ROM at $%04X.",a));
   if(!ioVisible())return ram[a]&255;
   if(a>=0xdc00&&a<=0xdcff)return cia1.readPort(a&15);if(a>=0xdd00&&a<=0xddff)return cia2.readPort(a&15);
   // RSID reads VIC raster through the I/O window.
   if(a>=0xd000&&a<0xd400)switch(a&63){
    case 0x11:return(ram[0xd011]&0x7f)|((rasterLine&256)>>1);
    case 0x12:return rasterLine&255;
    case 0x19:return vicFlags|((vicFlags&vicMask)!=0?128:0);
    case 0x1a:return vicMask;
    default:return ram[0xd000+(a&63)]&255;
   }
   return base.readByte(a);
  }
  public override int writeByte(int address,int value){
   int a=address&0xffff,v=value&255; bool io=ioVisible();
   if(io&&a>=0xdc00&&a<=0xdcff){cia1.writePort(a&15,v);return v;}
   if(io&&a>=0xdd00&&a<=0xddff){cia2.writePort(a&15,v);return v;}
   if(io&&a>=0xd000&&a<0xd400){int r=a&63;
    if(r==0x11)rasterCompare=(rasterCompare&0xff)|((v&128)<<1);
    if(r==0x12)rasterCompare=(rasterCompare&0x100)|v;
    if(r==0x19)vicFlags&=~(v&15);
    if(r==0x1a)vicMask=v&15;
    store(0xd000+r,v);updateIrq();return v;}
   if(io&&a>=0xd400&&a<0xd800){sidWrites++;return base.writeByte(a,v);}
   store(a,v);return v;
  }
  internal void updateIrq(){
   if(cia1Line||(vicFlags&vicMask)!=0)cpu.setIRQ(1);else cpu.clearIRQ(1);
   // NMI fires only when the CIA2 line goes from low to high; nmiAsserted keeps the previous level
   // so a held line does not retrigger.
   if(cia2Line&&!nmiAsserted){cpu.triggerNMI();nmiEdges++;}
   if(!cia2Line&&nmiAsserted)cpu.releaseNMI();
   nmiAsserted=cia2Line;
  }
  internal void step(){ if(Cancellation.Check())throw new OperationCanceledException();long old=cpu.getCycles();cpu.step();if((int)(cpu.getCycles()-old)<=0)throw new InvalidOperationException("RSID CPU stopped making progress.");}
  internal void tick(){cycles++;cia1.cycle();cia2.cycle();rasterCycle++;if(rasterCycle>=lineCycles){rasterCycle=0;rasterLine=(rasterLine+1)%lines;if(rasterLine==rasterCompare)vicFlags|=1;}updateIrq();advance(1);}
 }
}
