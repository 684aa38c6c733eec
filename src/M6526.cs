/*
 * Emulates the 6526 interface chip one clock cycle at a time, with a register file that the host
 * reaches through readPort and writePort, and cycle() called once per clock to advance the chip.
 * Each cycle() call first clears the underflow pulses and delivers any interrupt held back from
 * the previous cycle. It then steps timer A before timer B, so that B can count A's underflows in
 * the same cycle, and only afterwards applies control-register writes held from earlier. The
 * time-of-day clock runs separately from todTick or todCycle and keeps packed BCD fields in one
 * int. Every interrupt source goes through setInterrupt and icrData, and reaching the external
 * device depends on icrMask.
 */
using System;
namespace Sid2Cpc
{
	/// <summary>CIA emulation - 6526 version
	///
	/// This is the base class which is capable of emulating the 6526 chip in C64.
	/// Extensions required for 6526A or 8521 are described separately.
	/// </summary>
	public class M6526:Device
	{
		/// <summary>
		/// Indices into ports for getPort: 0 is port A and 1 is port B.
		/// </summary>
		public const int PORT_A = 0x0;
		public const int PORT_B = 0x1;
		
		/// <summary>
		/// Bit values in icrData and icrMask; bit 7 (INT_ANY) is set in icrData only once an
		/// interrupt has been signalled, and it is never stored in icrMask.
		/// </summary>
		public const int INT_TIMERA = 0x01;
		public const int INT_TIMERB = 0x02;
		public const int INT_ALARM = 0x04;
		public const int INT_SERIAL = 0x08;
		public const int INT_FLAG = 0x10;
		public const int INT_ANY = 0x80;
		
		/// <summary>
		/// Bits shared by CRA and CRB; CR_LOAD is a one-time strobe and is cleared before the value
		/// is stored.
		/// </summary>
		public const int CR_START = 0x01;
		public const int CR_PBON = 0x02;
		public const int CR_OUTMODE = 0x04;
		public const int CR_RUNMODE = 0x08;
		public const int CR_LOAD = 0x10;
		public const int CRA_INMODE = 0x20;
		public const int CRA_SPMODE = 0x40;
		public const int CRA_TODIN = 0x80;
		
		/// <summary>
		/// Two-bit input-mode field of CRB, selecting what timer B counts: clock cycles, CNT
		/// pulses, timer A underflows, or A underflows combined with CNT.
		/// </summary>
		public const int CRB_INMODE_MASK = 0x60;
		public const int CRB_INMODE_PHI2 = 0x00;
		public const int CRB_INMODE_CNT = 0x20;
		public const int CRB_INMODE_TA = 0x40;
		public const int CRB_INMODE_TACNT = 0x60;
		public const int CRB_ALARM = 0x80;

		/* helper constants */
		protected const int T_STOP = 0;
		/// <summary>
		/// Timer states stepped once per cycle by updateTimerA/updateTimerB and changed by
		/// processDelayedCRA/CRB; the LOAD states copy the latch into the counter on their next
		/// step.
		/// </summary>
		protected const int T_WAIT = 1;
		protected const int T_LOAD_STOP = 2;
		protected const int T_LOAD_COUNT = 3;
		protected const int T_LOAD_WAIT_COUNT = 4;
		protected const int T_COUNT = 5;
		protected const int T_COUNT_STOP = 6;

		/* Timer A */
		protected int timerA;
		/// <summary>
		/// Reload value, built from register writes 4/5 and copied into timerA on load, start or
		/// underflow.
		/// </summary>
		protected int latchA;
		protected int stateA;
		/// <summary>
		/// pendingCRA holds a CRA write until the end of the next cycle(); -1 means none, and any
		/// written byte is 0..255, so every non-negative value counts as pending.
		/// </summary>
		protected int cra, pendingCRA;
		protected bool flipflopA;
		protected bool underflowA;
		/// <summary>
		/// True when CRA bit 5 is clear, so the timer decrements every cycle; when false it moves
		/// only through pulseCountA.
		/// </summary>
		protected bool countCyclesA;

		/* Timer B */
		protected int timerB;
		protected int latchB;
		protected int stateB;
		protected int crb, pendingCRB;
		protected bool flipflopB;
		protected bool underflowB;
		protected bool countCyclesB;
		/// <summary>
		/// Set for the TA and TACNT input modes, where timer B advances only in cycles where
		/// underflowA is set.
		/// </summary>
		protected bool countUnderflowB;

		/* TOD timers */
		protected int tod;
		/// <summary>
		/// tod and alarm pack BCD fields into one int: hours in bits 24-28 with PM in bit 31,
		/// minutes in bits 16-22, seconds in bits 8-14 and tenths in bits 0-3.
		/// </summary>
		protected int alarm;
		/// <summary>
		/// Snapshot taken when the hours register is read; later reads return it until the tenths
		/// register is read, so the four fields stay consistent even if the clock ticks between
		/// reads.
		/// </summary>
		protected int todLatch;
		protected bool todLatched;
		/// <summary>
		/// Set by writing hours and cleared by writing tenths; reset leaves it true, so the clock
		/// does not run until tenths are written.
		/// </summary>
		protected bool todStopped;
		/// <summary>
		/// Prescaler shared by todTick, which counts up, and todCycle, which counts down.
		/// </summary>
		protected int todCounter;

