/*
 * Emulates the chip one clock cycle at a time. writePort decodes register writes into Voice
 * oscillator and envelope state, filter coefficients, volume and digi-detection counters. cycle()
 * steps the three voices and counts down the bus and digi timers. Every 22 or 23 cycles at the
 * default PAL clock it calls generateSample. That method either mixes the voices through the
 * state-variable and external filters, or averages the volume-register area when sample playback
 * or the 6581 constant-input DAC setup is detected. The caller drives time with cycle() or
 * clock(n) and separately calls writeAudio, which averages the samples made since its last call,
 * removes DC and sends one byte to the player.
 */
using System;

namespace Sid2Cpc
{
    public class SID : SoundDevice
    {
        // Clock speeds
        public const int PAL_CLOCK = 985248; // Hz
        public const int NTSC_CLOCK = 1022727; // Hz
        /// <summary>
        /// Output rate used for the cycles-per-sample ratio and for the external filter
        /// coefficients whenever no positive rate comes from a player.
        /// </summary>
        public const int SAMPLE_RATE = 44100;
        public const int CYCLES_PER_SAMPLE = 22;
        
        /// <summary>
        /// Per-voice multipliers applied in mixVoices before routing; they start at 1.0, which
        /// leaves each voice's output unchanged.
        /// </summary>
        protected double outputGainA = 1.0;
        protected double outputGainB = 1.0;
        protected double outputGainC = 1.0;

        // SID registers
        public const int V1_FREQ_LO = 0x00;
        public const int V1_FREQ_HI = 0x01;
        public const int V1_PW_LO = 0x02;
        public const int V1_PW_HI = 0x03;
        public const int V1_CONTROL = 0x04;
        public const int V1_ATTACK_DECAY = 0x05;
        public const int V1_SUSTAIN_RELEASE = 0x06;
        
        public const int V2_FREQ_LO = 0x07;
        public const int V2_FREQ_HI = 0x08;
        public const int V2_PW_LO = 0x09;
        public const int V2_PW_HI = 0x0A;
        public const int V2_CONTROL = 0x0B;
        public const int V2_ATTACK_DECAY = 0x0C;
        public const int V2_SUSTAIN_RELEASE = 0x0D;
        
        public const int V3_FREQ_LO = 0x0E;
        public const int V3_FREQ_HI = 0x0F;
        public const int V3_PW_LO = 0x10;
        public const int V3_PW_HI = 0x11;
        public const int V3_CONTROL = 0x12;
        public const int V3_ATTACK_DECAY = 0x13;
        public const int V3_SUSTAIN_RELEASE = 0x14;
        
        public const int FC_LO = 0x15;
        public const int FC_HI = 0x16;
        public const int RES_FILT = 0x17;
        public const int MODE_VOL = 0x18;
        public const int POTX = 0x19;
        public const int POTY = 0x1A;
        public const int OSC3 = 0x1B;
        public const int ENV3 = 0x1C;

        // Register bit masks
        public const int CTRL_GATE = 0x01;
        public const int CTRL_SYNC = 0x02;
        public const int CTRL_RING_MOD = 0x04;
        public const int CTRL_TEST = 0x08;
        public const int CTRL_TRIANGLE = 0x10;
        public const int CTRL_SAWTOOTH = 0x20;
        public const int CTRL_PULSE = 0x40;
        public const int CTRL_NOISE = 0x80;
        
        public const int FILT_LP = 0x10;
        public const int FILT_BP = 0x20;
        public const int FILT_HP = 0x40;
        public const int FILT_3OFF = 0x80;

        // Envelope rate tables
        protected static int[] RATE_COUNTER_PERIOD = {
            9, 32, 63, 95, 149, 220, 267, 313,
            392, 977, 1954, 3126, 3907, 11720, 19532, 31251
        };
        
        /// <summary>
        /// Decay target for each sustain nibble: entry n is n * 0x11, so nibble 15 holds the
        /// envelope at 0xff and nibble 0 lets decay run all the way to zero.
        /// </summary>
        protected static int[] SUSTAIN_LEVEL = {
            0x0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77,
            0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff
        };

        // Waveform tables (precomputed)
        protected static int[] WAVE_NONE = new int[4096];
        /// <summary>
        /// The combined-waveform tables are filled once by the static constructor, each with 4096
        /// entries indexed by a 12-bit value.
        /// </summary>
        protected static int[] WAVE_SAW_TRI;
        protected static int[] WAVE_PULSE_SAW;
        protected static int[] WAVE_PULSE_TRI;
        protected static int[] WAVE_PULSE_SAW_TRI;
        
        /// <summary>
        /// Runs before any instance exists, so every Voice can index the combined-waveform tables
        /// without a null check.
        /// </summary>
        static SID()
        {
            // Initialize waveform tables
            initWaveformTables();
        }
        
        /// <summary>
        /// For each 12-bit index i it takes the sawtooth value i and a folded triangle that rises
        /// by 2 per step up to index 2047 and falls after that. It then builds each combined
        /// waveform from a bitwise AND of the two plus fixed scaling. Example: i = 3000 gives
        /// triangle = (4095 - 3000) * 2 = 2190.
        /// </summary>
        protected static void initWaveformTables()
        {
            WAVE_SAW_TRI = new int[4096];
            WAVE_PULSE_SAW = new int[4096];
            WAVE_PULSE_TRI = new int[4096];
            WAVE_PULSE_SAW_TRI = new int[4096];
            
            for (int i = 0; i < 4096; i++)
            {
                int saw = i;
                int triangle = (i >= 2048) ? ((4095 - i) * 2) : (i * 2);
                int combined = saw & triangle;
                // Keeps the AND result except its low two bits, which come from the OR instead, so
                // those bits are set whenever either source has them.
                combined = (combined & 0xffc) | ((saw | triangle) & 0x03);
                WAVE_SAW_TRI[i] = combined;
                
                // The pulse-combined tables attenuate the plain sawtooth and the folded triangle
                // to 7/8, e.g. index 4095 gives (4095 * 7) >> 3 = 3583.
                WAVE_PULSE_SAW[i] = (saw * 7) >> 3;
                WAVE_PULSE_TRI[i] = (triangle * 7) >> 3;
                
                // The three-way mix is the sawtooth AND triangle scaled to 6/8, e.g. an AND result
                // of 2048 becomes 1536.
                int mix = saw & triangle;
                mix = (mix * 6) >> 3;
                WAVE_PULSE_SAW_TRI[i] = mix;
            }
        }

        // SID registers
        protected int[] regs = new int[0x20];

        // Voice state
        protected Voice[] voice = new Voice[3];
        
