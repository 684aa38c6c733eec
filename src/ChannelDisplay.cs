/*
 * Collects three channel samples from a feeding thread into a 1024-slot ring buffer and repaints
 * them as three equal-height tiles on the UI thread. Sample() writes into the ring under a lock,
 * and OnPaint copies the ring and its head index under the same lock, then draws from that copy.
 * The spectrogram keeps one 160x64 bitmap per channel that persists between paints and scrolls one
 * column per repaint, so its time axis follows the repaint rate rather than the sample rate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sid2Cpc
{
    // Three stacked channel tiles drawn from a float-sample ring buffer that
    // the emulator thread fills. Mode selects waveform (0), spectrum (1),
    // X-Y plot (2), peak level bar (3) or spectrogram (4). Sample() keeps
    // only every third sample it is given.
    internal sealed class ChannelDisplay : Control
    {
        /// <summary>
        /// Next slot to write and also the head the painter reads backwards from; the newest sample
        /// sits at position - 1.
        /// </summary>
        private int position;
        /// <summary>
        /// Counts every Sample() call, including those that are dropped.
        /// </summary>
        private int divider;
        /// <summary>
        /// Any value other than 1 to 4 falls through to the waveform drawing.
        /// </summary>
        internal int Mode;
        private readonly float[,] samples = new float[3, 1024];
        private readonly object sync = new object();
        /// <summary>
        /// One 160x64 spectrogram per channel: column 159 is the newest paint and row 0 is bin 64.
        /// </summary>
        private readonly Bitmap[] history = new Bitmap[] { new Bitmap(160, 64), new Bitmap(160, 64), new Bitmap(160, 64) };

        internal string[] Labels = new string[] { "Channel A", "Channel B", "Channel C" };
        private readonly Color[] colors = new Color[] { Color.Cyan, Color.LimeGreen, Color.Orange };

        internal ChannelDisplay()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(12, 15, 20);
        }

        /// <summary>
        /// Zeroes the sample ring and rewinds the head, but leaves the spectrogram bitmaps
        /// untouched.
        /// </summary>
        internal void Clear()
        {
            lock (sync)
            {
                Array.Clear(samples, 0, samples.Length);
                position = 0;
            }
            Invalidate();
        }

        internal void Sample(float a, float b, float c)
        {
            // Every 3rd sample is kept.
            if ((++divider % 3) != 0)
            {
                return;
            }
            lock (sync)
            {
                samples[0, position] = a;
                samples[1, position] = b;
                samples[2, position] = c;
                // The mask wraps the index because 1024 is a power of two, so 1023 + 1 becomes 0.
                position = (position + 1) & 1023;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Bitmap bitmap in history)
                {
                    bitmap.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Returns early so a tiny control never produces zero or negative tile sizes.
            if ((Width < 10) || (Height < 10))
            {
                return;
            }
            float[,] snapshot;
            int head;
            // The copy is taken under the lock so the slow drawing below runs without blocking
            // Sample() on the feeding thread.
            lock (sync)
            {
                snapshot = (float[,])samples.Clone();
                head = position;
            }
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Integer division means leftover rows at the bottom stay blank; for example, Height
            // 301 gives tiles 100 high.
            int tileHeight = Height / 3;
            for (int channel = 0; channel < 3; channel++)
            {
                int top = channel * tileHeight;
                int middle = top + (tileHeight / 2);
                using (Pen grid = new Pen(Color.FromArgb(35, 60, 70)))
                {
                    e.Graphics.DrawLine(grid, 0, middle, Width, middle);
                }
                using (SolidBrush labelBrush = new SolidBrush(colors[channel]))
                {
                    e.Graphics.DrawString(Labels[channel], Font, labelBrush, 8, top + 4);
                }
                using (Pen pen = new Pen(colors[channel], 1.3f))
                {
                    if ((Mode == 1) || (Mode == 4))
                    {
                        // Spectrum: DFT magnitude of the channel, same mapping in both
                        // -- bars rising from the baseline (live) or a frequency-vs-
                        // time waterfall (mode 4)
                        for (int bin = 1; bin <= 64; bin++)
                        {
                            double re = 0, im = 0;
                            for (int i = 0; i < 256; i++)
                            {
                                // Hann taper over 256 points, using 255 as the denominator so both
                                // ends are zero.
                                double hann = 0.5 - (0.5 * Math.Cos((2d * Math.PI * i) / 255));
                                // Reads the newest 256 samples, oldest first; adding 1024 before
                                // masking keeps the index within 0 to 1023.
                                double x = snapshot[channel, (((head - 256) + i) + 1024) & 1023] * hann;
                                double angle = (2d * Math.PI * bin * i) / 256;
                                re += x * Math.Cos(angle);
                                im -= x * Math.Sin(angle);
                            }
                            // The magnitude is scaled by 3 and capped at the tile's drawable
                            // height, so with tileHeight 100 the cap is 74.
                            float level = (float)Math.Min(tileHeight - 26, Math.Sqrt((re * re) + (im * im)) * 3);
                            if (Mode == 1)
                            {
                                // Bins are spread across Width - 16; with Width 400, bin 1 lands
                                // at x 13 and bin 64 at x 386.
                                e.Graphics.DrawLine(pen, (float)((bin * (Width - 16) / 65) + 8), top + tileHeight - 8, (float)((bin * (Width - 16) / 65) + 8), (top + tileHeight - 8) - level);
                            }
                            else
                            {
                                // Rows run from 63 for bin 1 down to 0 for bin 64, so higher
                                // frequencies appear nearer the top.
                                int row = 64 - bin;
                                for (int x = 0; x < 159; x++)
                                {
                                    // Shifts this row one pixel left, pixel by pixel, which makes
                                    // the spectrogram the costliest mode per paint.
                                    history[channel].SetPixel(x, row, history[channel].GetPixel(x + 1, row));
                                }
                                // Maps the capped level to 0 to 255; Math.Max(1, ...) prevents a
                                // division by zero when tiles are 26 pixels high or less.
                                int intensity = (int)Math.Max(0, Math.Min(255, level * 255 / Math.Max(1, tileHeight - 26)));
                                history[channel].SetPixel(159, row, Color.FromArgb((intensity * colors[channel].R) / 255, (intensity * colors[channel].G) / 255, (intensity * colors[channel].B) / 255));
                            }
                        }
                        if (Mode == 4)
                        {
                            // Stretches the 160x64 history bitmap into the tile below the label.
                            e.Graphics.DrawImage(history[channel], new Rectangle(8, top + 24, Width - 16, Math.Max(1, tileHeight - 28)));
                        }
                        continue;
                    }
                    if (Mode == 2)
                    {
                        // X-Y plot: sample[t - 12] vs sample[t] as (x, y)
                        PointF[] points = new PointF[512];
                        for (int i = 0; i < 512; i++)
                        {
                            float xv = snapshot[channel, (((head - 524) + i) + 1024) & 1023];
                            float yv = snapshot[channel, (((head - 512) + i) + 1024) & 1023];
                            // Both axes share the same scale about the tile centre, and the values
                            // are not clamped.
                            points[i] = new PointF((Width / 2f) + (xv * ((tileHeight / 2) - 20)), middle - (yv * ((tileHeight / 2) - 20)));
                        }
                        e.Graphics.DrawLines(pen, points);
                        continue;
                    }
                    if (Mode == 3)
                    {
                        // Level bar: peak amplitude over the whole buffer
                        float level = 0;
                        for (int i = 0; i < 1024; i++)
                        {
                            level = Math.Max(level, Math.Abs(snapshot[channel, i]));
                        }
                        using (SolidBrush fill = new SolidBrush(colors[channel]))
                        {
                            // Peak 1.0 or more fills the full width Width - 16, and 0.5 fills
                            // half.
                            e.Graphics.FillRectangle(fill, 8, top + 32, (Width - 16) * Math.Min(1f, level), Math.Max(4, tileHeight - 48));
                        }
                        continue;
                    }
                    PointF[] wave = new PointF[512];
                    for (int i = 0; i < 512; i++)
                    {
                        float value = snapshot[channel, (((head - 512) + i) + 1024) & 1023];
                        // Values are clamped to -1 to 1, so the trace stays 22 pixels inside the
                        // tile's half-height.
                        wave[i] = new PointF(i * (Width - 1) / 511f, middle - (Math.Max(-1f, Math.Min(1f, value)) * ((tileHeight / 2) - 22)));
                    }
                    e.Graphics.DrawLines(pen, wave);
                }
            }
        }
    }
}