		/* serial data shift register */
		protected int sdr;
		protected int serialBitCount;
		protected int serialBitsRemaining;  /* counts down from 8 as bits transfer */

		/* Interrupt Control Register */
		protected int icrData;
		/// <summary>
		/// Only bits 0-4 are ever set here, so the 0x80 bit of icrData never matches the mask.
		/// </summary>
		protected int icrMask;
		protected bool irqNext;  /* true if interrupt to be triggered next cycle */

		/*
		 * CIA does not really have a concept of device to interrupt.
		 * However, MOS 6526 based C64 has irq_to_cpu, and thus, we can
		 * use it generally to implement interrupts.
		 */
		protected Device interruptDevice;
		/// <summary>
		/// Passed to interruptDevice.setInterrupt/clearInterrupt so the device can tell which
		/// source is raising or releasing its line.
		/// </summary>
		protected int interruptMask;

		/// <summary>
		/// Number of cycle() calls since the last reset.
		/// </summary>
		protected long cycles;

		/* debug flag - enable via setDebugEnabled() */
		protected static bool debugEnabled = false;

		/* GrainTracker debug: track FLAG pin interrupts */
		protected static bool flagDebug = false;
		/// <summary>
		/// Count of FLAG interrupts, kept only while flagDebug is on.
		/// </summary>
		protected int flagInterruptCount = 0;

		/// <summary>
		/// Port A at index 0, port B at index 1; both start with mode 0.
		/// </summary>
		protected IOPort[] ports = new IOPort[]
			{new IOPort(0), new IOPort(0)};

		/// <summary>
		/// reset() sets every register to its power-on value, so a new instance is usable before
		/// any register write.
		/// </summary>
		public M6526():base("MOS 6526 CIA")
		{
			reset();
		}

		/// <summary>Get the I/O port over which peripheral interactions are done</summary>
		public virtual IOPort getPort(int port)
		{
			return ports[port];
		}

		/// <summary>
		/// Both timers start stopped with counter and latch at 0xffff, and no control-register
		/// write is pending.
		/// </summary>
		public override void reset()
		{
			ports[0].setPortMode(0);
			ports[1].setPortMode(0);

			timerA = latchA = 0xffff;
			stateA = T_STOP;
			cra = 0;
			pendingCRA = -1;  /* delayed write pending flag */
			flipflopA = false;
			underflowA = false;
			countCyclesA = true;

			timerB = latchB = 0xffff;
			stateB = T_STOP;
			crb = 0;
			pendingCRB = -1;  /* delayed write pending flag */
			flipflopB = false;
			underflowB = false;
			countCyclesB = true;
			countUnderflowB = false;
			
			tod = 0;
			alarm = 0;
			todLatch = 0;
			todLatched = false;
			todStopped = true;
			todCounter = 0;

			sdr = 0;
			serialBitCount = 0;
			serialBitsRemaining = 0;

			icrData = 0;
			icrMask = 0;
			irqNext = false;

			cycles = 0L;
			flagInterruptCount = 0;
		}

		public virtual void setInterruptDevice(Device device, int mask)
		{
			interruptDevice = device;
			interruptMask = mask;
		}
		
		/// <summary>Read back a value from CIA's register</summary>
		public override int readPort(int port)
		{
			// Only the low four bits pick the register, so the 16 registers repeat across any
			// wider address range.
			switch (port & 0xf)
			{
				case 0x0:
					// read port A
					return ports[0].read();

				case 0x1:
					// read port B
					return readPRB();

				case 0x2:
					// read DDRA
					return ports[0].getPortMode();

				case 0x3:
					// read DDRB
					return ports[1].getPortMode();

				case 0x4:
					// read Timer A lo
					return timerA & 0xff;

				case 0x5:
					// read Timer A hi
					return timerA >> 8 & 0xff;

				case 0x6:
					// read Timer B lo
					return timerB & 0xff;

				case 0x7:
					// read Timer B hi
					return timerB >> 8 & 0xff;

				case 0x8:
					// read tod10ths
					{
						// Reading tenths releases the latch that a hours read took, so the next
						// hours read takes a fresh snapshot.
						int val = getTODValue() & 0xf;
						todLatched = false;
						return val;
					}

				case 0x9:
					// read todsec
					return getTODValue() >> 8 & 0x7f;

				case 0xa:
					// read todmin
					return getTODValue() >> 16 & 0x7f;

				case 0xb:
					// read todhr
					if (!todLatched)
					{
						todLatch = tod;
						todLatched = true;
					}
					// 0x9f keeps the PM bit and the five hour bits.
					return todLatch >> 24 & 0x9f;

				case 0xc:
					// read SDR
					// This returns the CPU-written value (per VICE)
					return sdr;

				case 0xd:
					// read ICR
					return readICR();

				case 0xe:
					// read CRA
					return cra;

				case 0xf:
					// read CRB
					return crb;
			}

			return 0xff;
		}

		/// <summary>
		/// When CR_PBON is set in a control register, that timer drives one bit of port B over the
		/// port's own value: bit 6 for timer A, bit 7 for timer B. In toggle mode (CR_OUTMODE) the
		/// bit follows the flip-flop; otherwise it is high only during the cycle of an underflow,
		/// because cycle() clears underflowA/B before stepping the timers.
		/// </summary>
		protected virtual int readPRB()
		{
			int val = ports[1].read();
			if ((cra & CR_PBON) != 0)
			{
				val &= ~0x40;

				if ((cra & CR_OUTMODE) != 0)
				{
					if (flipflopA)
					{
						val |= 0x40;
					}
				}
				else
				{
					 if (underflowA)
					 {
					     val |= 0x40;
					 }
				}
			}

			if ((crb & CR_PBON) != 0)
			{
				val &= ~0x80;

				if ((crb & CR_OUTMODE) != 0)
				{
					if (flipflopB)
					{
						val |= 0x80;
					}
				}
				else
				{
					if (underflowB)
					{
						val |= 0x80;
					}
				}
			}
			return val;
		}