        // Filter state
        protected int filterCutoff;
        /// <summary>
        /// Resonance nibble 0..15 from the high half of RES_FILT; updateFilter turns it into
        /// filterQ.
        /// </summary>
        protected int filterResonance;
        /// <summary>
        /// Low three bits of RES_FILT. In mixVoices a set bit n routes voice n+1 through the
        /// filter, and a clear bit sends it straight to the output sum.
        /// </summary>
        protected int filterVoiceMask;
        /// <summary>
        /// Bit 3 of RES_FILT; uses6581ConstantInputDac requires it to be clear.
        /// </summary>
        protected bool filterExternal;
        /// <summary>
        /// Upper nibble of MODE_VOL kept in place and tested against the FILT_ masks for the low-,
        /// band- and high-pass outputs and for voice-3 muting.
        /// </summary>
        protected int filterMode;
        /// <summary>
        /// Per-cycle integration coefficient 2π·cutoff/clockSpeed, capped at 0.45 in updateFilter.
        /// </summary>
        protected double filterW0;
        /// <summary>
        /// Damping term: the reciprocal of 0.707 plus a resonance step, so higher resonance gives a
        /// smaller value and a sharper peak.
        /// </summary>
        protected double filterQ;
        /// <summary>
        /// Integrator states carried between calls to applyFilter; reset() zeroes them.
        /// </summary>
        protected double filterVlp;
        protected double filterVbp;
        protected double filterVhp;

        // External output filter (low-pass followed by high-pass)
        protected double extFilterVlp;
        /// <summary>
        /// Second integrator of the output stage; the high-pass result is the low-pass state minus
        /// this slowly tracking value.
        /// </summary>
        protected double extFilterVhp;
        /// <summary>
        /// Coefficients are scaled per output sample, not per chip cycle, because
        /// applyExternalFilter runs once per generated sample.
        /// </summary>
        protected double extFilterW0lp;
        protected double extFilterW0hp;
        protected bool is8580;
        
        // Potentiometer values
        protected int potX = 0xff;
        /// <summary>
        /// Both pot registers read back 0xff until setPotX or setPotY stores another byte.
        /// </summary>
        protected int potY = 0xff;

        // Volume
        protected int volume;

        // Cycle counting
        protected int clockSpeed;
        protected int sampleRate;
        /// <summary>
        /// Counts elapsed cycles in 16.16 units. A sample is due each time it reaches
        /// cyclesPerSampleFixed, and the remainder carries over so the fractional ratio averages
        /// out.
        /// </summary>
        protected long cycleAccumulator;
        /// <summary>
        /// Example at the default PAL clock: (985248 &lt;&lt; 16) / 44100 = 1464154, about 22.34
        /// cycles. The first sample falls after 23 cycles (23 * 65536 = 1507328), and the remainder
        /// 43174 makes the next come after 22.
        /// </summary>
        protected long cyclesPerSampleFixed; // CLOCK/SAMPLE_RATE, 16.16 fixed-point

        protected const int FIXED_POINT_BITS = 16;
        protected const long FIXED_POINT_ONE = (long)1 << FIXED_POINT_BITS;
        
        // Output accumulator
        protected long outputAccumulator;
        /// <summary>
        /// Number of samples added to outputAccumulator since the last writeAudio; when it is zero,
        /// writeAudio repeats lastOutput.
        /// </summary>
        protected int outputSampleCount;
        protected int lastOutput;

        // DC removal
        protected int dcOffset;
        /// <summary>
        /// Running estimate of the signal's DC level. writeAudio moves it 1/256 of the way toward
        /// each output and then subtracts it from that output.
        /// </summary>
        protected int dcFilterState;

        // Data bus value (for register decay)
        protected int busValue;
        /// <summary>
        /// Cycles left during which reads of write-only registers still return busValue; every
        /// write reloads it and cycle() counts it down.
        /// </summary>
        protected int busValueDecayCycles;
        protected const int BUS_VALUE_DECAY_CYCLES = 8192; // ~8ms at 1MHz

        // Digi detection (SAP digi via rapid $D418 writes)
        protected bool digiDetected;
        protected int digiSample;     // sample derived from the last volume write
        protected long digiArea;      // accumulated (vol-8) reflecting waveform
        protected long digiMixerArea; // accumulated mixer contribution while digi output is active
        /// <summary>
        /// Cycles summed into digiArea since the last generated sample; generateSample divides both
        /// areas by it and then resets all three.
        /// </summary>
        protected int digiAreaCycles;
        /// <summary>
        /// Previous volume nibble, compared with each new write so that only changing values count
        /// toward detection.
        /// </summary>
        protected int lastVolWrite;
        /// <summary>
        /// Changes counted inside the current detection window; reaching DIGI_DETECT_THRESHOLD
        /// switches digi mode on.
        /// </summary>
        protected int volWriteCount;
        /// <summary>
        /// Cycles left in the detection window. Every volume write reopens it to
        /// DIGI_DETECT_WINDOW, so writes spaced more than 200 cycles apart restart the count.
        /// </summary>
        protected int volWriteCycleWindow;
        protected const int DIGI_DETECT_THRESHOLD = 6;
        protected const int DIGI_DETECT_WINDOW = 200; // ~0.2ms at 1MHz
        /// <summary>
        /// Counts cycles since the last volume write, but only while digi mode is on; passing
        /// DIGI_TIMEOUT_CYCLES turns digi mode off.
        /// </summary>
        protected int cyclesSinceVolWrite;
        protected const int DIGI_TIMEOUT_CYCLES = 2000; // ~2ms

        /// <summary>
        /// Defaults to the PAL clock and the 6581 model.
        /// </summary>
        public SID() : this(PAL_CLOCK, false)
        {
        }

        /// <summary>
        /// This clock-only overload selects the 8580 model, unlike the parameterless constructor.
        /// </summary>
        public SID(int clockSpeed) : this(clockSpeed, true)
        {
        }

        /// <summary>
        /// Builds three voices wired in a ring and fixes the sample rate and cycle ratio. It then
        /// sets up the external filter and finishes with reset(), which also computes the filter
        /// coefficients.
        /// </summary>
        public SID(int clockSpeed, bool is8580) : base("SID")
        {
            this.clockSpeed = clockSpeed;
            this.is8580 = is8580;
            // player is cleared here, so during construction sampleRate below always takes
            // SAMPLE_RATE.
            this.player = null;
            
            for (int i = 0; i < 3; i++)
            {
                voice[i] = new Voice(this, i);
            }
            
            // Connect oscillators for sync/ring mod
            voice[0].syncSource = voice[2];
            // Each voice takes sync and ring modulation from the previous voice in a ring: voice 0
            // from voice 2, voice 1 from voice 0 and voice 2 from voice 1.
            voice[0].ringModSource = voice[2];
            voice[1].syncSource = voice[0];
            voice[1].ringModSource = voice[0];
            voice[2].syncSource = voice[1];
            voice[2].ringModSource = voice[1];

            // Get sample rate from player if available
            if (player != null)
                sampleRate = player.getSampleRate();
            else
                sampleRate = SAMPLE_RATE;
            
            // CLOCK/SAMPLE_RATE in 16.16 fixed-point.
            cyclesPerSampleFixed = ((long)clockSpeed << FIXED_POINT_BITS) / sampleRate;
            
            // Computes the external filter coefficients from sampleRate, which must already be
            // set; reset() clears only that filter's state, not these coefficients.
            initExternalFilter();

            reset();
        }

