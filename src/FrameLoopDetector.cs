/*
 * Finds a loop in an AY frame stream by reducing each 11-byte frame to one event per channel. It
 * then tests tail lengths for which the last two tail-length spans repeat the span just before
 * them. Sampling 384 points per length ranks candidates cheaply, and only the 32 best are checked
 * frame by frame.
 */
using System;

namespace Sid2Cpc {
// Detects a tail repetition in per-channel note and gate events, tolerating small timing offsets.
internal class FrameLoopDetector {
 internal static MusicalLoopDetector.Match find(byte[] raw) {
  // Captures shorter than 2400 frames never report a loop.
  int n=raw.Length/11; if (n<2400) return null;
  int[][] events={new int[n],new int[n],new int[n]};
  for (int i=0;i<n;i++) for (int c=0;c<3;c++) {
	int period=raw[i*11+c*2]&0xff | (raw[i*11+c*2+1]&0xff)<<8,mixer=raw[i*11+7]&0xff,note=(int)JMath.Round(69+12*Math.Log(62500.0/Math.Max(1,period)/440)/Math.Log(2));
	// A volume below 2 gives 0. Otherwise the event is 512, plus note+1 when tone is enabled, plus
	// 256 when noise is enabled, with the note taken from 62500/period Hz, so period 142 gives
	// note 69.
	events[c][i]=(raw[i*11+8+c]&0x0f)<2 ? 0 : 512+((mixer&(1<<c))==0?Math.Max(0,Math.Min(127,note))+1:0)+((mixer&(8<<c))==0 ? 256 : 0);
  }
  var found=new JList<int[]>();
  for (int tail=800;tail<=n/3;tail++) {
	// For example, with n=6000 and tail=1500 the samples run from frame 3000 to 5999, each
	// compared 1500 frames earlier.
	int prefix=n-2*tail; int[] matched=new int[3];
	// Do not stop at the first mismatch: real exports often contain isolated drum/control spikes.
	// Sample uniformly across the tail so every voice's final part vote counts even when it is a long sustained note.
	for (int j=0;j<384;j++) { int frame=prefix+(int)((long)j*(2*tail-1)/383); for (int c=0;c<3;c++) if (equal(events[c],frame,tail)) matched[c]++; }
	int score=Math.Min(matched[0],Math.Min(matched[1],matched[2]));
	if (score>=360) found.add(new int[]{tail,score});
  }
  Collections.Sort(found,(a,b)=>b[1].CompareTo(a[1]));
  for (int k=0;k<Math.Min(32,found.size());k++) {
	int tail=found.get(k)[0],start=n-3*tail; bool ok=true; var states=new System.Collections.Generic.HashSet<int>();
	for (int c=0;c<3 && ok;c++) {
	 int matched=0;
	 for (int j=start+tail;j<n;j++) { if (equal(events[c],j,tail)) matched++; states.add(c*1024+events[c][j]); }
	 // Every frame from start+tail to the end must match in at least 95% of cases on every
	 // channel, and at least 24 distinct channel events are required.
	 if (matched<2*tail*0.95) ok=false;
	}
	if (ok && states.size()>=24) return new MusicalLoopDetector.Match(start,start+tail);
  }
  return null;
 }
 internal static bool equal(int[] keys,int at,int lag) {
  int earlier=at-lag; for (int d=-2;d<=2;d++) if (earlier+d>=0 && earlier+d<keys.Length && keys[at]==keys[earlier+d]) return true; return false;
 }
}
}