		protected virtual int getTODValue()
		{
			if (!todLatched)
				return tod;
			return todLatch;
		}

		/// <summary>
		/// Reading returns the flags as they stood, then clears all of them, including bit 7 and
		/// any interrupt queued for next cycle, and releases the device line; a second read right
		/// after returns 0.
		/// </summary>
		protected virtual int readICR()
		{
			int returnVal = icrData;
			icrData = 0;
			irqNext = false;
			
			if (interruptDevice != null)
			{
				interruptDevice.clearInterrupt(interruptMask);
			}

			if (debugEnabled)
			{
				System.Console.WriteLine("CIA: ICR read, returning $" + JFormat.Format("%02X", returnVal));
			}

			return returnVal;
		}
		
		/// <summary>Write a byte to CIA's registers</summary>
		public override void writePort(int port, int value)
		{
			// Only the low byte is used, whatever the caller passes.
			value &= 0xff;

			switch (port & 0xf)
			{
				case 0x0:
					// write port A
					ports[0].write(value);
					return;

				case 0x1:
					// write port B
					ports[1].write(value);
					return;

				case 0x2:
					// write DDRA
					ports[0].setPortMode(value);
					return;

				case 0x3:
					// write DDRB
					ports[1].setPortMode(value);
					return;

				// Timer writes go to the latch only; the running count changes at the next load or
				// underflow.
				case 0x4:
					// write Timer A lo -- goes to latch only
					latchA = latchA & 0xff00 | value;
					return;

				// While the timer is stopped, the high-byte write also loads the counter: with
				// stateA at T_STOP, writing 0x12 to register 4 and then 0x34 here gives latchA and
				// timerA both 0x3412.
				case 0x5:
					// write Timer A hi -- goes to latch only, BUT if we're not running, goes both!
					latchA = latchA & 0xff | value << 8;
					if (stateA == T_STOP)
					{
						/* precompute the timer value immediately */
						timerA = latchA;
					}
					return;

				case 0x6:
					// write Timer B lo -- goes to latch only
					latchB = latchB & 0xff00 | value;
					return;

				case 0x7:
					// write Timer B hi -- goes to latch only, BUT if we're not running, goes both!
					latchB = latchB & 0xff | value << 8;
					if (stateB == T_STOP)
					{
						/* precompute the timer value immediately */
						timerB = latchB;
					}
					return;

				case 0x8:
					// write tod10ths
					writeTOD10ths(value);
					return;

				case 0x9:
					// write todsec
					writeTODSeconds(value);
					return;

				case 0xa:
					// write todmin
					writeTODMinutes(value);
					return;

				case 0xb:
					// write todhr
					writeTODHours(value);
					return;

				case 0xc:
					// write SDR
					sdr = value;
					// Arms eight shifts; each timer A underflow takes one, and the eighth raises
					// INT_SERIAL.
					serialBitsRemaining = 8;
					onSerialDataWrite(value);
					return;

				case 0xd:
					writeICR(value);
					return;

				case 0xe:
					// write CRA
					pendingCRA = value;
					return;

				case 0xf:
					// write CRB
					pendingCRB = value;
					return;
			}
		}

		/// <summary>
		/// CRB_ALARM decides whether time-of-day writes go to the alarm or to the clock; only a
		/// tenths write to the clock restarts it, which pairs with hours writes stopping it.
		/// </summary>
		protected virtual void writeTOD10ths(int value)
		{
			if ((crb & CRB_ALARM) != 0)
			{
				alarm = alarm & ~0xFF | value & 0x0F;
			}
			else
			{
				tod = tod & ~0xFF | value & 0x0F;
				todStopped = false;
			}
			checkAlarm();
		}

		protected virtual void writeTODSeconds(int value)
		{
			if ((crb & CRB_ALARM) != 0)
			{
				alarm = alarm & ~0xFF00 | (value & 0x7F) << 8;
			}
			else
			{
				tod = tod & ~0xFF00 | (value & 0x7F) << 8;
			}
			checkAlarm();
		}

		protected virtual void writeTODMinutes(int value)
		{
			if ((crb & CRB_ALARM) != 0)
			{
				alarm = alarm & ~0xFF0000 | (value & 0x7F) << 16;
			}
			else
			{
				tod = tod & ~0xFF0000 | (value & 0x7F) << 16;
			}
			checkAlarm();
		}

		/// <summary>
		/// A written hour of 0x12 has its PM bit inverted before storing: writing 0x12 stores 0x92,
		/// and writing 0x92 stores 0x12. Writing the clock's hours stops it until tenths are
		/// written.
		/// </summary>
		protected virtual void writeTODHours(int value)
		{
			int newhours = value & 0x1F;
			int newampm = value & 0x80;
			
			/* intentional behaviour */
			if (newhours == 0x12)
			{
				newampm ^= 0x80;
			}
			
			if ((crb & CRB_ALARM) != 0)
			{
				// The cast with unchecked builds the mask for the top byte, which does not fit a
				// positive int.
				alarm = alarm & ~unchecked((int)0xFF000000) | newhours << 24 | newampm << 24;
			}
			else
			{
				tod = tod & ~unchecked((int)0xFF000000) | newhours << 24 | newampm << 24;
				todStopped = true;
			}
			checkAlarm();
		}