        public override SoundPlayer getSoundPlayer()
        {
            return player;
        }

        /// <summary>
        /// Recomputes the cycles-per-sample ratio, the external filter and the state-variable
        /// coefficients, because filterW0 depends on clockSpeed. The ratio is left unchanged if
        /// sampleRate is not positive.
        /// </summary>
        public virtual void setClockSpeed(int speed)
        {
            this.clockSpeed = speed;
            if (sampleRate > 0)
            {
                cyclesPerSampleFixed = ((long)clockSpeed << FIXED_POINT_BITS) / sampleRate;
            }
            initExternalFilter();
            updateFilter();
        }
        
        /// <summary>
        /// Switches the cutoff curve and resonance scale at once; the floating-waveform fade times
        /// read is8580 the next time they start.
        /// </summary>
        public virtual void setModel8580(bool is8580)
        {
            this.is8580 = is8580;
            updateFilter();
        }
        
        public virtual bool isModel8580()
        {
            return is8580;
        }
        
        public virtual bool isDigiDetected()
        {
            return digiDetected;
        }
        
        /// <summary>
        /// Zeroes registers, voices, both filters, volume, timing, output, DC, bus and digi state,
        /// then recomputes coefficients for cutoff 0. The clock speed, sample rate, model and pot
        /// values are kept.
        /// </summary>
        public override void reset()
        {
            // Reset registers
            for (int i = 0; i < regs.Length; i++)
            {
                regs[i] = 0;
            }
            
            // Reset voices
            foreach (Voice v in voice)
            {
                v.reset();
            }
            
            // Reset filter
            filterCutoff = 0;
            filterResonance = 0;
            filterVoiceMask = 0;
            filterExternal = false;
            filterMode = 0;
            filterVlp = 0.0;
            filterVbp = 0.0;
            filterVhp = 0.0;
            filterW0 = 0.0;
            filterQ = 1.0;
            
            // Reset external filter state
            extFilterVlp = 0;
            extFilterVhp = 0;
            
            // Reset volume
            volume = 0;
            
            // Reset cycle counter
            cycleAccumulator = 0;
            lastOutput = 0;
            
            // Reset output accumulator
            outputAccumulator = 0;
            outputSampleCount = 0;
            
            // Reset DC filter
            dcOffset = 0;
            dcFilterState = 0;
            
            // Reset data bus
            busValue = 0;
            busValueDecayCycles = 0;
            
            // Reset digi detection
            digiDetected = false;
            digiSample = 0;
            digiArea = 0;
            digiMixerArea = 0;
            digiAreaCycles = 0;
            lastVolWrite = 0;
            volWriteCount = 0;
            volWriteCycleWindow = 0;
            cyclesSinceVolWrite = 0;

            updateFilter();
        }

        /// <summary>
        /// Stores the byte and refreshes the bus value, then dispatches: addresses below FC_LO are
        /// voice registers, and the rest update filter or volume state. Addresses 0x19 to 0x1f have
        /// no case, so writes there only change regs and the bus value.
        /// </summary>
        public override void writePort(int address, int value)
        {
            // Masking mirrors the 32-register space, e.g. address 0x38 maps to 0x18.
            address &= 0x1f;
            value &= 0xff;
            
            regs[address] = value;
            busValue = value;
            busValueDecayCycles = BUS_VALUE_DECAY_CYCLES;
            
            // Voice registers
            if (address < FC_LO)
            {
                // Seven registers per voice, e.g. 0x0B gives voice 11 / 7 = 1 and register 11 % 7
                // = 4, the control register of the second voice.
                int voiceNum = address / 7;
                int reg = address % 7;
                Voice v = voice[voiceNum];
                
                switch (reg)
                {
                    case 0: // Frequency lo
                        // Frequency is a 16-bit value assembled from two writes, which may come in
                        // either order.
                        v.frequency = (v.frequency & 0xff00) | value;
                        break;
                    case 1: // Frequency hi
                        v.frequency = (v.frequency & 0x00ff) | (value << 8);
                        break;
                    case 2: // Pulse width lo
                        v.pulseWidth = (v.pulseWidth & 0xf00) | value;
                        break;
                    case 3: // Pulse width hi
                        // Only the low nibble of the high byte is kept, so the pulse width stays
                        // 12 bits (0..4095), matching the phase it is compared with.
                        v.pulseWidth = (v.pulseWidth & 0x0ff) | ((value & 0x0f) << 8);
                        break;
                    case 4: // Control
                        v.setControl(value);
                        break;
                    case 5: // Attack/Decay
                        v.setAttackDecay(value);
                        break;
                    case 6: // Sustain/Release
                        v.setSustainRelease(value);
                        break;
                }
            }
            // Filter registers
            else
            {
                switch (address)
                {
                    case FC_LO:
                        // Cutoff is 11 bits: FC_LO supplies bits 0..2 and FC_HI bits 3..10, giving
                        // 0..2047. A write to either half triggers a coefficient update.
                        filterCutoff = (filterCutoff & 0x7f8) | (value & 0x07);
                        updateFilter();
                        break;
                    case FC_HI:
                        filterCutoff = (filterCutoff & 0x007) | (value << 3);
                        updateFilter();
                        break;
                    case RES_FILT:
                        filterResonance = (value >> 4) & 0x0f;
                        filterVoiceMask = value & 0x07;
                        filterExternal = (value & 0x08) != 0;
                        updateFilter();
                        break;
                    case MODE_VOL:
                        // The upper four bits select filter modes and voice-3 mute; the lower four
                        // bits are the volume.
                        filterMode = value & 0xf0;
                        int newVol = value & 0x0f;
                        // Detection must run before volume changes, because it compares newVol
                        // with the previous write.
                        detectDigi(newVol);
                        volume = newVol;
                        break;
                }
            }
        }
        
