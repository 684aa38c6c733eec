/*
 * Turns a conversion result into a playable disk or cartridge image plus a folder of generated
 * assembly sources. HQ and sample DAC results go to their own exporters. Other results patch an
 * embedded demo template with title, author, loop constants and, for cartridges, different banking
 * code, then assemble it. The assembled program, a title screen drawn in code and the packed music
 * are then stored either as AMSDOS files in a DSK image or as 16 KB banks in a RIFF-wrapped CPR
 * image, and a README records the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sid2Cpc {

public class Exporter {
 /// <summary>
 /// Finds the embedded resource by turning slashes into dots under the Sid2Cpc.Player prefix, so
 /// "assets/font.bin" becomes "Sid2Cpc.Player.assets.font.bin". A missing resource throws instead
 /// of returning empty data.
 /// </summary>
 public static byte[] resource(string name)  {
  using (var stream=typeof(Exporter).Assembly.GetManifestResourceStream("Sid2Cpc.Player."+name.Replace('/','.'))) {
	if (stream==null) throw new IOException("Missing embedded player resource: "+name);
	using (var bytes=new MemoryStream()) { stream.CopyTo(bytes); return bytes.ToArray(); }
  }
 }

 /// <summary>
 /// Line endings become LF so that the multi-line search strings used by the template patches,
 /// which contain only \n, can match.
 /// </summary>
 internal static string text(byte[] b) => Encoding.UTF8.GetString(b).Replace("\r\n","\n");
 /// <summary>
 /// Uppercases the text and turns every character outside the allowed set, apostrophes included,
 /// into a space, so text spliced into a quoted db string cannot close the quote early.
 /// </summary>
 internal static string clean(string s) => s.ToUpper(CultureInfo.InvariantCulture).replaceAll("[^A-Z0-9 .,/!?()_-]"," ");
 /// <summary>
 /// Cleans first and truncates second, so the limit counts cleaned characters: a 40-character title
 /// cut to 34 keeps its first 34 cleaned characters.
 /// </summary>
 internal static string cut(string s,int n) { s=clean(s); return s.Substring(0,Math.Min(n,s.Length)); }
 /// <summary>
 /// Only HQ DAC results can be written this way; any other result throws.
 /// </summary>
 public static Path exportFiles(Conversion.Result r,Path output,Action<string> log) {
  if (r.hq!=null) return HqDac.export(r,output,log);
  throw new IOException("RAM folder export requires the HQ DAC profile.");
 }

 /// <summary>
 /// DAC results are dispatched before any capacity check, so the frame and size limits below apply
 /// only to the packed register stream.
 /// </summary>
 public static Path export(Conversion.Result r,Path output,bool cpr,Path assembler,Action<string> log) {
  if (r.hq!=null) return HqDac.export(r,output,log);
  if (r.dac!=null) return SampleDac.export(r,output,cpr,log);
  // The intro and the looping section are emitted as 16-bit frame counts, so each must be at most
  // 65535 frames.
  if (r.loop>65535 || r.count()-r.loop>65535) throw new IOException("A playback section exceeds 65,535 frames; reduce the capture duration.");
  // The cartridge path allows 30 banks of 16384 bytes (491520) for music, and the disk path allows
  // four 16 KB music files (65536).
  int capacity=cpr ? 491520 : 65536;
  if (r.packed.Length>capacity) throw new IOException("Music needs "+r.packed.Length+" bytes; "+(cpr?"CPR":"DSK")+" supports "+capacity+". Reduce capture duration or choose CPR.");
  // The source folder sits beside the output file and takes that file's name with "_source"
  // appended.
  var dir=output.toAbsolutePath().resolveSibling(output.getFileName()+"_source");
  Files.createDirectories(dir.resolve("assets"));
  // decoder.asm is written here unchanged and then overwritten with a patched copy for cartridges.
  foreach (var name in new[]{"assets/font.bin","assets/palette.bin","decoder.asm"}) Files.write(dir.resolve(name),resource(name));
  var source=text(resource("demo.asm"));
  source=source.replace("title: db 'MASTER OF PUPPETS / METAL MIX',0","title: db '"+cut(r.sid.getTitle(),34)+"',0").replace("credit: db 'VOLT RIDER - BRIVOTEC',0","credit: db '"+cut(r.sid.getAuthor(),34)+"',0");
  string message="    SID2CPC    ...    By BrivoTec    ...    For retroISTANBUL Wild Compo    ...    "+cut(r.sid.getTitle(),64)+"    ...    MUSIC BY "+cut(r.sid.getAuthor(),64)+"    ...    AY PROFILE: "+clean(r.profile)+"    ...    SID MUSIC ON YOUR AMSTRAD CPC    ...    SPACE OR FIRE: PAUSE    ESC: RESET    ...    ";
  // The pattern replaces whatever message string the template holds and stops at the first
  // apostrophe, which clean keeps out of the inserted text.
  source=source.replaceAll("message: db '[^']*',0","message: db '"+message+"',0");
  int startBank=cpr ? 130 : 196,intro=r.introBytes;
  // For example, a 20000-byte intro on disk gives LOOP_BANK 196+1=197 and LOOP_POINTER
  // 16384+3616=20000. The base banks 196 and 130 are #C4 and #82, the values used by the em_bank
  // patch.
  string generated="INTRO_FRAMES equ "+r.loop+"\nLOOP_FRAMES equ "+(r.count()-r.loop)+"\nLOOP_BANK equ #"+JFormat.Hex(startBank+intro/16384)+"\nLOOP_POINTER equ #"+JFormat.Hex((cpr?49152:16384)+intro%16384)+"\n";
  // Cartridge builds move the music window from #4000 to #C000, start at bank #82 and use
  // different port writes, in both the demo and the decoder.
  if (cpr) {
	source=source.replace("ld hl,#4000\n ld (em_source)","ld hl,#c000\n ld (em_source)").replace("ld a,#c4\n ld (em_bank)","ld a,#82\n ld (em_bank)");
	source=source.replace("ld b,#7f\n ld c,a\n out (c),c\n call em_get","ld b,#df\n ld c,a\n out (c),c\n ld bc,#7f85\n out (c),c\n call em_get");
	source=source.replace("ld bc,#7fc0\n out (c),c\n ld hl,registers","ld bc,#7f8d\n out (c),c\n ld hl,registers");
	// Replace changes nothing when the template text differs, so these search strings have to
	// match decoder.asm exactly.
	string dec=text(resource("decoder.asm")).Replace("#4000","#c000").Replace("ld a,h\n cp #80","ld a,h\n or l").Replace("ld b,#7f","ld b,#df");
	Files.write(dir.resolve("decoder.asm"),Encoding.UTF8.GetBytes(dec));
  }
  // Fixed banner strings in the template are swapped for generic ones, and the source is left
  // unchanged where a string is absent.
  source=source.Replace("METALLICA - MASTER OF PUPPETS","SID2CPC").Replace("SID COVER BY K. MORROW / VOLT RIDER","JEMU SID / AY CONVERSION").Replace("AMSTRAD PLUS DEMO BY BRIVOTEC","CPC MUSIC EXPORT BY BRIVOTEC");
  Files.write(dir.resolve("demo.asm"),Encoding.UTF8.GetBytes(source));
  Files.write(dir.resolve("music_generated.asm"),Encoding.UTF8.GetBytes(generated));
  Files.write(dir.resolve("music.pak"),r.packed);Files.write(dir.resolve("music_ay.raw"),r.frames);
  // Assembly has to come after every include and generated file is written, because the assembler
  // reads them from dir.
  assemble(assembler,dir,"demo.asm","program.raw",log);
  byte[] program=Files.readAllBytes(dir.resolve("program.raw")),screenData=screen();
  Files.write(dir.resolve("screen.raw"),screenData);
  byte[] image;
  if (!cpr) {
	JList<FileData> files=new JList<FileData>();
	files.add(new FileData("MUSIC.BAS",resource("MUSIC.BAS"),false));
	files.add(new FileData("DEMO.BIN",amsdos("DEMO.BIN",program,0x2000),true));
	files.add(new FileData("SCREEN.BIN",amsdos("SCREEN.BIN",screenData,0xc000),true));
	// Each MUSn.BIN is a full 16384-byte bank loaded at #4000, with the part past the packed data
	// left as zeros. For example, 40000 bytes fill 16384, 16384 and 7232 bytes of the first three
	// banks and leave the fourth empty.
	for (int i=0;i<4;i++) { byte[] c=new byte[16384]; int n=Math.Max(0,Math.Min(16384,r.packed.Length-i*16384)); if (n>0) Array.Copy(r.packed,i*16384,c,0,n); files.add(new FileData("MUS"+i+".BIN",amsdos("MUS"+i+".BIN",c,0x4000),true)); }
	image=disk(files); // demo, exactly four 16 KB music bank files, and screen remain within 40 tracks.
  } else {
	// Copies the part from loader onward to #B000 and jumps there. That code moves program.Length
	// bytes from #D000 to #2000 and 16 KB from #C000 to #C000, then starts at #2000. The assert
	// keeps the boot code below #1000, where the program is placed in bank 0.
	string loader="org 0\ndi\nld sp,#3ff0\nld hl,0\nld de,0\nld bc,loader_end\nldir\nld hl,loader\nld de,#b000\nld bc,loader_end-loader\nldir\nld bc,#df80\nout (c),c\nld bc,#7f85\nout (c),c\njp #b000\nloader:\nld bc,#7fc0\nout (c),c\nld hl,#d000\nld de,#2000\nld bc,"+program.Length+"\nldir\nld bc,#df81\nout (c),c\nld hl,#c000\nld de,#c000\nld bc,#4000\nldir\nld bc,#7f8d\nout (c),c\njp #2000\nloader_end:\nassert $<#1000\n";
	Files.write(dir.resolve("boot.asm"),Encoding.UTF8.GetBytes(loader));assemble(assembler,dir,"boot.asm","boot.raw",log);
	byte[] bank=new byte[16384],ldr=Files.readAllBytes(dir.resolve("boot.raw"));
	Array.Copy(ldr,0,bank,0,ldr.Length); Array.Copy(program,0,bank,0x1000,program.Length);
	ByteBuffer body=new ByteBuffer(); body.write(Encoding.ASCII.GetBytes("AMS!"));
	// There is one boot bank, one screen bank and ceil(packed/16384) music banks, so 40000 bytes
	// give 2+3=5 chunks named cb00 to cb04.
	int count=2+(r.packed.Length+16383)/16384;
	for (int i=0;i<count;i++) {
	 body.write(Encoding.ASCII.GetBytes(JFormat.Format("cb%02d",i))); le32(body,16384);
	 // Music is zero-padded to whole banks before slicing, so every chunk is exactly 16384 bytes.
	 byte[] data=i==0 ? bank : i==1 ? screenData : Arrays.copyOfRange(Arrays.copyOf(r.packed,(count-2)*16384),(i-2)*16384,(i-1)*16384);
	 body.write(data);
	}
	// The RIFF size field counts the AMS! form tag and all chunks, but not the 8-byte RIFF header
	// itself.
	ByteBuffer riff=new ByteBuffer(); riff.write(Encoding.ASCII.GetBytes("RIFF")); le32(riff,body.size()); body.writeTo(riff); image=riff.toByteArray();
  }
  Files.write(output,image);
  Files.write(dir.resolve("README.txt"),Encoding.UTF8.GetBytes("SID2CPC export\nTitle: "+r.sid.getTitle()+"\nAuthor: "+r.sid.getAuthor()+"\nProfile: "+r.profile+"\nFrames: "+r.count()+"\nLoop: "+r.loop+"\nDSK: RUN\"MUSIC\", CPC 128K\nCPR: Plus, 64K\nSpace/Fire: pause, ESC: reset\n"));
  log("Exported "+output+"; generated sources: "+dir);
  return output;
 }

 internal static void assemble(Path unused,Path dir,string source,string outputBytes,Action<string> log) {
  Z80Assembler.assemble(dir,source,outputBytes,log);
 }

 /// <summary>
 /// Draws into a 16 KB screen buffer: two nested rectangular frames in pens 1 and 2, then four text
 /// lines in pen 3.
 /// </summary>
 internal static byte[] screen()  {
  byte[] font=resource("assets/font.bin"),s=new byte[16384];
  for (int i=7;i<=312;i++) { pixel(s,i,7,1); pixel(s,i,192,1); pixel(s,i,10,2); pixel(s,i,189,2); }
  for (int j=7;j<=192;j++) { pixel(s,7,j,1); pixel(s,312,j,1); }
  for (int j=10;j<=189;j++) { pixel(s,10,j,2); pixel(s,309,j,2); }
  draw(s,font,"SID2CPC",48,32,4); draw(s,font,"C64 > AY",96,88,2); draw(s,font,"By BrivoTec",100,72,1); draw(s,font,"For retroISTANBUL Wild Compo",52,104,1);
  return s;
 }
 internal static void draw(byte[] s,byte[] f,string text,int x,int y,int scale) {
  // Each character indexes the font at (code-32)*8, one byte per row with the leftmost pixel in
  // bit 7, and every set bit becomes a scale-by-scale block.
  for (int c=0;c<text.Length;c++) for (int row=0;row<8;row++) for (int col=0;col<8;col++) if (((f[(text.charAt(c)-32)*8+row]>>(7-col))&1)!=0) for (int dy=0;dy<scale;dy++) for (int dx=0;dx<scale;dx++) pixel(s,x+c*8*scale+col*scale+dx,y+row*scale+dy,3);
 }
 /// <summary>
 /// Pixel rows interleave every 0x800 bytes, each 8-row group takes 80 bytes, and four pixels share
 /// one byte. Pen bit 0 goes to bit 7-p and pen bit 1 to bit 3-p. For x=49, y=9 the byte is
 /// 2048+80+12=2140 and pixel 1 uses bits 6 and 2.
 /// </summary>
 internal static void pixel(byte[] s,int x,int y,int pen) {
  int o=(y&7)*0x800+(y>>3)*80+(x>>2),p=x&3;
  int b=s[o]&0xff; b&=~((1<<(7-p))|(1<<(3-p))); b|=((pen&1)<<(7-p))|(((pen>>1)&1)<<(3-p)); s[o]=(byte)b;
 }
 /// <summary>
 /// Writes n as four bytes, lowest first.
 /// </summary>
 internal static void le32(ByteBuffer s,int n) { for(int i=0;i<4;i++) s.write((n>>(8*i))); }
 internal static void word(byte[] s,int p,int v) { s[p]=(byte)v; s[p+1]=(byte)(v>>8); }
 /// <summary>
 /// Builds a 128-byte header with the name padded to 8+3, type byte 2, load address at 21, length
 /// at 24 and again as 24 bits at 64, and a 16-bit sum of bytes 0-66 at 67. The name must contain a
 /// dot, or parts[1] throws.
 /// </summary>
 internal static byte[] amsdos(string name,byte[] data,int load) {
  byte[] h=new byte[128]; string[] parts=name.Split('.');
  put(h,1,JFormat.Format("%-8s",parts[0])); put(h,9,JFormat.Format("%-3s",parts[1])); h[18]=2; word(h,21,load); word(h,24,data.Length); h[64]=(byte)data.Length; h[65]=(byte)(data.Length>>8); h[66]=(byte)(data.Length>>16); int sum=0; for (int i=0;i<67;i++) sum+=h[i]&0xff; word(h,67,sum);
  var b=new ByteBuffer(); b.write(h); b.write(data); return b.toByteArray();
 }
 internal static void put(byte[] b,int offset,string s) { var d=s.getBytes(Encoding.ASCII); Array.Copy(d,0,b,offset,d.Length); }
 /// <summary>
 /// Lays out files as 1 KB blocks in a 180 KB image, where blocks 0 and 1 hold the 2048-byte
 /// directory of 64 entries. It then writes that image as 40 tracks of nine 512-byte sectors:
 /// 40*9*512 = 184320 = 180*1024.
 /// </summary>
 internal static byte[] disk(JList<FileData> files)  {
  byte[] img=new byte[180*1024]; Arrays.fill(img,(byte)0xe5); byte[] dir=new byte[2048]; Arrays.fill(dir,(byte)0xe5); int block=2,entry=0;
  // Unused space stays 0xE5, but each allocated block is zeroed first so that a short final block
  // is padded with zeros.
  foreach (var f in files) { int blocks=(f.data.Length+1023)/1024; if (block+blocks>180) throw new IOException("Disk full."); for(int i=0;i<blocks;i++) { int n=Math.Min(1024,f.data.Length-i*1024); Arrays.fill(img,(block+i)*1024,(block+i+1)*1024,(byte)0); Array.Copy(f.data,i*1024,img,(block+i)*1024,n); }
   // Each directory entry covers up to 16 blocks, with the extent number at 12, a record count
   // capped at 128 at 15, and block numbers from 16. A 16512-byte MUS file has 17 blocks and 129
   // records, giving extent 0 (128 records, 16 blocks) and extent 1 (1 record, 1 block).
   string[] p=f.name.Split('.'); for (int i=0;i<(blocks+15)/16;i++) { int o=entry++*32; Arrays.fill(dir,o,o+32,(byte)0); put(dir,o+1,JFormat.Format("%-8s",p[0])); put(dir,o+9,JFormat.Format("%-3s",p[1])); if (f.hidden) dir[o+10]|=0x80; dir[o+12]=(byte)i; dir[o+15]=(byte)Math.Min(128,(f.data.Length+127)/128-i*128); for(int j=0;j<Math.Min(16,blocks-i*16);j++) dir[o+16+j]=(byte)(block+i*16+j);} block+=blocks;
  }
  Array.Copy(dir,0,img,0,2048);
  // The track size of 4864 is the 256-byte track header plus nine 512-byte sectors.
  byte[] info=new byte[256]; put(info,0,"MV - CPCEMU Disk-File\r\nDisk-Info\r\n"); put(info,34,"SID2CPC C#"); info[48]=40; info[49]=1; word(info,50,4864);
  var bytes=new ByteBuffer(); bytes.write(info); int[] sectors=new[]{0,5,1,6,2,7,3,8,4};
  // Sectors are stored in the order 0,5,1,6,... and logical sector s always takes image bytes
  // (t*9+s)*512 with ID 193+s, so the interleave changes only placement and never which data an ID
  // carries.
  for (int t=0;t<40;t++) { byte[] i=new byte[256]; put(i,0,"Track-Info\r\n"); i[16]=(byte)t; i[20]=2; i[21]=9; i[22]=78; i[23]=(byte)0xe5; for(int s=0;s<9;s++) { i[24+s*8]=(byte)t; i[26+s*8]=(byte)(193+sectors[s]); i[27+s*8]=2;} bytes.write(i); foreach(int s in sectors) bytes.write(img,(t*9+s)*512,512); }
  return bytes.toByteArray();
 }
 internal class FileData {
  internal string name; internal byte[] data; internal bool hidden; internal FileData(string n,byte[] d,bool h) { name=n; data=d; hidden=h; }
 }
}
}
