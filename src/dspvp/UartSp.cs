/*
 * Runs a framed serial link from a user control, in four parts. A 5 ms timer finds the port
 * through the registry, opens it, and sends a status request every 200th tick and a single zero
 * byte on the others. uspSend frames packets as 0xC0, a 4-byte header (code, header checksum,
 * big-endian length), payload and 16-bit CRC, SLIP-escaped, then 0xC0. Received bytes are
 * marshalled to the parent form's thread and fed to the doRecv state machine, which hands packets
 * passing both checks to the parent's comDataRdy. A failed write closes the port, calls the
 * parent's comDisc and resets the parser through clean.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using Microsoft.Win32;

namespace dspvp
{
    public partial class UartSp : UserControl
    {

        /// <summary>
        /// Largest payload length the receiver accepts; a header announcing more is dropped.
        /// uspSend builds its escaped frame in a buffer of the TX size.
        /// </summary>
        private const int UARTSP_RX_BUFF_SIZE = 4096;
        private const int UARTSP_TX_BUFF_SIZE = 4096;
        /// <summary>
        /// Timer interval in milliseconds. timerSp_Tick also wraps its counter at 1000 / 5 = 200
        /// ticks, so status requests and port searches come every 200th tick.
        /// </summary>
        private const int UARTSP_SHY_TO = 5;
        private const int UARTSP_CONF_TO = 500;

        private enum proto_s
        {
            BCSP_SHY,
            BCSP_CURIOUS,
            BCSP_GARRULOUS
        }
 
        /// <summary>
        /// Receive parser states, in the order a frame is read: delimiter, first byte of a frame,
        /// 4-byte header, payload, 2-byte CRC.
        /// </summary>
        private enum rx_s
        {
            BCSP_W4_PKT_DELIMITER,
            BCSP_W4_PKT_START,
            BCSP_W4_BCSP_HDR,
            BCSP_W4_DATA,
            BCSP_W4_CRC
        }
 
        /// <summary>
        /// Whether the previous byte was the 0xDB escape, so the next byte must be mapped back to
        /// its original value.
        /// </summary>
        private enum rx_esc_s
        {
            BCSP_ESCSTATE_NOESC,
            BCSP_ESCSTATE_ESC
        }

        /// <summary>
        /// Signature for marshalling a received chunk to the parent form's thread via BeginInvoke.
        /// </summary>
        private delegate void serialPortRecvType(Byte[] buf);

        private dspVpForm parent;
        private ushort[] crc_table;
        /// <summary>
        /// Tick count used by timerSp_Tick; 0 marks the ticks that send a status request or search
        /// for the port.
        /// </summary>
        private int counter;
        /// <summary>
        /// Write index into unslip. doRecv sets it back to 0 each time a field is complete, so
        /// every target fills from its start.
        /// </summary>
        private UInt32 ofs;
        private rx_esc_s rx_esc_state;
        private rx_s rx_state;
        private byte[] hdr;
        private byte[] crc;
        /// <summary>
        /// Payload target; its length also caps the length a header may announce.
        /// </summary>
        private byte[] rx_buff;
        private byte[] tx_buff;
        /// <summary>
        /// Points at hdr, rx_buff or crc, whichever field the parser is currently filling;
        /// unslip_one_byte writes through it.
        /// </summary>
        private byte[] unslip;

        /// <summary>
        /// Bytes still expected for the current field; 0 means doRecv must decide the next state.
        /// </summary>
        private int rx_count;

        /// <summary>
        /// Running CRC over the unescaped header and payload. It is seeded with 0xffff at each
        /// frame start and compared with the received CRC.
        /// </summary>
        private ushort message_crc;

        /// <summary>
        /// Builds only the designer components; the CRC table, buffers and parent stay unset and
        /// the timer is not started.
        /// </summary>
        public UartSp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the CRC table and buffers, then clean() puts the parser in its idle state and
        /// starts the polling timer, so the port search begins at once.
        /// </summary>
        public UartSp(dspVpForm p)
        {
            parent = p;
            InitializeComponent();
            crc_table  = new ushort[]{0x0000, 0x1081, 0x2102, 0x3183, 0x4204, 0x5285, 0x6306, 0x7387, 0x8408, 0x9489, 0xa50a, 0xb58b, 0xc60c, 0xd68d, 0xe70e, 0xf78f};
            hdr = new byte[4];
            crc = new byte[2];
            rx_buff = new byte[UARTSP_RX_BUFF_SIZE];
            tx_buff = new byte[UARTSP_TX_BUFF_SIZE];
            clean();
        }

        public void spClose()
        {
            // Stop the timer first so a tick cannot reopen the port or write to it after it is
            // closed.
            timerStop();
            portClose();
        }

	    /// <summary>
	    /// Writes one zero byte from a two-byte buffer; the timer sends it on every non-status tick
	    /// while the port is open.
	    /// </summary>
	    private Boolean send_blank()
	    {
		    byte[] buff = new byte[2];
		    putUInt16(buff, 0, 0);
		    return spWrite(buff, 1);
	    }
	    /// <summary>
	    /// Sends a framed packet with code 0 and a two-byte zero payload. The header is then {0x00,
	    /// 0xFD, 0x00, 0x02}, since ~(0+0+2) as a byte is 0xFD.
	    /// </summary>
	    private Boolean status_req()
	    {
		    byte[] buff = new byte[2];
		    putUInt16(buff, 0, 0);
            return uspSend(buff, 2, 0);
	    }

        private void timerStart(int interv)
        {
            // Disabling before setting the interval restarts the wait from the new interval.
            timerStop();
            timerSp.Interval = interv;
            timerSp.Enabled = true;
        }

        private void timerStop()
        {
            timerSp.Enabled = false;
        }

        /// <summary>
        /// Puts the receiver back to waiting for a delimiter with nothing buffered and restarts the
        /// 5 ms timer. It runs at construction and after a failed write.
        /// </summary>
        private void clean()
        {
            rx_esc_state = rx_esc_s.BCSP_ESCSTATE_NOESC;
            rx_state = rx_s.BCSP_W4_PKT_DELIMITER;
            rx_count = 0;
            ofs = 0;
            timerStart(UARTSP_SHY_TO);
        }

        /// <summary>
        /// Big-endian: 0x1234 stores 0x12 at idx and 0x34 at idx + 1; getUInt16 reads the same
        /// order back.
        /// </summary>
        public void putUInt16(byte[] buf, Int32 idx, UInt16 v)
        {
            buf[idx]  = (byte)(v >> 8);
            buf[idx + 1] = (byte)v;
        }

        public  UInt16 getUInt16(byte[] buf, int idx)
        {
            return (UInt16)(buf[idx + 1] | buf[idx] << 8);
        }

        private Boolean memcmp(byte[] a, byte[] b, int size)
        {
            for (int k = 0; k < size; k++) {
                if (a[k] != b[k]) {
                    return true;
                }
            }
            return false;
        }

        private void memcpy(byte[] dst, int didx, byte[] src, int sidx, int size)
        {
            for (int k = 0; k < size; k++) {
                dst[didx + k] = src[sidx + k];
            }
        }

        /// <summary>
        /// Folds one byte into the CRC a nibble at a time, low nibble first, using the 16-entry
        /// table. Starting from 0xffff, the byte 0x00 gives 0xf870 after the first step and 0x0f87
        /// after the second.
        /// </summary>
        private void crc_update(ref ushort crc, byte d)
        {
            ushort newcrc;

            newcrc = crc;
            newcrc = (ushort)((newcrc >> 4) ^ crc_table[(newcrc ^ d) & 0xf]);
            newcrc = (ushort)((newcrc >> 4) ^ crc_table[(newcrc ^ (d >> 4)) & 0xf]);
            crc = newcrc;
        }

        private ushort crc_reverse(ushort crc)
        {
            ushort cnt = 0, reverse_crc_val = 0;

            for (; cnt < 16; cnt++)
            {
                reverse_crc_val <<= 1;
                reverse_crc_val |= (ushort)(crc & 0x0001);
                crc >>= 1;
            }

            return reverse_crc_val;
        }

        /// <summary>
        /// Writes the 0xC0 frame delimiter and returns the count of bytes used, so callers can
        /// advance their offset.
        /// </summary>
        private int slip_msgdelim(byte[] addr, Int32 offset)
        {
            addr[offset+0] = 0xC0;
            return 1;
        }

        /// <summary>
        /// Builds the whole frame in msg with keep as the write offset. Header and payload bytes
        /// are each escaped but folded into the CRC unescaped. The CRC goes out high byte first,
        /// matching getUInt16 on the receive side. size must not exceed data.Length.
        /// </summary>
        public Boolean uspSend(byte[] data, UInt16 size, byte code)
        {
            Int32 cnt = 0;
            Int32 keep = 0;
            byte[] msg = new byte[UARTSP_TX_BUFF_SIZE];
            byte[] hdr = new byte[4];
            UInt16 chksum = 0xffff;
            keep += slip_msgdelim(msg, keep);
	        hdr[0] = code;
	        putUInt16(hdr, 2, size);
	        // Header check byte: low 8 bits of the complement of the sum of the other three header
	        // bytes. For example, code 1 and length 0x0102 give ~(1+1+2) = 0xFB.
	        hdr[1] = (byte)~(hdr[0] + hdr[2] + hdr[3]);
	        for (cnt = 0; cnt < 4; cnt++) {
		        keep += slip_one_byte(msg, hdr[cnt], keep);
		        crc_update(ref chksum, hdr[cnt]);
	        }
	        for (cnt = 0; cnt < size; cnt++) {
		        keep += slip_one_byte(msg, data[cnt], keep);
		        crc_update(ref chksum, data[cnt]);
	        }
	        keep += slip_one_byte(msg, (byte)(chksum >> 8), keep);
	        keep += slip_one_byte(msg, (byte)chksum, keep);
	        keep += slip_msgdelim(msg, keep);
            return spWrite(msg, keep);
        }

        /// <summary>
        /// Escapes one byte: 0xC0 becomes 0xDB 0xDC, 0xDB becomes 0xDB 0xDD, anything else is
        /// copied. It returns 1 or 2 so the caller advances by the bytes written.
        /// </summary>
        private Int32 slip_one_byte(byte[] addr, byte c, Int32 offset)
        {
            Int32 size = 2;
            switch (c)
            {
                case 0xC0:
                    addr[offset + 0] = 0xDB;
                    addr[offset + 1] = 0xDC;
                    break;
                case 0xDB:
                    addr[offset + 0] = 0xDB;
                    addr[offset + 1] = 0xDD;
                    break;
                default:
                    addr[offset + 0] = c;
                    size = 1;
                    break;
            }
            return size;
        }

        /// <summary>
        /// Unescapes one received byte into unslip at ofs and counts it against rx_count. An 0xDB
        /// only sets the escape state and fills nothing, so rx_count is unchanged.
        /// </summary>
        private void unslip_one_byte(byte b)
        {
	        switch (rx_esc_state)
            {
                case rx_esc_s.BCSP_ESCSTATE_NOESC:
		            switch (b)
                    {
			            case 0xdb:
				            rx_esc_state = rx_esc_s.BCSP_ESCSTATE_ESC;
				            break;
			            default:
				            unslip[ofs++] = b;

				            /* Can't do anything with the other parts of the header checksum
				             * so no check.  Will still catch data errors and will detect a
				             * change in length on a 0xc0....0xc0 message
				             */
				            if (rx_state != rx_s.BCSP_W4_CRC)
					            crc_update(ref message_crc, b);
				            rx_count--;
				            break;
		            }
	                break;
	            case rx_esc_s.BCSP_ESCSTATE_ESC:
		            switch (b)
                    {
			            case 0xdc:	/* 0xc0 --> 0xdb,0xdc */
				            unslip[ofs++] = 0xc0;
				            if (rx_state != rx_s.BCSP_W4_CRC)
					            crc_update(ref message_crc, 0xc0);
				            rx_esc_state = rx_esc_s.BCSP_ESCSTATE_NOESC;
				            rx_count--;
				            break;
			            case 0xdd:	/* 0xdb --> 0xdb,0xdd */
				            unslip[ofs++] = 0xdb;
				            if (rx_state != rx_s.BCSP_W4_CRC)
					            crc_update(ref message_crc, 0xdb);
				            rx_esc_state = rx_esc_s.BCSP_ESCSTATE_NOESC;
				            rx_count--;
				            break;
			            default:	// Incorrect poorly stuffed packet - flush and start again
				            rx_state = rx_s.BCSP_W4_PKT_START;
				            rx_count = 0;
				            break;
		            }
		            break;
	        }
        }

        /// <summary>
        /// Each registry and port helper below wraps one call and turns any exception into null or
        /// false, so callers test the result instead of catching. A null key makes the call throw,
        /// so it also yields null.
        /// </summary>
        protected RegistryKey openSubKey(String s)
        {
            try
            {
                 return Registry.LocalMachine.OpenSubKey(s);
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected String[] getSubKeyNames(RegistryKey key)
        {
            try
            {
                 return key.GetSubKeyNames();
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected String[] getValueNames(RegistryKey key)
        {
            try
            {
                 return key.GetValueNames();
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected String getValue(RegistryKey key, String s)
        {
            try
            {
                 // A value that is not a string fails the cast and also yields null.
                 return (String)key.GetValue(s);
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected String[] getPortNames()
        {
            try
            {
                 return SerialPort.GetPortNames();
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected Boolean portIsOpen()
        {
            try
            {
                return serialPortSp.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected Boolean portClose()
        {
            try
            {
                serialPortSp.Close();
                return true;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        protected Boolean portOpen()
        {
            try
            {
                serialPortSp.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected String comparePortNames(String[] v1, String v2)
        {
            String t;
            foreach (String str in v1)
            {
                t = "(" + str + ")";
                if (v2.Contains("Silicon Labs") && v2.Contains(t))
                {
                    return str; /*PortName*/
                }
            }
            return null;
        }

        protected  String devicePort()
        {
            string str;
            string[] names;
            RegistryKey key;

            names = getPortNames();
            key = openSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\Vid_10c4&Pid_ea60\0001");
            if (key != null)
            {
                str = getValue(key, "FriendlyName");
                str = comparePortNames(names, str);
                if (str != null)
                {
                    key.Close();
                    return str;
                }
                key.Close();
            }
            return null;
        }

        /// <summary>
        /// Reads the serial device map, whose value names are device names and whose values are
        /// port names. It returns the port of the first entry whose name contains the fixed
        /// substring. It returns null when the key, its names or a match are missing, and closes
        /// the key on each path.
        /// </summary>
        protected String devicePortAlt()
        {
            RegistryKey key;
            string[] names;
            string str;

            key = openSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key == null)
            {
                return null;
            }
            names = getValueNames(key);
            if (names == null)
            {
                key.Close();
                return null;
            }
            foreach (String name in names)
            {
                if (name.Contains("Silabser"))
                {
                    str = getValue(key, name);
                    key.Close();
                    return str;
                }
            }
            key.Close();
            return null;
        }

        /// <summary>
        /// On any write failure the port is closed, the parent is told through comDisc and the
        /// parser is reset. The reset also restarts the timer, so it searches for the port again.
        /// </summary>
        protected Boolean spWrite(byte[] buff, int size)
        {
            try
            {
                serialPortSp.Write(buff, 0, size);
                return true;
            }
            catch (Exception)
            {
                portClose();
                parent.comDisc();
                clean();
                return false;
            }
        }

        /// <summary>
        /// While the port is open, tick 0 of every 200 sends a status request and every other tick
        /// sends a blank byte. While it is closed, only tick 0 tries to find, open and query the
        /// port.
        /// </summary>
        private void timerSp_Tick(object sender, EventArgs e)
        {
            if (portIsOpen())
            {
                if (counter == 0)
                {
                    status_req();
                }
                else
                {
                    send_blank();
                }
            }
            else
            {
                if (counter == 0)
                {
                    String s = devicePortAlt();
                    if (s != null)
                    {
                        serialPortSp.PortName = s;
                        portOpen();
                        if (portIsOpen())
                        {
                            status_req();
                        }
                    }
                }
            }
            counter++;
            if (counter >= (1000 / UARTSP_SHY_TO))
            {
                counter = 0;
            }
        }

        /// <summary>
        /// Each byte runs through an inner loop that usually runs once. continue re-runs it when a
        /// byte both ends the wait for a frame start and is the first header byte.
        /// </summary>
        private void doRecv(byte[] data)
        {
            for (int j = 0; j < data.Length; j++)
            {
                byte b = data[j];
                while (true)
                {
                    // While a field is being filled, each byte goes into it. An unescaped 0xC0
                    // aborts the frame and is treated as the start delimiter of the next one. Only
                    // when the field is complete does the byte fall through to the state switch
                    // below.
                    if (rx_count != 0)
                    {
                        if (b == 0xC0)
                        {
                            rx_state = rx_s.BCSP_W4_PKT_START;
                            rx_count = 0;
                        }
                        else
                        {
                            unslip_one_byte(b);
                        }
                        if (rx_count != 0)
                        {
                            break;
                        }
                    }
                    // The field just finished, so the next target starts at index 0.
                    ofs = 0;
                    if (rx_state == rx_s.BCSP_W4_PKT_START)
                    {
                        // Repeated delimiters are skipped; the first other byte begins a header
                        // and is consumed by the continue below.
                        if (b == 0xC0)
                        {
                            break;
                        }
                        rx_state = rx_s.BCSP_W4_BCSP_HDR;
                        rx_count = 4;
                        unslip = hdr;
                        rx_esc_state = rx_esc_s.BCSP_ESCSTATE_NOESC;
                        message_crc = 0xffff;
                        continue;
                    }
                    switch (rx_state)
                    {
                        case rx_s.BCSP_W4_PKT_DELIMITER:
                            if (b == 0xC0)
                            {
                                rx_state = rx_s.BCSP_W4_PKT_START;
                            }
                            break;
                        case rx_s.BCSP_W4_BCSP_HDR:
                            // A bad header check drops the frame and waits for the next delimiter.
                            if ((byte)~(hdr[0] + hdr[2] + hdr[3]) != hdr[1])
                            {
                                rx_state = rx_s.BCSP_W4_PKT_DELIMITER;
                            }
                            else
                            {
                                rx_count = getUInt16(hdr, 2);
                                // A length over the 4096-byte buffer drops the frame; a zero
                                // length skips straight to the CRC.
                                if (rx_count > rx_buff.Length)
                                {
                                    rx_state = rx_s.BCSP_W4_PKT_DELIMITER;
                                    rx_count = 0;
                                }
                                else if (rx_count == 0)
                                {
                                    rx_state = rx_s.BCSP_W4_CRC;
                                    unslip = crc;
                                    rx_count = 2;
                                }
                                else
                                {
                                    rx_state = rx_s.BCSP_W4_DATA;
                                    unslip = rx_buff;
                                }
                            }
                            break;
                        case rx_s.BCSP_W4_DATA:
                            rx_state = rx_s.BCSP_W4_CRC;
                            unslip = crc;
                            rx_count = 2;
                            break;
                        case rx_s.BCSP_W4_CRC:
                            // The two CRC bytes are read big-endian and compared with the CRC
                            // computed over header and payload. Only a match reaches comDataRdy
                            // with the code, buffer and announced length. rx_buff is passed as is
                            // and is refilled by the next frame.
                            if (message_crc != getUInt16(crc, 0))
                            {
                                rx_state = rx_s.BCSP_W4_PKT_DELIMITER;
                            }
                            else
                            {
                                parent.comDataRdy(hdr[0], rx_buff, getUInt16(hdr, 2));
                                rx_state = rx_s.BCSP_W4_PKT_DELIMITER;
                            }
                            break;
                    }
                    break;
                }
            }
        }

        private void serialPortRecv(Byte[] buf)
        {
            doRecv(buf);
        }

        /// <summary>
        /// Runs on the serial port's event thread. It reads what is buffered and posts it to the
        /// parent's thread with BeginInvoke, so doRecv and the timer use the parser fields on the
        /// same thread. Any exception ends the handler without passing data on.
        /// </summary>
        private void serialPortSp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Int32 cnt;
            Byte[] buf;

            try
            {
                cnt = serialPortSp.BytesToRead;
                buf = new Byte[cnt];
                serialPortSp.Read(buf, 0, cnt);
                parent.BeginInvoke(new serialPortRecvType(serialPortRecv), new object[] { buf });
            }
            catch (Exception)
            {
            }
        }

        private void serialPortSp_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }
    }
}
