/*
 * The emulator base types that the chips and the capture memory build on: a named device with a
 * byte bus, a port bus, interrupt inputs and a clock input, a device that owns a sound player, and
 * the 6526's eight-line I/O port. The base members do nothing, so a device overrides only the
 * inputs it has. They live in namespace Jemu, which every file of the program sees.
 */
global using Jemu;

namespace Jemu
{
    /// <summary>A named part of the machine; every input is ignored until a subclass overrides it.</summary>
    public class Device
    {
        protected readonly string name;
        public Device(string name) { this.name = name; }
        /// <summary>The bus read as the CPU sees it; 0xff where nothing answers.</summary>
        public virtual int readByte(int address) { return 0xff; }
        /// <summary>Returns the value as the bus took it.</summary>
        public virtual int writeByte(int address, int value) { return value & 0xff; }
        public virtual void reset() { }
        public virtual int readPort(int port) { return 0xff; }
        public virtual void writePort(int port, int value) { }
        public virtual void setInterrupt(int mask) { }
        public virtual void clearInterrupt(int mask) { }
        public virtual void cycle() { }
        public override string ToString() { return name; }
    }

    /// <summary>Sample sink of a sound chip.</summary>
    public abstract class SoundPlayer
    {
        public abstract int getSampleRate();
        public abstract void writeMono(int value);
        public abstract void dispose();
    }

    /// <summary>A device that may own a sound player; none is created here, so it stays null.</summary>
    public class SoundDevice : Device
    {
        protected SoundPlayer player;
        public SoundDevice(string name) : base(name) { }
        public virtual SoundPlayer getSoundPlayer() { return player; }
    }

    /// <summary>
    /// One 6526 port: a data-direction mode (1 = output bit) and an output latch. Bits that are
    /// inputs read as 1, because nothing drives their lines and they float high.
    /// </summary>
    public class IOPort
    {
        int mode, output;
        public IOPort(int mode) { this.mode = mode & 0xff; }
        public int read() { return (output & mode | ~mode) & 0xff; }
        public void write(int value) { output = value & 0xff; }
        public void setPortMode(int mode) { this.mode = mode & 0xff; }
        public int getPortMode() { return mode; }
        public int getOutput() { return output & mode; }
    }
}
