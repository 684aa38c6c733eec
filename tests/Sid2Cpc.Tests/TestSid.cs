/*
 * Builds small PSID files for tests: a version 2 header, then the init code at the load address
 * and the play code right after it.
 */
using System;
using System.Text;

namespace Sid2Cpc.Tests
{
    static class TestSid
    {
        /// <summary>
        /// PSID v2 bytes with init at load and play at load+init.Length (play null: no play
        /// address). speed is the header's speed bit set (bit n = CIA timing for song n+1), flags
        /// the v2 flags word (bits 2-3 clock, 4-5 model).
        /// </summary>
        internal static byte[] psid(int load, byte[] init, byte[] play, uint speed = 0, int flags = 0, int songs = 1,
            string title = "TEST TUNE", string author = "TESTER")
        {
            play = play ?? new byte[0];
            byte[] b = new byte[0x7c + init.Length + play.Length];
            Encoding.ASCII.GetBytes("PSID").CopyTo(b, 0);
            void word(int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
            word(4, 2); word(6, 0x7c); word(8, load); word(10, load); word(12, play.Length > 0 ? load + init.Length : 0);
            word(14, songs); word(16, 1); word(18, (int)(speed >> 16)); word(20, (int)speed);
            Encoding.ASCII.GetBytes(title).CopyTo(b, 22); Encoding.ASCII.GetBytes(author).CopyTo(b, 54);
            word(0x76, flags);
            init.CopyTo(b, 0x7c); play.CopyTo(b, 0x7c + init.Length);
            return b;
        }
    }
}
