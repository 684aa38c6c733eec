/*
 * Parses a PSID or RSID header and payload into fields that the converters read through getters;
 * load must run before any getter.
 */
using System.Text;
using System.IO;

namespace Sid2Cpc {
    public sealed class SIDFile {
	private byte[] data;
	private int flags,loadAddress,initAddress,playAddress,songs,startSong;
	private long speed;
	private bool rsid;
	private string title,author,released;

	public void load(string path) {
		byte[] b=File.ReadAllBytes(path);
		if(b.Length<118)throw new InvalidDataException("SID file is too small.");
		string magic=Encoding.ASCII.GetString(b,0,4);
		if(magic!="PSID"&&magic!="RSID")throw new InvalidDataException("Expected a PSID or RSID file.");
		rsid=magic=="RSID";
		// Header words are big-endian; version 1 needs a payload offset of at least $76, later
		// versions $7C.
		int version=Word(b,4),offset=Word(b,6);
		if(version<1||version>4||offset<(version==1?0x76:0x7c)||offset>b.Length-2)throw new InvalidDataException("Invalid SID version or payload offset.");
		loadAddress=Word(b,8);initAddress=Word(b,10);playAddress=Word(b,12);songs=Word(b,14);startSong=Word(b,16);
		if(songs<1||startSong<1||startSong>songs)throw new InvalidDataException("Invalid subtune header.");
		// The speed word is a big-endian bit set with one bit per subtune.
		speed=(long)b[18]<<24|(long)b[19]<<16|(long)b[20]<<8|(long)b[21];
		title=Text(b,22);author=Text(b,54);released=Text(b,86);
		// Only version 2 and later headers carry flags; version 1 leaves them 0.
		flags=version>=2?Word(b,0x76):0;
		// A zero load address means the first two payload bytes hold it little-endian, and those
		// bytes are left out of data.
		if(loadAddress==0){loadAddress=(b[offset]&0xff)|((b[offset+1]&0xff)<<8);offset+=2;}
		data=new byte[b.Length-offset];System.Array.Copy(b,offset,data,0,data.Length);
		if(loadAddress+data.Length>0x10000)throw new InvalidDataException("SID payload exceeds C64 RAM.");
	}
	private static int Word(byte[] b,int p){return (b[p]&0xff)*256+(b[p+1]&0xff);}
	/// <summary>
	/// Each string is a 32-byte Latin-1 field, cut at the first NUL and trimmed.
	/// </summary>
	private static string Text(byte[] b,int p){return Encoding.GetEncoding(28591).GetString(b,p,32).Split('\0')[0].Trim();}
	public bool isRSID(){return rsid;}public int getFlags(){return flags;}public int getLoadAddress(){return loadAddress;}
	public int getInitAddress(){return initAddress;}public int getPlayAddress(){return playAddress;}
	public int getEndAddress(){return loadAddress+data.Length;}public int getDataLength(){return data.Length;}
	public byte[] getData(){return data;}public long getSpeedFlags(){return speed;}
	public int getSongs(){return songs;}public int getStartSong(){return startSong;}
	public string getTitle(){return title;}public string getAuthor(){return author;}public string getReleased(){return released;}
    }
}