        /// <summary>
        /// A write that differs from the last volume counts only if it comes within
        /// DIGI_DETECT_WINDOW cycles of the previous write; otherwise the count restarts. Example:
        /// after a 200-cycle gap, a changed value sets the count to 1. Five more changed writes,
        /// each under 200 cycles apart, bring it to 6 and set digiDetected. Writes of an unchanged
        /// value keep the window open without counting.
        /// </summary>
        protected virtual void detectDigi(int newVol)
        {
            cyclesSinceVolWrite = 0;
            if (volWriteCycleWindow > 0)
            {
                if (newVol != lastVolWrite)
                {
                    volWriteCount++;
                    if (volWriteCount >= DIGI_DETECT_THRESHOLD && !digiDetected)
                    {
                        digiDetected = true;
                    }
                }
            }
            else
            {
                volWriteCount = (newVol != lastVolWrite) ? 1 : 0;
            }
            volWriteCycleWindow = DIGI_DETECT_WINDOW;
            
            if (digiDetected)
            {
                // Centres the nibble around 8 and scales it: 15 gives 28672 and 0 gives -32768.
                digiSample = (newVol - 8) * 4096;
            }
            lastVolWrite = newVol;
        }

        /// <summary>
        /// Only POTX, POTY, OSC3 and ENV3 return live values. Any other address returns the last
        /// written byte while the bus decay counter is running, and 0 after that.
        /// </summary>
        public override int readPort(int address)
        {
            address &= 0x1f;
            
            switch (address)
            {
                case POTX:
                    return potX;
                case POTY:
                    return potY;
                case OSC3:
                    // OSC3 exposes the top 8 bits of voice 3's 12-bit waveform output, e.g. 4095
                    // reads as 0xff.
                    return (voice[2].waveformOutput >> 4) & 0xff;
                case ENV3:
                    return voice[2].envelope;
                default:
                    return busValueDecayCycles > 0 ? busValue : 0;
            }
        }

        /// <summary>
        /// Maps the 11-bit cutoff to a frequency in Hz for the selected model, converts it to a
        /// per-cycle coefficient, and turns resonance into the damping factor used by applyFilter.
        /// </summary>
        protected virtual void updateFilter()
        {
            double cutoff;
            
            // Calculate cutoff frequency
            if (is8580)
            {
                // On the 8580 the curve is linear, from 30 Hz at 0 to 30 + 2047 * 5.8 ≈ 11903 Hz
                // at 2047.
                cutoff = 30.0 + (filterCutoff * 5.8);
            }
            else
            {
                // On the 6581 the curve has two linear segments meeting at 1024, e.g. 1023 gives
                // 726.5 Hz, 1024 gives 727 Hz and 2047 gives 727 + 1023 * 6 = 6865 Hz.
                if (filterCutoff < 1024)
                {
                    cutoff = 215.0 + filterCutoff * 0.5;
                }
                else
                {
                    cutoff = 727.0 + (filterCutoff - 1024) * 6.0;
                }
            }
            
            // Keeps the cutoff between 1 Hz and 48% of the clock rate before the conversion.
            double maxCutoff = clockSpeed * 0.48;
            if (cutoff < 1) cutoff = 1;
            if (cutoff > maxCutoff) cutoff = maxCutoff;
            
            // Example: 6865 Hz at the PAL clock gives 2π * 6865 / 985248 ≈ 0.0438.
            filterW0 = 2.0 * System.Math.PI * cutoff / clockSpeed;
            
            // Sanity clamp
            if (filterW0 > 0.45) filterW0 = 0.45;
            
            // Q calculation
            if (is8580)
            {
                // Resonance rises more gently on the 8580: at nibble 15 it reaches 0.707 + 0.825 =
                // 1.532, against 0.707 + 1.35 = 2.057 on the 6581.
                filterQ = 0.707 + (filterResonance * 0.055);
            }
            else
            {
                filterQ = 0.707 + (filterResonance * 0.09);
            }
            // Stored as damping, e.g. resonance 0 gives 1 / 0.707 ≈ 1.414, and resonance 15 on the
            // 6581 gives about 0.486.
            filterQ = 1.0 / filterQ;
        }
        
        /// <summary>
        /// One chip clock: the voices step first, then the bus and digi timers, then the digi area
        /// accumulators, and finally the fixed-point counter decides whether a sample is generated.
        /// </summary>
        public override void cycle()
        {
            // Clock voices first
            foreach (Voice v in voice)
            {
                // Voices are stepped in index order. Voices 1 and 2 therefore see their source's
                // bit-23 edge from this cycle, while voice 0 sees voice 2's edge one cycle later.
                v.clock();
            }
            
            // Decay data bus
            if (busValueDecayCycles > 0) busValueDecayCycles--;
            
            // Digi detection timeout and window
            if (volWriteCycleWindow > 0) volWriteCycleWindow--;
            // The timeout ends digi mode and clears the write count, so detection has to build up
            // again from scratch.
            if (digiDetected)
            {
                cyclesSinceVolWrite++;
                if (cyclesSinceVolWrite > DIGI_TIMEOUT_CYCLES)
                {
                    digiDetected = false;
                    digiSample = 0;
                    volWriteCount = 0;
                }
            }
            
            // Digi area accumulation
            digiArea += (volume - 8);
            // digiArea grows by volume - 8 every cycle in every mode. While a digi path is active,
            // mixVoices(true) also steps the state-variable filter once per cycle, although its
            // result is used only outside the DAC case.
            if (digiDetected || uses6581ConstantInputDac())
            {
                double mixed = mixVoices(true);
                if (uses6581ConstantInputDac())
                {
                    // Adds the table level minus the (volume - 8) * 2048 term that generateSample
                    // later adds back from digiArea, so their sum averages to the table level
                    // alone.
                    digiMixerArea += SID6581DigiDac.output(regs[MODE_VOL], voice[0].envelope, voice[1].envelope, voice[2].envelope)
                                     - (volume - 8) * 2048;
                }
                else
                {
                    // Voice output is scaled by volume / 15 and then by 0.3 before it is averaged
                    // into the digi sample.
                    digiMixerArea += (long)(mixed * volume / 15.0 * 0.3);
                }
            }
            digiAreaCycles++;
            
            cycleAccumulator += FIXED_POINT_ONE;
            if (cycleAccumulator >= cyclesPerSampleFixed)
            {
                cycleAccumulator -= cyclesPerSampleFixed;
                generateSample();
            }
        }
        
        /// <summary>
        /// Clock the SID for the given number of cycles.
        /// Player should call this for each cycle of emulated time.
        /// </summary>
        public virtual void clock(int cycles)
        {
            // A zero or negative count does nothing.
            for (int i = 0; i < cycles; i++)
            {
                cycle();
            }
        }
        
