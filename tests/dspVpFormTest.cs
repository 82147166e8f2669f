/*
 * Drives dspVpForm by handing built frames to UartSp's private receive method through reflection,
 * then checks the grid and the link label. frame builds the wire format: code, header checksum,
 * big-endian length, data and a CRC-16, with escaping between 0xC0 delimiters. block puts 0xC0 and
 * 0xDB into shown cells so that unescaping is exercised.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace dspvp
{
    public class dspVpFormTest
    {
        // A frame as UartSp.uspSend builds one; bad* spoil its header checksum or its CRC-16.
        private static byte[] frame(byte code, byte[] data, bool badHdr, bool badCrc)
        {
            var raw = new List<byte> { code, 0, (byte)(data.Length >> 8), (byte)data.Length };
            // The checksum is the complement of code plus both length bytes, cut to one byte; code
            // 0 with length 32 sums to 32 and gives 0xDF, and badHdr adds 1.
            raw[1] = (byte)(~(raw[0] + raw[2] + raw[3]) + (badHdr ? 1 : 0));
            raw.AddRange(data);
            // This is a reflected CRC-16 with polynomial 0x8408, start value 0xFFFF and no final
            // XOR, taken over header and data and sent high byte first.
            ushort crc = 0xffff;
            foreach (byte d in raw) {
                crc ^= d;
                for (int k = 0; k < 8; k++) {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
                }
            }
            crc ^= (ushort)(badCrc ? 1 : 0);
            raw.Add((byte)(crc >> 8));
            raw.Add((byte)crc);
            var msg = new List<byte> { 0xC0 };
            foreach (byte b in raw) {
                // 0xC0 becomes DB DC and 0xDB becomes DB DD, so the delimiter never occurs inside
                // a frame.
                msg.AddRange(b == 0xC0 ? new byte[] { 0xDB, 0xDC } : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b });
            }
            msg.Add(0xC0);
            return msg.ToArray();
        }

        private static byte[] block()
        {
            var data = new byte[32];
            for (int k = 0; k < 32; k++) {
                data[k] = (byte)(k + 1);
            }
            // Byte 0 is profile A's first field and byte 17 is profile B's second field, so both
            // escaped bytes land in cells that are checked.
            data[0] = 0xC0;
            data[16 + 1] = 0xDB;
            return data;
        }

        private static UartSp link(dspVpForm form)
        {
            return (UartSp)typeof(dspVpForm).GetField("uartSp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // What DataReceived's handler hands the bytes to.
        private static void receive(dspVpForm form, byte[] bytes)
        {
            typeof(UartSp).GetMethod("serialPortRecv", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link(form), new object[] { bytes });
        }

        private static void assertShown(dspVpForm form, byte[] data, string state)
        {
            var grid = (DataGridView)form.Controls["gridPrms"];
            for (int k = 0; k < 14; k++) {
                // When data is null, data?[k] is null, which matches a cell that was never set.
                Assert.Equal(data?[k], grid.Rows[k].Cells[1].Value);
                Assert.Equal(data?[16 + k], grid.Rows[k].Cells[2].Value);
            }
            Assert.Equal(state, form.Controls["labelLink"].Text);
        }

        [Fact]
        public void statusAnswerShowsBothProfiles()
        {
            using (var form = new dspVpForm()) {
                receive(form, frame(0, block(), false, false));
                assertShown(form, block(), "Connected");
            }
        }

        [Fact]
        public void badFramesAndOtherCodesChangeNothing()
        {
            using (var form = new dspVpForm()) {
                // A bad CRC, a bad header and a nonzero code each leave the grid empty and the
                // label as the constructor set it.
                receive(form, frame(0, block(), false, true));
                receive(form, frame(0, block(), true, false));
                receive(form, frame(1, block(), false, false));
                assertShown(form, null, "Disconnected");
                receive(form, frame(0, block(), false, false));
                assertShown(form, block(), "Connected");
            }
        }

        [Fact]
        public void sendWithoutBoardShowsDisconnected()
        {
            using (var form = new dspVpForm()) {
                // Connecting first means the later Disconnected is a change, not the starting
                // text.
                receive(form, frame(0, block(), false, false));
                Assert.False(link(form).uspSend(new byte[2], 2, 0));
                Assert.Equal("Disconnected", form.Controls["labelLink"].Text);
            }
        }
    }
}
