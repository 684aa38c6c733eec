/*
 * Watches a stream of hashed per-frame SID states for an exact repeat. A rolling hash over the
 * last window events spots a position seen before, and a verified repeat becomes a candidate. Each
 * later event must equal the event one period earlier until two periods have passed, and then the
 * candidate's first and repeat frames are returned.
 */
using System;

namespace Sid2Cpc {

// Detects loops from the captured SID register trace. A candidate is confirmed once its period has repeated twice.
internal class MusicalLoopDetector {
 internal int count;internal int window;internal long rolling;
 internal long[] trace=new long[32768];internal int[] frames=new int[32768];
 internal long power=1;internal long baseValue=0x100000001b3L;
 internal Map<long,int?> anchors=new Map<long,int?>();
 internal JList<Candidate> candidates=new JList<Candidate>();
 /// <summary>
 /// power is base^window, so subtracting trace[i-window]*power after the shift drops the oldest
 /// event. The window is the rate rounded, but at least 32.
 /// </summary>
 internal MusicalLoopDetector(double rate) { window=Math.Max(32,(int)JMath.Round(rate));for (int i=0;i<window;i++) power*=baseValue; }
 internal Match add(long traceEvent,int frame) {
  int i=count++;
  if (i==trace.Length) { trace=Arrays.copyOf(trace,trace.Length*2);frames=Arrays.copyOf(frames,frames.Length*2); }
  trace[i]=traceEvent;frames[i]=frame;rolling=rolling*baseValue+traceEvent;if (i>=window) rolling-=trace[i-window]*power;
  // Advance or discard candidates on every frame; a coincidental anchor must not retain hash keys indefinitely.
  for (int c=0;c<candidates.Count;c++) { var x=candidates[c]; int earlier=x.first+i-x.second; if (trace[earlier]!=traceEvent) candidates.RemoveAt(c--); else if (i-x.second>=2*x.period) return new Match(frames[x.first],frames[x.second]); }
  if (i<window-1) return null;
  var old=anchors.get(rolling);
  // Only the first index seen for a hash is kept as its anchor.
  if (old==null) { anchors.put(rolling,i);return null; }
  int period=i-old.Value;
  // Ignores repeats closer than 800 frames, any repeat once 64 candidates are pending, and periods
  // within 2 of a pending candidate.
  if (frame-frames[old.Value]<800 || candidates.size()>=64) return null;
  foreach (var c in candidates) if (Math.Abs(c.period-period)<=2) return null;
  // The full comparison guards against hash collisions, and requiring 16 distinct states in the
  // period rejects static passages.
  for (int d=0;d<window;d++) if (trace[i-d]!=trace[old.Value-d]) return null;
  var states=new System.Collections.Generic.HashSet<long>();
  for (int j=old.Value;j<i && states.size()<16;j++) states.add(trace[j]);
  if (states.size()<16) return null;
  candidates.add(new Candidate(old.Value,i));
  return null;
 }
 /// <summary>
 /// Applies an FNV-1a-style hash over the 25 bytes at 54272 (0xD400) of each chip, then mixes in
 /// the playback interval so that a speed change also counts as a different state.
 /// </summary>
 internal static long traceEvent(Conversion.Memory m,int interval) {
  long h=-3750763034362895579L;
  for (int v=0;v<(m.second==null?1:2);v++) {
   byte[] r=v==0 ? m.ram : m.second.ram;
   for (int i=0;i<25;i++) { h^=r[54272+i]&0xff; h*=0x100000001b3L; }
  }
  return h^interval*-7046029254386353131L;
 }
 internal class Match { internal int start,end; internal Match(int start,int end) { this.start=start;this.end=end; } }
 internal class Candidate { internal int first,second,period; internal Candidate(int a,int b) { first=a;second=b;period=b-a; } }
}
}