		/// <summary>
		/// With bit 7 set, the low five bits are added to the mask; with bit 7 clear, the written
		/// bits are removed from it. Enabling a source whose flag is already set raises the line at
		/// once, not one cycle later as timer underflows do. Because bit 7 of icrData stays set
		/// until ICR is read, a second enable does not signal again.
		/// </summary>
		protected virtual void writeICR(int value)
		{
			if ((value & 0x80) != 0)
			{
				/* CIA code sets 0x80 high in mask even for no reason sometimes,
				but writes only 0x7f and 0x1f to the mask.  If I am going to keep
				the invariant condition that 0x80 is always reset in the mask,
				this is not a problem.  If I try to manipulate 0x80, there would
				be a problem. */
				icrMask |= value & 0x1F;

				// Debug: log FLAG interrupt enable
				if (flagDebug && (value & INT_FLAG) != 0)
				{
					System.Console.WriteLine("CIA: FLAG interrupt ENABLED (mask=$" + JFormat.Format("%02X", icrMask) + ")");
				}

				/* bit 7 set results in set condition.  Check if it is now asserted */
				if ((icrData & icrMask & 0x1f) != 0)
				{
					/* trigger intr */
					if ((icrData & 0x80) == 0)
					{
						triggerInterrupt();
					}
				}
			}
			else
			{
				// Bit 7 of value is clear in this branch, so only source bits are removed.
				icrMask &= ~value;

				// Debug: log FLAG interrupt disable
				if (flagDebug && (value & INT_FLAG) != 0)
				{
					System.Console.WriteLine("CIA: FLAG interrupt DISABLED (mask=$" + JFormat.Format("%02X", icrMask) + ")");
				}
			}
		}
		
		/// <summary>
		/// Records the source in icrData even when it is masked off, so a later readICR or writeICR
		/// still sees it. The line is raised only if this source is enabled and no interrupt is
		/// already signalled, so at most one signal goes out between ICR reads.
		/// </summary>
		public override void setInterrupt(int flag)
		{
			icrData |= flag;

			// Debug: log FLAG interrupt events (GrainTracker)
			if (flagDebug && (flag & INT_FLAG) != 0)
			{
				flagInterruptCount++;
				// Log first 50 and then every 1000th
				if (flagInterruptCount <= 50 || flagInterruptCount % 1000 == 0)
				{
					System.Console.WriteLine("CIA FLAG #" + flagInterruptCount + ": icr=$" + JFormat.Format("%02X", icrData) + " mask=$" + JFormat.Format("%02X", icrMask));
				}
			}

			/* 'and' the interrupt data with mask and see if any bit set is also in the mask.
			 * If a bit is set and there is not another interrupt pending
			 (flag is cleared when read), force interrupt trigger. */
			if ((icrMask & flag) != 0 && (icrData & 0x80) == 0)
			{
				triggerInterrupt();
			}
		}
		
		/// <summary>
		/// Sets bit 7 so later sources do not signal again before ICR is read, and raises the
		/// device line right away.
		/// </summary>
		protected virtual void triggerInterrupt()
		{
			/* mark any interrupt possible through ICR */
			icrData |= 0x80;
			
			if (interruptDevice != null)
			{
				interruptDevice.setInterrupt(interruptMask);
			}
		}
		
		/// <summary>
		/// Compares the whole packed value, so all four fields and the PM bit must match; a stopped
		/// clock never fires the alarm.
		/// </summary>
		protected virtual void checkAlarm()
		{
			if (!todStopped && tod == alarm)
			{
				setInterrupt(INT_ALARM);
			}
		}
		
		/// <summary>
		/// Step order within one call: clear the underflow pulses, deliver a queued interrupt, step
		/// A then B, and apply pending control writes. Tracing a start from stop with no load: the
		/// call after the CRA write copies latchA to timerA and enters T_WAIT; the next call moves
		/// to T_COUNT; the call after that makes the first decrement.
		/// </summary>
		public override void cycle()
		{
			cycles++;

			/* these may be set to true by updateTimerA()/updateTimerB() calls and
			only are true while the underflow happens.  They are not CIA state variables */
			underflowA = false;
			underflowB = false;

			// irqNext is set by a timer underflow in the previous cycle, so the device line rises
			// one cycle after the underflow.
			if (irqNext)
			{
				irqNext = false;
				/* prior to this moment flag has not been cleared from the IRQ line, but CPU has
				not had a chance to sense an edge (see triggerInterrupt()).  Now we make cause
				an edge that CPU can sense.  We OR with IRQ ourselves in this special case only,
				because CPU doesn't do edge detection of the line (CIA is not an nmi producer
				in C64 nor does VIC-II match that of 8562 regarding adjacent cycle Fint assertion. */
				if (interruptDevice != null)
				{
					interruptDevice.setInterrupt(interruptMask);
				}
			}

			/* if there was a state change from earlier write to CRA/CRB, process delayed state update now */
			updateTimerA();
			updateTimerB();

			processDelayedCRA();
			processDelayedCRB();
		}