        /// <summary>
        /// True when the 6581 is set up as a constant-input DAC: all voices held in test mode
        /// with pulse waveform at full output, voices 1 and 2 routed through a fully open filter.
        /// </summary>
        protected virtual bool uses6581ConstantInputDac()
        {
            // Rejects the 8580 and any filter setup other than cutoff 2047, no resonance, voices 1
            // and 2 filtered, and voice 3 and the external input unfiltered.
            if (is8580 || filterCutoff != 2047 || filterResonance != 0 || filterVoiceMask != 3 || filterExternal)
                return false;

            foreach (Voice v in voice)
            {
                // Waveform 4 is pulse alone; with test set, generateWaveform returns 4095 for it,
                // which the last check requires.
                if (!v.test || v.waveform != 4 || v.waveformOutput != 4095)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Scales each voice, sums the routed voices into the filter input and the rest directly,
        /// then adds the filter output to the direct sum. With singleCycle the filter steps once,
        /// as cycle() does every cycle; otherwise the multi-step overload of applyFilter runs.
        /// </summary>
        protected virtual double mixVoices(bool singleCycle)
        {
            int v1Out = (int)(voice[0].getOutput() * outputGainA);
            int v2Out = (int)(voice[1].getOutput() * outputGainB);
            int v3Out = (int)(voice[2].getOutput() * outputGainC);

            double filtered = 0;
            int unfiltered = 0;

            if ((filterVoiceMask & 0x01) != 0)
                filtered += v1Out;
            else
                unfiltered += v1Out;

            if ((filterVoiceMask & 0x02) != 0)
                filtered += v2Out;
            else
                unfiltered += v2Out;

            // Voice 3 is dropped only when the 3OFF bit is set and voice 3 is not routed through
            // the filter; a filtered voice 3 still passes.
            if (!((filterMode & FILT_3OFF) != 0 && (filterVoiceMask & 0x04) == 0))
            {
                if ((filterVoiceMask & 0x04) != 0)
                    filtered += v3Out;
                else
                    unfiltered += v3Out;
            }

            double filterOutput = singleCycle ? applyFilter(filtered, 1)
                                              : applyFilter(filtered);
            return filterOutput + unfiltered;
        }
        
        /// <summary>
        /// Produces one value per sample period into outputAccumulator, using either the
        /// area-averaging digi path or normal synthesis. Either way it clears the digi accumulators
        /// so that each period starts fresh.
        /// </summary>
        protected virtual void generateSample()
        {
            double sample;
            int outputByte;
            
            if (digiDetected || uses6581ConstantInputDac())
            {
                // SAP digi: integrate the waveform over the sample period (area under waveform).
                double mixerAvg = digiAreaCycles > 0 ? (double)digiMixerArea / digiAreaCycles : 0.0;
                // Averages over the cycles seen since the last sample; with no cycles it falls
                // back to the current volume offset. Example: volume 15 held for the whole period
                // gives 7 * 2048 = 14336 before mixerAvg is added.
                double digiAvg = digiAreaCycles > 0 ? (double)digiArea / digiAreaCycles : (volume - 8);

                // Volume already enters through digiAvg, so this path is not scaled by volume
                // again.
                sample = digiAvg * 2048.0 + mixerAvg;
                
                // Apply external filter
                sample = applyExternalFilter(sample);
                
                outputByte = (int)sample;
            }
            else
            {
                // Normal synthesis
                double mixed = mixVoices(false);
                
                // Apply external filter
                sample = applyExternalFilter(mixed);
                
                // Apply volume
                sample = sample * volume / 15.0;
                
                // Here volume scaling comes after the external filter, so volume 0 silences the
                // output while the filter state keeps moving.
                outputByte = (int)sample;
            }
            
            // Accumulate for averaging over sample period
            outputAccumulator += outputByte;
            outputSampleCount++;
            
            // Store last output
            lastOutput = outputByte;
            
            // Reset digi accumulators every sample
            digiArea = 0;
            // Clearing here makes digiArea and digiMixerArea always cover exactly the cycles since
            // the previous sample.
            digiMixerArea = 0;
            digiAreaCycles = 0;
        }
        
        /// <summary>
        /// Steps the filter CYCLES_PER_SAMPLE times (22 iterations) for one input value.
        /// </summary>
        protected virtual double applyFilter(double input)
        {
            return applyFilter(input, CYCLES_PER_SAMPLE);
        }
        
        /// <summary>
        /// Each step derives high-pass from the input, the low-pass state and the damped band-pass,
        /// then integrates band-pass and low-pass by filterW0. The selected outputs are summed
        /// after the last step, so with no mode bit set it returns 0 and filtered voices go silent.
        /// </summary>
        protected virtual double applyFilter(double input, int cycles)
        {
            // State variable filter
            for (int i = 0; i < cycles; i++)
            {
                // Order matters: band-pass uses this step's high-pass, and low-pass uses the
                // updated band-pass.
                filterVhp = input - filterVlp - filterQ * filterVbp;
                filterVbp += filterW0 * filterVhp;
                filterVlp += filterW0 * filterVbp;
            }
            
            // Output based on filter mode
            double output = 0;
            if ((filterMode & FILT_LP) != 0)
                output += filterVlp;
            if ((filterMode & FILT_BP) != 0)
                output += filterVbp;
            if ((filterMode & FILT_HP) != 0)
                output += filterVhp;
                
            return output;
        }
        
        /// <summary>
        /// Converts the corner frequencies to per-sample coefficients and clamps them. Example at
        /// 44100 Hz: high-pass 2π * 16 / 44100 ≈ 0.00228, and low-pass 2π * 18000 / 44100 ≈ 2.565,
        /// which clamps to 0.95.
        /// </summary>
        protected virtual void initExternalFilter()
        {
            // External output filter: 16Hz high-pass, 18kHz low-pass.
            if (sampleRate <= 0)
                sampleRate = SAMPLE_RATE;
            
            double highPassHz = 16.0;
            extFilterW0hp = 2.0 * System.Math.PI * highPassHz / sampleRate;
            double lowPassHz = 18000.0;
            extFilterW0lp = 2.0 * System.Math.PI * lowPassHz / sampleRate;
            
            extFilterW0hp = System.Math.Max(0.0005, System.Math.Min(0.05, extFilterW0hp));
            extFilterW0lp = System.Math.Max(0.1, System.Math.Min(0.95, extFilterW0lp));
        }
        
        /// <summary>
        /// A one-pole low-pass followed by a high-pass formed as the low-pass minus a slowly
        /// tracking copy, so a constant input eventually yields 0.
        /// </summary>
        protected virtual double applyExternalFilter(double input)
        {
            // Filtering: lowpass first, then highpass.
            extFilterVlp += extFilterW0lp * (input - extFilterVlp);
            
            double vhp = extFilterVlp - extFilterVhp;
            extFilterVhp += extFilterW0hp * vhp;
            
            return vhp;
        }
        
        /// <summary>
        /// Write audio sample to output.
        /// Averages all SID cycles within the current sample period.
        /// </summary>
        public virtual void writeAudio()
        {
            // The caller invokes it at its own pace. It takes the average of the samples produced
            // since its previous call, or repeats the last sample when none were produced. Nothing
            // is consumed while player is null.
            if (player == null)
                return;
                
            int output;
            if (outputSampleCount > 0)
            {
                // Integer division truncates toward zero, e.g. a total of -7 over 2 samples gives
                // -3.
                output = (int)(outputAccumulator / outputSampleCount);
                outputAccumulator = 0;
                outputSampleCount = 0;
            }
            else
            {
                output = lastOutput;
            }
            
            // DC removal
            dcFilterState += (output - dcFilterState) >> 8;
            // Example: a steady 1000 first moves the estimate by 1000 >> 8 = 3, giving an output
            // of 997. The estimate creeps toward 1000, so the output decays toward 0.
            output -= dcFilterState;
            
            player.writeMono(toAudioByte(output));
        }

        /// <summary>
        /// Converts a signed sample to an unsigned byte centred on 128 by an arithmetic shift of 10
        /// and a clamp to 0..255. In the DAC case the sample is tripled instead of soft-clipped.
        /// Example: 32767 gives 31 + 128 = 159, and -32767 gives -32 + 128 = 96.
        /// </summary>
        protected virtual int toAudioByte(int sample)
        {
            long scaled = uses6581ConstantInputDac() ? sample * 3L : softClip(sample);
            long value = (scaled >> 10) + 128;
            if (value < 0) value = 0;
            if (value > 255) value = 255;
            return (int)value;
        }

        /// <summary>
        /// Leaves values within ±28000 untouched and compresses anything beyond to a quarter of the
        /// excess, capped at ±32767. Example: 30000 becomes 28000 + 500 = 28500, while 48000 gives
        /// 33000 and is capped.
        /// </summary>
        protected virtual int softClip(int sample)
        {
            int shoulder = 28000;
            int limit = 32767;
            if (sample > shoulder)
            {
                sample = shoulder + ((sample - shoulder) >> 2);
                if (sample > limit) sample = limit;
            }
            else if (sample < -shoulder)
            {
                sample = -shoulder + ((sample + shoulder) >> 2);
                if (sample < -limit) sample = -limit;
            }
            return sample;
        }
        
        #region Register access
        
        /// <summary>
        /// Set potentiometer X value.
        /// </summary>
        public virtual void setPotX(int value)
        {
            potX = value & 0xff;
        }
        
        /// <summary>
        /// Set potentiometer Y value.
        /// </summary>
        public virtual void setPotY(int value)
        {
            potY = value & 0xff;
        }
        
        /// <summary>
        /// Get the last written register value.
        /// </summary>
        public virtual int getRegister(int reg)
        {
            // Returns the raw stored byte for any register, including write-only ones, unlike
            // readPort.
            return regs[reg & 0x1f];
        }
        
        #endregion
        
        #region Debug
        
        /// <summary>
        /// Get debug info about a voice.
        /// </summary>
        public virtual string getVoiceState(int voiceNum)
        {
            Voice v = voice[voiceNum];
            // voiceNum must be 0, 1 or 2 to index the voice array.
            return JFormat.Format("V%d: freq=%04X pw=%03X acc=%06X wave=%X env=%02X(%s) gate=%b",
                voiceNum,
                v.frequency,
                v.pulseWidth,
                v.accumulator,
                v.waveform,
                v.envelope,
                v.getEnvelopeStateName(),
                v.gate);
        }
        
        /// <summary>
        /// Get debug info about the filter.
        /// </summary>
        public virtual string getFilterState()
        {
            // Reports the raw 11-bit cutoff and the current integrator states, not derived
            // frequencies.
            return JFormat.Format("Filter: cutoff=%04X res=%X mode=%02X voices=%X vlp=%.1f vbp=%.1f vhp=%.1f",
                filterCutoff,
                filterResonance,
                filterMode,
                filterVoiceMask,
                filterVlp, filterVbp, filterVhp);
        }

        /// <summary>
        /// Get debug info about digi detection.
        /// </summary>
        public virtual string getDigiState()
        {
            return JFormat.Format("Digi: detected=%b sample=%d lastVol=%d writeCount=%d window=%d",
                digiDetected,
                digiSample,
                lastVolWrite,
                volWriteCount,
                volWriteCycleWindow);
        }
        
        #endregion
        
        /// <summary>
        /// Inner class representing a single SID voice/oscillator.
        /// </summary>
        protected internal class Voice
        {
            /// <summary>
            /// Envelope stage codes held in envelopeState; getEnvelopeStateName maps them to short
            /// labels.
            /// </summary>
            private const int ENV_ATTACK = 0;
            private const int ENV_DECAY_SUSTAIN = 1;
            private const int ENV_RELEASE = 2;
            
            /// <summary>
            /// Back-reference read only for the chip model when timing the floating-output fade.
            /// </summary>
            internal SID owner;
            internal int num;
            
            // Oscillator
            internal int frequency;
            internal int pulseWidth;
            internal int accumulator;
            internal int prevAccumulator;
            /// <summary>
            /// 23-bit noise LFSR; generateNoise reads eight of its bits.
            /// </summary>
            internal int shiftRegister;
            
            // Waveform output (12 bits)
            internal int waveformOutput;
            /// <summary>
            /// Cycles until the held output of waveform 0 next loses bits; zero means no fade is
            /// pending.
            /// </summary>
            internal int floatingOutputCycles; // waveform-0 fade counter

            // Control register
            internal bool gate;
            internal bool sync;
            internal bool ringMod;
            internal bool test;
            internal int waveform;
            
            // Envelope
            internal int attack;
            internal int decay;
            internal int sustain;
            internal int release;
            internal int envelope;
            internal int envelopeState;
            internal int rateCounter;
            internal int ratePeriod;
            internal int exponentialCounter;
            internal int exponentialPeriod;
            internal bool holdZero;
            /// <summary>
            /// While positive, clockEnvelope only counts it down and the envelope stays frozen.
            /// </summary>
            internal int adsrBugCycles;
            
            // Cross-voice connections
            internal Voice syncSource;
            internal Voice ringModSource;
            
            public Voice(SID owner, int num)
            {
                this.owner = owner;
                this.num = num;
                reset();
            }
            
            /// <summary>
            /// Leaves the voice in release with envelope 0 and holdZero set, so it stays silent
            /// until a gate rising edge.
            /// </summary>
            public virtual void reset()
            {
                frequency = 0;
                pulseWidth = 0;
                accumulator = 0;
                prevAccumulator = 0;
                // Noise LFSR seed after reset; test mode loads all ones instead.
                shiftRegister = 0x7ffff8;
                waveformOutput = 0;
                floatingOutputCycles = 0;
                
                gate = false;
                sync = false;
                ringMod = false;
                test = false;
                waveform = 0;
                
                attack = 0;
                decay = 0;
                sustain = 0;
                release = 0;
                
                envelope = 0;
                envelopeState = ENV_RELEASE;
                rateCounter = 0;
                ratePeriod = RATE_COUNTER_PERIOD[release];
                exponentialCounter = 0;
                exponentialPeriod = 1;
                holdZero = true;
                adsrBugCycles = 0;
            }
            
            /// <summary>
            /// Decodes the control byte. It starts the floating fade when the waveform drops to 0
            /// and resets the oscillator under test. It acts on gate edges only: a rising edge
            /// starts attack, a falling edge starts release, and rewriting the same gate leaves the
            /// envelope alone.
            /// </summary>
            public virtual void setControl(int value)
            {
                bool oldGate = gate;
                int oldWaveform = waveform;
                
                gate = (value & CTRL_GATE) != 0;
                sync = (value & CTRL_SYNC) != 0;
                ringMod = (value & CTRL_RING_MOD) != 0;
                test = (value & CTRL_TEST) != 0;
                waveform = (value >> 4) & 0x0f;

                // The held output stays intact for this many cycles before the first bit-clearing
                // step in generateWaveform.
                if (waveform == 0 && oldWaveform != 0)
                    floatingOutputCycles = owner.is8580 ? 4400000 : 182000;
                
                // While test stays set, clock() does not advance the accumulator, so it holds at
                // 0.
                if (test)
                {
                    // Test bit causes reset of oscillator
                    accumulator = 0;
                    shiftRegister = 0x7fffff;
                }

                // Envelope gate transition
                if (!oldGate && gate)
                {
                    // Attack
                    envelopeState = ENV_ATTACK;
                    // Attack restarts from the current envelope level, not from zero; only the
                    // rate counter and period are reset.
                    rateCounter = 0;
                    ratePeriod = RATE_COUNTER_PERIOD[attack];
                    holdZero = false;
                }
                else if (oldGate && !gate)
                {
                    // Release
                    envelopeState = ENV_RELEASE;
                    // Release likewise starts from whatever level the envelope has reached.
                    rateCounter = 0;
                    ratePeriod = RATE_COUNTER_PERIOD[release];
                }
            }
            
            /// <summary>
            /// New rates apply at once to the running stage. If the rate counter already exceeds a
            /// shorter new period, the next clock triggers a step.
            /// </summary>
            public virtual void setAttackDecay(int value)
            {
                attack = (value >> 4) & 0x0f;
                decay = value & 0x0f;
                
                // Update period if in attack/decay state
                if (envelopeState == ENV_ATTACK)
                {
                    ratePeriod = RATE_COUNTER_PERIOD[attack];
                }
                else if (envelopeState == ENV_DECAY_SUSTAIN)
                {
                    ratePeriod = RATE_COUNTER_PERIOD[decay];
                }
            }
            
            /// <summary>
            /// Sustain is read on each decay step, so a new sustain level takes effect at once; the
            /// release period changes only while release is running.
            /// </summary>
            public virtual void setSustainRelease(int value)
            {
                sustain = (value >> 4) & 0x0f;
                release = value & 0x0f;
                
                // Update period if in release state
                if (envelopeState == ENV_RELEASE)
                {
                    ratePeriod = RATE_COUNTER_PERIOD[release];
                }
            }
            
            /// <summary>
            /// Per-cycle step: advance the phase unless test is set, then apply hard sync and clock
            /// the noise LFSR on a rising edge of accumulator bit 19. After that it steps the
            /// envelope and recomputes waveformOutput.
            /// </summary>
            public virtual void clock()
            {
                // Save previous accumulator for sync detection
                prevAccumulator = accumulator;

                if (!test)
                {
                    // Advance the 24-bit oscillator before sync and before deciding whether
                    // noise clocking happens this cycle.
                    accumulator = (accumulator + frequency) & 0xffffff;

                    // Sync: if synced to the other oscillator, reset this one to zero
                    // whenever the source oscillator's bit 23 has just transitioned 0->1.
                    if (sync && syncSource != null)
                    {
                        bool sourceBit23Old = (syncSource.prevAccumulator & 0x800000) != 0;
                        bool sourceBit23New = (syncSource.accumulator & 0x800000) != 0;
                        if (!sourceBit23Old && sourceBit23New)
                            accumulator = 0;
                    }

                    // Detect rising edge of bit 19 to clock the noise generator
                    bool prevBit19 = (prevAccumulator & 0x080000) != 0;
                    // A sync reset lands before this test, so it compares against 0 and never
                    // counts as an edge. Example: going from 0x07FFF0 to 0x080010 sets bit 19 and
                    // clocks the noise once.
                    bool curBit19 = (accumulator & 0x080000) != 0;
                    if (!prevBit19 && curBit19)
                        clockNoise();
                }
                
                // Clock envelope
                clockEnvelope();
                
                // Generate waveform
                waveformOutput = generateWaveform();
            }
            
            protected virtual void clockNoise()
            {
                // LFSR for noise waveform
                int feedback = ((shiftRegister >> 22) ^ (shiftRegister >> 17)) & 1;
                // Shifts left, feeds bit 22 XOR bit 17 into bit 0, and keeps 23 bits.
                shiftRegister = ((shiftRegister << 1) | feedback) & 0x7fffff;
            }
            
            /// <summary>
            /// The rate counter divides the clock by the stage's period; outside attack, an
            /// exponential counter divides further by 1 to 30 depending on the level. Example:
            /// attack nibble 0 steps every 9 cycles, so rising from 0 to 0xff takes 255 * 9 = 2295
            /// cycles.
            /// </summary>
            protected virtual void clockEnvelope()
            {
                if (adsrBugCycles > 0)
                {
                    adsrBugCycles--;
                    return;
                }

                // Rate counter
                if (++rateCounter < ratePeriod)
                    return;
                
                rateCounter = 0;
                
                // Exponential counter (not used during attack)
                if (envelopeState != ENV_ATTACK)
                {
                    if (++exponentialCounter < exponentialPeriod)
                        return;
                    exponentialCounter = 0;
                    // The period is chosen from the level before this step's decrement, so
                    // crossing a threshold takes effect from the next step.
                    updateExponentialPeriod();
                }
                
                switch (envelopeState)
                {
                    case ENV_ATTACK:
                        if (envelope < 0xff)
                        {
                            envelope++;
                            // On reaching 0xff the envelope moves straight to decay at the decay
                            // rate. The exponential period is not refreshed here, so the first
                            // decay step uses whatever period was last set.
                            if (envelope == 0xff)
                            {
                                envelopeState = ENV_DECAY_SUSTAIN;
                                ratePeriod = RATE_COUNTER_PERIOD[decay];
                            }
                        }
                        break;
                        
                    case ENV_DECAY_SUSTAIN:
                        // Decay stops at the sustain level and holds there while the gate stays
                        // on; raising the sustain level does not push the envelope back up.
                        if (!holdZero)
                        {
                            int sustainLevel = SUSTAIN_LEVEL[sustain];
                            if (envelope > sustainLevel)
                                envelope--;
                        }
                        break;
                        
                    case ENV_RELEASE:
                        // Release counts down to 0, then sets holdZero so that later ticks change
                        // nothing until a new attack clears it.
                        if (!holdZero)
                        {
                            if (envelope > 0)
                            {
                                envelope--;
                            }
                            else
                            {
                                // Reached zero - stay there until next attack
                                holdZero = true;
                            }
                        }
                        break;
                }
            }
            
            /// <summary>
            /// Example: envelope 0x40 gives period 2, so one step happens every 2 rate periods;
            /// below 0x06 each step takes 30.
            /// </summary>
            protected virtual void updateExponentialPeriod()
            {
                // Exponential counter period depends on envelope level
                if (envelope >= 0x5d)
                    exponentialPeriod = 1;
                else if (envelope >= 0x36)
                    exponentialPeriod = 2;
                else if (envelope >= 0x1a)
                    exponentialPeriod = 4;
                else if (envelope >= 0x0e)
                    exponentialPeriod = 8;
                else if (envelope >= 0x06)
                    exponentialPeriod = 16;
                else
                    exponentialPeriod = 30;
            }
            
            /// <summary>
            /// Returns a 12-bit value chosen by the waveform nibble: 1 triangle, 2 sawtooth, 4
            /// pulse and 8 noise. The mixes 3, 5, 6 and 7 come from the combined tables.
            /// </summary>
            protected virtual int generateWaveform()
            {
                // waveform == 0 means "No waveform" — keep last output and let it fade
                // bit by bit once the floating-output counter runs out.
                if (waveform == 0)
                {
                    if (floatingOutputCycles > 0)
                    {
                        if (--floatingOutputCycles == 0)
                        {
                            // Each expiry clears every set bit whose next higher bit is clear. A
                            // run of ones therefore shrinks by one bit per round: 0xFFF goes to
                            // 0x7FF, then 0x3FF, and reaches 0 after 12 rounds, while 0xA00 clears
                            // at once.
                            waveformOutput &= (waveformOutput >> 1);
                            if (waveformOutput != 0)
                                floatingOutputCycles = owner.is8580 ? 50000 : 1500;
                        }
                    }
                    return waveformOutput;
                }

                int phase = (accumulator >> 12) & 4095; // top 12 bits of 24-bit accumulator

                if ((waveform & 8) != 0)
                {
                    if ((waveform & 7) != 0)
                    {
                        // Combined noise+pulse/sawtooth/triangle: forced to 0 on hardware
                        return 0;
                    }
                    return generateNoise();
                }

                // Pulse compares the phase with the 12-bit pulse width: low while the phase is
                // below it, high otherwise, and always high under test. Example: pulseWidth 2048
                // gives a 50% duty cycle.
                if (waveform == 1)
                    return generateTriangle(phase);
                else if (waveform == 2)
                    return phase;
                else if (waveform == 4)
                    return (!test && phase < pulseWidth) ? 0 : 4095;
                else if (waveform == 3)
                    return WAVE_SAW_TRI[phase];
                else if (waveform == 5)
                {
                    int triOut = generateTriangle(phase);
                    // The triangle value is halved to 0..2047 before indexing, so only the first
                    // half of the table is reached.
                    return (!test && phase < pulseWidth) ? 0 : WAVE_PULSE_TRI[triOut >> 1];
                }
                else if (waveform == 6)
                    return (!test && phase < pulseWidth) ? 0 : WAVE_PULSE_SAW[phase];
                else if (waveform == 7)
                    return (!test && phase < pulseWidth) ? 0 : WAVE_PULSE_SAW_TRI[phase];
                return 0;
            }
            
            protected virtual int generateTriangle(int phase)
            {
                // Triangle can use ring modulation (XORs with the source's 24-bit
                // accumulator MSB).
                bool msb = (accumulator & 0x800000) != 0;
                if (ringMod && ringModSource != null)
                {
                    bool sourceMSB = (ringModSource.accumulator & 0x800000) != 0;
                    msb ^= sourceMSB;
                }

                // Bits 11..22 of the accumulator are twice the phase modulo 4096. They are
                // inverted when the MSB is set, so the output climbs from 0 to 4095 over the first
                // half of the cycle and falls back over the second.
                int tmp = (accumulator >> 11) & 8191;
                if (msb)
                    return ~tmp & 4095;
                else
                    return tmp & 4095;
            }
            
            protected virtual int generateNoise()
            {
                // Noise waveform output from shift register
                // Shift register bits 22,20,16,13,11,7,4,2 -> output bits 11..4
                int output = ((shiftRegister & 0x400000) >> 11)
                           | ((shiftRegister & 0x100000) >> 10)
                           | ((shiftRegister & 0x010000) >> 7)
                           | ((shiftRegister & 0x002000) >> 5)
                           | ((shiftRegister & 0x000800) >> 4)
                           | ((shiftRegister & 0x000080) >> 1)
                           | ((shiftRegister & 0x000010) << 1)
                           | ((shiftRegister & 0x000004) << 2);

                // Keeps output bits 11..4 and copies bits 11..8 into bits 3..0, so all ones yield
                // 0xFFF and all zeros yield 0.
                output &= 0x0ff0;
                output |= (output >> 8) & 0x0f;
                return output & 4095;
            }
            
            /// <summary>
            /// Centres the 12-bit waveform on zero, scales it by the 8-bit envelope and divides by
            /// 16. The range is -32640 to 32624, and envelope 0 gives silence.
            /// </summary>
            public virtual int getOutput()
            {
                // 8-bit envelope scaling.
                return ((waveformOutput - 2048) * envelope) >> 4;
            }
            
            public virtual string getEnvelopeStateName()
            {
                switch (envelopeState)
                {
                    case ENV_ATTACK: return "ATK";
                    case ENV_DECAY_SUSTAIN: return "D/S";
                    case ENV_RELEASE: return "REL";
                    default: return "???";
                }
            }
        }
    }
}
