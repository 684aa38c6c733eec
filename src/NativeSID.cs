/*
 * Extends the emulated SID with per-voice envelope, voice output scaled by 1/32768 and filter
 * cutoff in Hz, and two ways to take one output sample.
 */
using Jemu;
using System;

namespace Sid2Cpc {

class NativeSID:SID {
 internal NativeSID(int clock,bool model8580):base(clock,model8580) {}
 internal NativeSID(int clock,bool model8580,double a,double b,double c):this(clock,model8580) { outputGainA=a;outputGainB=b;outputGainC=c; }
 internal int Envelope(int index) => voice[index].envelope;
 internal double voiceSample(int index) => voice[index].getOutput()/32768.0;
 internal double filterFrequency() => filterW0*clockSpeed/(2*Math.PI);
 /// <summary>
 /// Averages the output since the last call, or repeats the last output if there was none. It then
 /// subtracts a DC estimate that moves 1/256 of the gap per call, divides by 4 and clamps to
 /// ±32767. sample shares this accumulator and DC state.
 /// </summary>
 internal int sample16() {
  int actual=outputSampleCount>0 ? (int)(outputAccumulator/outputSampleCount) : lastOutput;outputAccumulator=0;outputSampleCount=0;
  dcFilterState+=((actual-dcFilterState)>>8);actual-=dcFilterState;
  return Math.Max(-32767,Math.Min(32767,actual>>2));
 }
 internal int sample() {
  int actual=outputSampleCount>0 ? (int)(outputAccumulator/outputSampleCount) : lastOutput;outputAccumulator=0;outputSampleCount=0;
  dcFilterState+=((actual-dcFilterState)>>8);actual-=dcFilterState;
  return ((toAudioByte(actual)-128)<<8);
 }
}
}