		/* Process CRA timer decrement if applicable, do underflow actions if applicable.
		   Timer update has only two cycles of lag between cause of start and effect,
		   so it is not a discrete state machine, rather it is state to be tested each cycle,
		   and progress is made quick if legal to do so. */
		protected virtual void updateTimerA()
		{
			switch (stateA)
			{
				case T_STOP:
					break;

				case T_WAIT:
					stateA = T_COUNT;
					break;

				case T_LOAD_STOP:
					timerA = latchA;
					stateA = T_STOP;
					break;

				case T_LOAD_COUNT:
					timerA = latchA;
					stateA = T_COUNT;
					// Only when counting clock cycles; in CNT mode a zero latch waits for a pulse.
					if (timerA == 0 && countCyclesA)
					{
						timerAUnderflow();
					}
					break;

				case T_LOAD_WAIT_COUNT:
					timerA = latchA;
					stateA = T_WAIT;
					break;

				case T_COUNT:
					if (countCyclesA)
					{
						countTimerA();
					}
					break;

				case T_COUNT_STOP:
					stateA = T_STOP;
					break;
			}
		}

		/// <summary>
		/// Decrements, then underflows at zero. The counter never wraps. Underflow reloads into
		/// T_LOAD_COUNT, which spends one more cycle, so a continuous timer with latch 3 runs 3, 2,
		/// 1, 0, reload, and fires every 4 cycles (latch plus one).
		/// </summary>
		protected virtual void countTimerA()
		{
			if (timerA != 0)
			{
				timerA--;
			}

			if (timerA == 0)
			{
				timerAUnderflow();
			}
		}

		/// <summary>
		/// Sets the one-cycle pulse and toggles the flip-flop that port B bit 6 may show. The
		/// interrupt is queued for next cycle through irqNext, and one serial shift is taken. In
		/// one-shot mode (CR_RUNMODE) the start bit is cleared in cra and the timer stops with the
		/// latch already reloaded; otherwise T_LOAD_COUNT reloads again on the next step.
		/// </summary>
		protected virtual void timerAUnderflow()
		{
			underflowA = true;
			flipflopA = !flipflopA;

			icrData |= INT_TIMERA;
			if ((icrMask & INT_TIMERA) != 0 && (icrData & 0x80) == 0)
			{
				icrData |= 0x80;
				/* pin is asserted next cycle */
				irqNext = true;
			}

			/* Serial shift register pulse on timer A underflow (per VICE) */
			clockSerialShift();

			timerA = latchA;
			if ((cra & CR_RUNMODE) != 0)
			{
				cra &= ~CR_START;
				stateA = T_STOP;
			}
			else
			{
				stateA = T_LOAD_COUNT;
			}
		}

		/* Shift out one bit of serial data on timer A underflow */
		protected virtual void clockSerialShift()
		{
			if (serialBitsRemaining > 0)
			{
				serialBitsRemaining--;
				if (serialBitsRemaining == 0)
				{
					/* All 8 bits shifted, trigger serial interrupt */
					setInterrupt(INT_SERIAL);
				}
			}
		}

		/* Process CRB timer decrement if applicable. */
		protected virtual void updateTimerB()
		{
			switch (stateB)
			{
				case T_STOP:
					break;

				case T_WAIT:
					stateB = T_COUNT;
					break;

				case T_LOAD_STOP:
					timerB = latchB;
					stateB = T_STOP;
					break;

				case T_LOAD_COUNT:
					timerB = latchB;
					stateB = T_COUNT;
					if (timerB == 0 && countCyclesB)
					{
						timerBUnderflow();
					}
					break;

				case T_LOAD_WAIT_COUNT:
					timerB = latchB;
					stateB = T_WAIT;
					break;

				case T_COUNT:
					if (countUnderflowB)
					{
						if (underflowA)
						{
							countTimerB();
						}
					}
					else if (countCyclesB)
					{
						countTimerB();
					}
					break;

				case T_COUNT_STOP:
					stateB = T_STOP;
					break;
			}
		}

		/// <summary>
		/// In cascade mode an underflow happens when a count arrives while the counter is already
		/// zero. With latchB 2, the A underflows take it 2, 1, 0 and the third one underflows,
		/// which is every latch+1 underflows of A. In cycle mode it behaves like countTimerA.
		/// </summary>
		protected virtual void countTimerB()
		{
			if (countUnderflowB)
			{
				if (timerB == 0)
				{
					timerBUnderflow();
				}
				else
				{
					timerB--;
				}
			}
			else
			{
				if (timerB != 0)
				{
					timerB--;
				}

				if (timerB == 0)
				{
					timerBUnderflow();
				}
			}
		}

		/// <summary>
		/// One-shot mode goes to T_LOAD_STOP, which reloads the latch again on the next step and
		/// then stays stopped. Continuous mode goes to T_LOAD_COUNT like timer A.
		/// </summary>
		protected virtual void timerBUnderflow()
		{
			underflowB = true;
			flipflopB = !flipflopB;
			
			/* underflow */
			timerB = latchB;
			icrData |= INT_TIMERB;
			if ((icrMask & INT_TIMERB) != 0 && (icrData & 0x80) == 0)
			{
				icrData |= 0x80;
				irqNext = true;
			}

			if ((crb & CR_RUNMODE) != 0)
			{
				/* one shot */
				crb &= ~CR_START;
				stateB = T_LOAD_STOP;
			}
			else
			{
				stateB = T_LOAD_COUNT;
			}
		}

		/* Process delayed CRA changes (per VICE - 2-cycle delay for writes to take effect) */
		protected virtual void processDelayedCRA()
		{
			// Runs at most once per pending write; a second CRA write before the next cycle
			// overwrites the first.
			if (pendingCRA < 0)
				return;
			
			int val = pendingCRA;
			pendingCRA = -1;
			
			/* Set countCycles based on INMODE */
			countCyclesA = (val & CRA_INMODE) == 0; /* CNT transitions (if any) not counted to timer A */

			// Chooses the next state from the current one and the START/LOAD bits. Starting from
			// stop without a load copies the latch right away and waits one cycle. A load strobe
			// goes through a LOAD state so the copy happens on the next step. Clearing START on a
			// running timer passes through T_COUNT_STOP, which spends one more cycle before
			// stopping.
			switch (stateA)
			{
				case T_STOP:
				case T_LOAD_STOP:
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateA = T_LOAD_WAIT_COUNT;
						}
						else
						{
							timerA = latchA;
							stateA = T_WAIT;
						}
					}
					else if ((val & CR_LOAD) != 0)
					{
						stateA = T_LOAD_STOP;
					}
					break;

				case T_COUNT:
					// START still set with no load leaves a running timer counting untouched.
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateA = T_LOAD_WAIT_COUNT;
						}
					}
					else if ((val & CR_LOAD) != 0)
					{
						stateA = T_LOAD_STOP;
					}
					else
					{
						stateA = T_COUNT_STOP;
					}
					break;

				case T_WAIT:
				case T_LOAD_COUNT:
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateA = T_LOAD_WAIT_COUNT;
						}
					}
					else
					{
						stateA = T_COUNT_STOP;
					}
					break;
			}
			// The load strobe is never kept, so reading CRA never shows bit 4.
			cra = val & ~CR_LOAD;
		}

		/* Process delayed CRB changes (per VICE - 2-cycle delay for writes to take effect) */
		protected virtual void processDelayedCRB()
		{
			if (pendingCRB < 0)
				return;
			
			int val = pendingCRB;
			pendingCRB = -1;
			
			/* Set countCycles and countUnderflow based on INMODE */
			int inmode = val & CRB_INMODE_MASK;
			countCyclesB = (inmode == CRB_INMODE_PHI2);
			countUnderflowB = (inmode == CRB_INMODE_TA) || (inmode == CRB_INMODE_TACNT);

			switch (stateB)
			{
				case T_STOP:
				case T_LOAD_STOP:
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateB = T_LOAD_WAIT_COUNT;
						}
						else
						{
							timerB = latchB;
							stateB = T_WAIT;
						}
					}
					else if ((val & CR_LOAD) != 0)
					{
						stateB = T_LOAD_STOP;
					}
					break;

				case T_COUNT:
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateB = T_LOAD_WAIT_COUNT;
						}
					}
					else if ((val & CR_LOAD) != 0)
					{
						stateB = T_LOAD_STOP;
					}
					else
					{
						stateB = T_COUNT_STOP;
					}
					break;

				case T_WAIT:
				case T_LOAD_COUNT:
					if ((val & CR_START) != 0)
					{
						if ((val & CR_LOAD) != 0)
						{
							stateB = T_LOAD_WAIT_COUNT;
						}
					}
					else
					{
						stateB = T_COUNT_STOP;
					}
					break;
			}
			// As with CRA, the load strobe is dropped before storing.
			crb = val & ~CR_LOAD;
		}

		/// <summary>TOD tick driven at the 50 or 60 Hz input rate, with BCD counting.
		/// Every 5 or 6 ticks advance the tenths counter.</summary>
		public virtual void todTick()
		{
			if (todStopped)
				return;

			// With CRA bit 7 set, five ticks make one tenth, matching a 50 Hz input; otherwise six
			// ticks do, matching 60 Hz.
			int division = (cra & CRA_TODIN) != 0 ? 5 : 6;  /* 50Hz or 60Hz input */

			todCounter++;
			if (todCounter >= division)
			{
				todCounter = 0;
				incrementTOD();
				checkAlarm();
			}
		}
		
		/// <summary>Legacy method for backwards compatibility.
		/// Use todTick() instead for proper 50/60Hz operation.</summary>
		public virtual void todCycle()
		{
			// Counts calls down from 100000/division, which is 20000 or 16666. It increments on
			// the call that finds the counter at 0, so with the counter at 0 after reset, the
			// first call after starting increments at once, and later increments come every 20001
			// or 16667 calls.
			if (todStopped)
				return;

			/* Calculate how many PHI2 ticks until next 10th-of-second */
			int division = (cra & CRA_TODIN) != 0 ? 5 : 6;
			if (todCounter == 0)
			{
				todCounter = 100000 / division;
				incrementTOD();
				checkAlarm();
			}
			else
			{
				todCounter--;
			}
		}
		
		/// <summary>Increment TOD with proper BCD handling</summary>
		protected virtual void incrementTOD()
		{
			// Carries ripple from tenths to hours. A tenths digit of 9 wraps to 0, and the seconds
			// then go through incrementBCD, where 0x59 becomes 0x60; that is not below 0x60, so
			// seconds clear and minutes carry in the same way.
			int tenths = tod & 0x0F;
			tenths++;
			if (tenths < 0x0A)
			{
				tod = tod & ~0x0F | tenths;
				return;
			}
			
			tod &= ~0x0F; // reset tenths
			int secs = (tod >> 8) & 0x7F;
			secs = incrementBCD(secs);
			if (secs < 0x60)
			{
				tod = tod & ~0x7F00 | secs << 8;
				return;
			}
			
			tod &= ~0x7F00; // reset secs
			int mins = (tod >> 16) & 0x7F;
			mins = incrementBCD(mins);
			if (mins < 0x60)
			{
				tod = tod & ~0x7F0000 | mins << 16;
				return;
			}
			
			tod &= ~0x7F0000; // reset mins
			// The hour counts 1 to 12 with a separate PM bit. Going from 11 to 12 toggles PM, so
			// 11:59:59.9 AM becomes 12:00:00.0 PM, and going from 12 to 13 becomes 1 with PM
			// unchanged.
			int hours = (tod >> 24) & 0x9F;
			int pm = hours & 0x80;
			hours &= 0x1F;
			hours = incrementBCD(hours);
			if (hours == 0x12)
			{
				pm ^= 0x80; // toggle am/pm on 12:xx
			}
			else if (hours == 0x13)
			{
				hours = 0x01;
			}
			// Only the hours byte is replaced, since the lower fields were already cleared above.
			tod = tod & 0x00FFFFFF | (hours | pm) << 24;
		}
		
		/// <summary>Increment a BCD value that's formatted with 4-bit nibbles values 0-F</summary>
		protected virtual int incrementBCD(int value)
		{
			// Corrects only the low digit: 0x09 becomes 0x0A, then 0x10, and 0x59 becomes 0x60.
			// The callers check for the top-digit limits themselves.
			value++;
			if ((value & 0x0F) > 9)
				value += 6;
			return value;
		}
		
		/// <summary>Trigger a flag interrupt (e.g. FLAG pin connected to a drive's clock)</summary>
		public virtual void triggerFlag()
		{
			// Goes through the normal ICR path, so it is recorded even when masked and signals
			// only if enabled.
			setInterrupt(INT_FLAG);
		}

		/// <summary>Pulse the count input for timer A when INMODE is set to CNT positive edges.</summary>
		public virtual void pulseCountA()
		{
			// Counts only when CRA selects CNT input and the timer has reached T_COUNT, so pulses
			// that arrive during start-up or load cycles are lost.
			if (!countCyclesA && stateA == T_COUNT)
			{
				countTimerA();
			}
		}

		/// <summary>Pulse the count input for timer B when INMODE is set to CNT positive edges.</summary>
		public virtual void pulseCountB()
		{
			int inmode = crb & CRB_INMODE_MASK;
			// TACNT is accepted here as well as CNT, so in that mode both these pulses and timer A
			// underflows advance timer B.
			if (inmode == CRB_INMODE_CNT || inmode == CRB_INMODE_TACNT)
			{
				if (stateB == T_COUNT)
				{
					countTimerB();
				}
			}
		}

		// ---- VICE x64sc-compatible accessor methods ----

		public virtual int getTimerA()
		{
			return timerA;
		}

		/// <summary>
		/// The setters write the stored values directly, with no state change and no one-cycle
		/// delay. setCRA does not update stateA or countCyclesA; only writePort does that, through
		/// processDelayedCRA.
		/// </summary>
		public virtual void setTimerA(int value)
		{
			timerA = value & 0xffff;
		}

		public virtual int getLatchA()
		{
			return latchA;
		}

		public virtual void setLatchA(int value)
		{
			latchA = value & 0xffff;
		}

		public virtual int getCRA()
		{
			return cra;
		}

		public virtual void setCRA(int value)
		{
			cra = value & 0xff;
		}

		public virtual int getTimerB()
		{
			return timerB;
		}

		public virtual void setTimerB(int value)
		{
			timerB = value & 0xffff;
		}

		public virtual int getLatchB()
		{
			return latchB;
		}

		public virtual void setLatchB(int value)
		{
			latchB = value & 0xffff;
		}

		public virtual int getCRB()
		{
			return crb;
		}

		public virtual void setCRB(int value)
		{
			crb = value & 0xff;
		}

		public virtual int getICR()
		{
			return icrData;
		}

		public virtual void setICR(int value)
		{
			icrData = value & 0xff;
		}

		public virtual int getICRMask()
		{
			return icrMask;
		}

		public virtual void setICRMask(int value)
		{
			// Masking to 0x1f keeps bit 7 out of the mask, as writeICR does.
			icrMask = value & 0x1f;
		}

		public virtual int getTOD()
		{
			return tod;
		}

		public virtual void setTOD(int value)
		{
			// No masking or BCD check; the value is used in comparisons and counting as given.
			tod = value;
		}

		public virtual int getAlarm()
		{
			return alarm;
		}

		public virtual void setAlarm(int value)
		{
			alarm = value;
		}

		public virtual bool isTODStopped()
		{
			return todStopped;
		}

		public virtual void setTODStopped(bool stopped)
		{
			todStopped = stopped;
		}

		public virtual int getSDR()
		{
			return sdr;
		}

		public virtual void setSDR(int value)
		{
			sdr = value & 0xff;
		}

		/// <summary>
		/// setCount/getCount only pass through to the timer accessors.
		/// </summary>
		public virtual void setCountA(int value)
		{
			setTimerA(value);
		}

		public virtual void setCountB(int value)
		{
			setTimerB(value);
		}

		public virtual int getCountA()
		{
			return getTimerA();
		}

		public virtual int getCountB()
		{
			return getTimerB();
		}

		/// <summary>
		/// Packs the same layout that incrementTOD and the register reads use, with bit 7 of hours
		/// as PM. It leaves todStopped and any held latch unchanged.
		/// </summary>
		public virtual void setTimeOfDay(byte hours, byte minutes, byte seconds, byte tenths)
		{
			tod = ((hours & 0x9F) << 24) | ((minutes & 0x7F) << 16) | ((seconds & 0x7F) << 8) | (tenths & 0x0F);
		}

		public virtual void setAlarm(byte hours, byte minutes, byte seconds, byte tenths)
		{
			alarm = ((hours & 0x9F) << 24) | ((minutes & 0x7F) << 16) | ((seconds & 0x7F) << 8) | (tenths & 0x0F);
		}

		public virtual void setEnabledInterrupts(int value)
		{
			icrMask = value & 0x1f;
		}

		public virtual void setActiveInterrupts(int value)
		{
			icrData = value & 0xff;
		}

		public virtual void setTimeOfDayStopped(bool value)
		{
			todStopped = value;
		}

		/// <summary>
		/// Sets the prescaler directly; todTick treats it as ticks already counted, and todCycle
		/// treats it as ticks still to wait.
		/// </summary>
		public virtual void setTimeOfDayTicks(int value)
		{
			todCounter = value;
		}

		public virtual void clearTimeLatch()
		{
			// Makes the next register read return the live clock instead of a held snapshot.
			todLatched = false;
		}

		// ---- Debug methods for analyzing timing quirks ----

		/// <summary>Enable or disable debug logging for this CIA instance.</summary>
		public static void setDebugEnabled(bool enabled)
		{
			debugEnabled = enabled;
		}

		/// <summary>Enable or disable FLAG pin interrupt debugging (GrainTracker).</summary>
		public static void setFlagDebug(bool enabled)
		{
			flagDebug = enabled;
		}

		/// <summary>Get total FLAG interrupt count.</summary>
		public virtual int getFlagInterruptCount()
		{
			return flagInterruptCount;
		}

		/// <summary>Get current Timer A state (T_STOP, T_WAIT, T_LOAD_STOP, T_LOAD_COUNT, T_LOAD_WAIT_COUNT, T_COUNT, T_COUNT_STOP).</summary>
		public virtual int getTimerAState()
		{
			return stateA;
		}

		/// <summary>Get current Timer B state.</summary>
		public virtual int getTimerBState()
		{
			return stateB;
		}

		/// <summary>Get Timer A state as human-readable string.</summary>
		public virtual String getTimerAStateString()
		{
			return getStateString(stateA);
		}

		/// <summary>Get Timer B state as human-readable string.</summary>
		public virtual String getTimerBStateString()
		{
			return getStateString(stateB);
		}

		/// <summary>Get Timer A flipflop state (output mode).</summary>
		public virtual bool getFlipflopA()
		{
			return flipflopA;
		}

		/// <summary>Get Timer B flipflop state (output mode).</summary>
		public virtual bool getFlipflopB()
		{
			return flipflopB;
		}

		/// <summary>Get Timer A underflow flag (set during current cycle).</summary>
		public virtual bool getUnderflowA()
		{
			return underflowA;
		}

		/// <summary>Get Timer B underflow flag (set during current cycle).</summary>
		public virtual bool getUnderflowB()
		{
			return underflowB;
		}

		/// <summary>Get Port A output value (for serial shift register analysis).</summary>
		public virtual int getPortAOutput()
		{
			return ports[0].getOutput();
		}

		/* ---- SP (Serial Port) Interrupt Methods ---- */

		/// <summary>
		/// Trigger an SP interrupt. This is used to emulate an external
		/// hardware component (like FC3 cartridge) triggering an interrupt.
		/// </summary>
		public virtual void triggerSPInterrupt()
		{
			setInterrupt(INT_SERIAL);
		}

		/// <summary>
		/// Receive a byte from an external source.
		/// </summary>
		public virtual void receiveSerialByte(int value)
		{
			sdr = value & 0xFF;
			serialBitsRemaining = 0; /* Already fully received */
			setInterrupt(INT_SERIAL);
		}

		/// <summary>
		/// Called when CPU writes to SDR. Override in subclasses to handle
		/// serial data transfer to external devices.
		/// </summary>
		protected virtual void onSerialDataWrite(int value)
		{
			/* Base CIA does nothing - subclasses can implement serial transfer */
		}

		/// <summary>
		/// Get Port A DDR (Data Direction Register).
		/// </summary>
		public virtual int getPortADDR()
		{
			return ports[0].getPortMode();
		}

		/// <summary>Convert state code to human-readable string.</summary>
		protected virtual String getStateString(int state)
		{
			switch (state)
			{
				case T_STOP: return "STOP";
				case T_WAIT: return "WAIT";
				case T_LOAD_STOP: return "LOAD_STOP";
				case T_LOAD_COUNT: return "LOAD_COUNT";
				case T_LOAD_WAIT_COUNT: return "LOAD_WAIT_COUNT";
				case T_COUNT: return "COUNT";
				case T_COUNT_STOP: return "COUNT_STOP";
				default: return "UNKNOWN";
			}
		}
	}
}
