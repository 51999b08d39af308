/*
 * Loads an Intel HEX image into a shared static flash buffer, stamps a CRC-16 of the application
 * area into three fixed slots near its end, and exchanges framed request/reply packets with a
 * device over a serial port. SendPacket builds a frame (0xFF sync, address, little-endian length,
 * payload, XOR check) and WaitForPacket parses the reply. Selecting wraps one exchange under a
 * lock, discards stale input first, and raises GoodComEvent or BadComEvent. Each command method
 * puts an opcode and its arguments into a small buffer, calls Selecting, and some decode the reply
 * that comes back in that same buffer.
 */
using System;
using System.Windows.Forms;

namespace OBDAVIO
{
	/// <summary>
	/// protocollo comune a ACB e DG (boston server). 
	/// </summary>
	public class BostonProtocol
    {
		/// <summary>
		/// Raised by Selecting with the port and the device address after each exchange.
		/// </summary>
		public delegate void DGProtoEvent(object sender, int addr);
		public event DGProtoEvent GoodComEvent;
		public event DGProtoEvent BadComEvent;

        // Caratteri di controllo
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

		/// <summary>
		/// Opcodes, sent as the first payload byte of a request.
		/// </summary>
		public const byte DG_WRITE_PAGE = 0x31;
		public const byte DG_ERASE_PAGE = 0x32;
		public const byte DG_WRITE_FLASH= 0x33;
		public const byte DG_RUN_MODE = 0x34;
        public const byte DG_SET_PROGRAM_MODE = 0x35;
        public const byte DG_SET_PROGRAM_CRC = 0x36;
        public const byte DG_WRITE_BLOCK_BUFFER = 0x37;
        public const byte DG_WRITE_BUFFER_TO_FLASH = 0x38;
        public const byte DG_RESET = 0x52;
        public const byte DG_RESTART_IN_BOOTLOADER = 0x5A;

		public const byte MSG_ASK_RELEASE = 0x56;
		public const byte MSG_ASK_LINE = 0x4C;
		public const byte MSG_SET_MATRICOLA = 0x4D;
		public const byte MSG_SET_TIME = 0x54;
		public const byte DG_MODE_PROGRAM = 0x50;
		public const byte DG_MODE_APPLICATION = 0x41;


		/// <summary>
		/// FLASHSIZE is the size of the image buffer (2 MiB). FLASHSTART is the first byte covered
		/// by the application CRC.
		/// </summary>
		public const int FLASHSIZE = 0x200000;
		public const int FLASHSTART = 0x10000;

		/// <summary>
		/// Static, so all instances share it. ReadHexFile allocates it on first use and refills it
		/// on each later load.
		/// </summary>
		public static byte [] FlashBuffer;

        /// <summary>
        /// Reused for every outgoing frame. Only SendPacket writes it, and only from inside the
        /// lock in Selecting.
        /// </summary>
        private readonly byte[] SendBuf = new byte[5000];
		private readonly object SyncObj = new object();

        public const ushort CRC_POLYNOME = 0x8005;

        public BostonProtocol()
        {

		}

		/// <summary>
		/// Returns 1 on success. On any failure it shows a message box and returns 0, and the
		/// buffer may then hold part of the new image.
		/// </summary>
		public static int ReadHexFile(string nome)
		{
			bool done = false;

			System.IO.StreamReader file;
			string linea;
			int i, j;
			int NBytesApp = 0, LinesCount = 0, sz;
			uint Address, SbA = 0;
            byte ChkS, Record;

            if (!System.IO.File.Exists(nome)) {
				MessageBox.Show("File '" + nome + "' not found", "CRITICAL", 
					System.Windows.Forms.MessageBoxButtons.OK, 
					System.Windows.Forms.MessageBoxIcon.Error); 
				return 0;
			}

			try { file = System.IO.File.OpenText(nome); }
			catch { MessageBox.Show("Cannot open file '" + nome + "' for reading", "CRITICAL", 
				System.Windows.Forms.MessageBoxButtons.OK, 
				System.Windows.Forms.MessageBoxIcon.Error); 
				return 0; }
			if (FlashBuffer == null)
				FlashBuffer = new byte[FLASHSIZE];
			// The last byte is not reset here. CalcolaCRCApplicazione later overwrites it with the
			// CRC high byte.
			for (i = 0; i < FLASHSIZE-1; i++)
				FlashBuffer[i] = 0xFF;

			while (!done) 
			{
				// The end of the stream before an end record reads as an empty line, which the
				// format check below refuses.
				linea = file.ReadLine() ?? "";
                // Trims any trailing CR or LF so the length and checksum positions below count
                // only record characters.
                while (linea.Length > 0 && (linea[linea.Length-1] == '\n' || linea[linea.Length-1] == '\r'))
                    linea = linea.Substring(0, linea.Length - 1);
				LinesCount ++;

                // ":LLAAAATTCC" is the shortest possible record at 11 characters.
                if (linea.Length < 11 || linea[0] != ':') {
					MessageBox.Show("Bad file format !", "CRITICAL", 
						System.Windows.Forms.MessageBoxButtons.OK, 
						System.Windows.Forms.MessageBoxIcon.Error); 
					file.Close();
					return 0;
				}

				// checksum
				j = linea.Length - 3;
				i = 1;
				ChkS = 0;
				while (i < j) {
					ChkS += Hex2Byte(linea.Substring(i,2));
					i += 2;
				}
				ChkS = (byte) (~ChkS + 1);
				if (ChkS != Hex2Byte(linea.Substring(i,2))) { 
					MessageBox.Show("Bad checksum at line " + LinesCount, "CRITICAL", 
						System.Windows.Forms.MessageBoxButtons.OK, 
						System.Windows.Forms.MessageBoxIcon.Error); 
					file.Close();
					return 0;
				}
				// Byte count, 16-bit big-endian offset, and record type, in that order.
				sz = Hex2Byte(linea.Substring(1,2));
				Address = Hex2Word(linea.Substring(3,4));
				Record = Hex2Byte(linea.Substring(7,2));
				switch (Record) {
					case 0x00 :
						// A data record with zero length also ends the load.
						if (sz == 0) {
							done = true;
							break;
						}

						// A record that would reach past the buffer is skipped without any
						// message.
						if ((Address + SbA + sz) < FLASHSIZE)
							for (i = 0; i < sz; i++) 
								FlashBuffer[Address + SbA + i] = Hex2Byte(linea.Substring(9 + i * 2,2));
						NBytesApp += sz;
						break;
					case 0x01 :
						done = true;
						break;
					case 0x02 : SbA = (uint)(Hex2Word(linea.Substring(9,4)) << 4); break; // REC_START_SEGMENT
					// Start-address records (types 3 and 5) are accepted and ignored.
					case 0x03 : break; 
					case 0x04 : SbA = (uint)(Hex2Word(linea.Substring(9,4)) << 16); break; // REC_START_LINEAR	
					case 0x05 : break;
					default : 
						MessageBox.Show("Unrecognized record type !!!", "CRITICAL", 
							System.Windows.Forms.MessageBoxButtons.OK, 
							System.Windows.Forms.MessageBoxIcon.Error); 
						file.Close();
						return 0;
				}
			}
			file.Close();
			// The CRC is stamped only after a complete, valid load.
			CalcolaCRCApplicazione(FlashBuffer);
			return 1;
		}

		/// <summary>
		/// Shifts bb into the low end of crc one bit at a time, most significant bit first. When
		/// the crc's top bit was set before the shift, it XORs with 0x8005. Example: CRC16(0, 0x80)
		/// sets bit 0 on the first step and then shifts it seven times, giving 0x0080.
		/// </summary>
		public static ushort CRC16(ushort crc, byte bb)
		{
			byte dbit;
			for (int i = 0; i < 8; i++) {
				if (( bb & 0x80 ) != 0)
					dbit = 1;
				else 
					dbit = 0;
				bb = (byte) ( bb << 1 );

				if ( ( crc & 0x8000 ) != 0 ) {
					crc = (ushort) (crc << 1);
					if ( dbit != 0 )
						crc = (ushort) (crc | 0x0001);
					crc = (ushort) (crc ^ CRC_POLYNOME);
				} else {
					crc = (ushort) ( crc << 1 );
					if ( dbit != 0 )
						crc = (ushort) (crc | 0x0001);
				}
			}
			return crc;
		}	

		/// <summary>
		/// Covers 0x10000 through 0x1FFCFF. The last 768 bytes, which hold the three copies, are
		/// left out so that writing the copies does not change the CRC.
		/// </summary>
		public static void CalcolaCRCApplicazione(byte [] buffer)
		{
			int i;
			UInt16 ACrc = 0;
			for (i = FLASHSTART; i < FLASHSIZE - 768; i++) 
			{
				ACrc = CRC16(ACrc, buffer[i]);
			}
			// Each copy is stored low byte first in the last two bytes of one of the final three
			// 256-byte blocks: 0x1FFFFE, 0x1FFEFE and 0x1FFDFE.
			buffer[FLASHSIZE - 2] = (byte) (ACrc & 0xFF);
			buffer[FLASHSIZE - 1] = (byte) (ACrc >> 8);

			buffer[FLASHSIZE - 2 - 256] = (byte) (ACrc & 0xFF);
			buffer[FLASHSIZE - 1 - 256] = (byte) (ACrc >> 8);

			buffer[FLASHSIZE - 2 - 512] = (byte) (ACrc & 0xFF);
			buffer[FLASHSIZE - 1 - 512] = (byte) (ACrc >> 8);

		}

		/// <summary>
		/// Any character that is not a hex digit reads as 0 without error.
		/// </summary>
		public static int Hex2Dec(char c)
		{
			if ( '0' <= c && c <= '9')
				return c - '0';
			if ( 'a' <= c && c <= 'f')
				return c - 'a' + 10;
			if ( 'A' <= c && c <= 'F')
				return c - 'A' + 10;
			return 0;
		}

		/// <summary>
		/// Reads two characters, high nibble first: "1F" gives 31. Hex2Word joins two of these
		/// big-endian, so "1234" gives 0x1234.
		/// </summary>
		public static byte Hex2Byte(string s)
		{
			return (byte) ((Hex2Dec(s[0]) << 4) + (Hex2Dec(s[1])));
		}
		public static uint Hex2Word(string s)
		{
			return (uint) ( Hex2Byte(s.Substring(0,2)) * 0x100 + Hex2Byte(s.Substring(2,2)));
		}



		private void FireGoodComEvent(object porta, int addr)
		{
			GoodComEvent?.Invoke(porta, addr);
		}
		private void FireBadComEvent(object porta, int addr)
		{
			BadComEvent?.Invoke(porta, addr);
		}

		/// <summary>
		/// Example frame for address 1 with payload 0x34: FF 01 01 00 34 34. The check is
		/// 01^01^00^34, and the sync byte is excluded. Returns -1 without sending when len exceeds
		/// 4990.
		/// </summary>
		private int SendPacket(System.IO.Ports.SerialPort port, byte to, byte [] msg, int len)
		{
			int i = 0;
		
			if (len > SendBuf.Length - 10)
				return -1;
			SendBuf[i++] = 0xFF;
			SendBuf[i++] = to;
			SendBuf[i++] = (byte) (len & 0xFF);
			SendBuf[i++] = (byte) (len >> 8);

            byte check = (byte)(SendBuf[1] ^ SendBuf[2] ^ SendBuf[3]);
            for (int k = 0; k < len; k++)
			{
				check ^= msg[k];
				SendBuf[i++] = msg[k];
			}
			SendBuf[i++] = check;

            port.Write(SendBuf, 0, i);

            return 0;
		}

		/// <summary>
		/// Any exception, such as a read timeout, becomes -1, so callers can tell failures from
		/// byte values 0 to 255.
		/// </summary>
		private int ReadCom(System.IO.Ports.SerialPort port)
		{
			byte c;
            try {
                c = (byte) port.ReadByte();
            } catch { 
				return -1;
			}

			return c;
		}

		/// <summary>
		/// On entry len is the capacity of buf, and on success it becomes the payload size. Returns
		/// the negative codes listed on Selecting, or EOT.
		/// </summary>
		private int WaitForPacket(System.IO.Ports.SerialPort port, out int to, byte [] buf, ref int len)
		{
			int i, k;
			to = 0;

			int count = 0;
			while(true) 
			{
				// Gives up after 51 bytes without a sync byte.
				if (count++ > 50) return -2;
				if ((i = ReadCom(port)) < 0) {
					return -3;
				}
				// A bare EOT before the sync byte counts as a complete one-byte reply, and the
				// address is left at 0.
				if (i == EOT) {
					len = 1;
					buf[0] = EOT;
					return EOT;
				}
				if ( i == 0xFF ) break;
			}
			if ((i = ReadCom(port)) < 0)
				return -4;
			to = i;

			byte check;
			check = (byte) i;

			if ((i = ReadCom(port)) < 0)
				return -5;
			int size = i;
			check ^= (byte) i;

			if ((i = ReadCom(port)) < 0)
				return -5;
			check ^= (byte) i;
			size += (i) * 0x100;
			// A declared size larger than the caller's capacity is refused before any payload is
			// read.
			if (size > len)
				return -6;

			for (k = 0; k < size; k++) {
				if ((i = ReadCom(port)) < 0)
					return -7;
				check ^= (buf[k] = (byte) i);
			}
			if ((i = (ReadCom(port))) < 0)
				return -8;
			if (check != i) {
				return -9;
			}
			len = size;
			// A one-byte NAK payload passes the check but is reported as a refusal.
			if (len == 1 && buf[0] == NAK)
				return -10;

			return 0;
		}

		/// <summary>
		/// funzione di comunicazione dati con il selezionato.
		/// restituisce:
		/// 
		/// 0  = ok
		/// 
		/// -1 = pacchetto troppo grande per l'invio
		/// -2 = sync non trovato in ricezione
		/// da -3 a -9 = errore in ricezione
		/// -10 = ricevuto NAK
		/// -12 = risposta con indirizzo diverso da 0
		/// -99 = eccezione
		/// 4 = ricevuto EOT
		/// </summary>
		public int Selecting(System.IO.Ports.SerialPort port, byte address, byte [] buf, ref int len, int maxlen)
		{
			int j, r;

			lock (SyncObj ) {		// multithread
				try {
                    // Drops leftover bytes, such as a late reply to an earlier exchange, so they
                    // are not parsed as this reply.
                    port.DiscardInBuffer();
						
					if ((r = SendPacket(port, address, buf, len)) < 0) {
						FireBadComEvent(port, address);
						return r;
					}
					// The reply overwrites the request in buf. From here len is the capacity, and
					// on success it becomes the reply length.
					len = maxlen;
					r = WaitForPacket(port, out j, buf, ref len);
					// An EOT reply returns 4, and it fires BadComEvent because it is nonzero.
					if (r != 0) {
						FireBadComEvent(port, address);
						return r;
					}
					// Replies must carry address 0 whatever device was addressed.
					if (j != 0) {
						FireBadComEvent(port, address);
						return -12;
					}
					FireGoodComEvent(port, address);
					return 0;
				} catch {
					return -99;
				}
			}
		}

		/// <summary>
		/// Chiede il modo di funzionamento del bootloader. 
		/// restituisce
		/// 
		/// -99 : errore
		/// </summary>
		public int DGAskRunMode(System.IO.Ports.SerialPort port, byte dst)
		{
			byte [] buf = new byte [30];
			buf[0] = DG_RUN_MODE;
			int r, len = 1;

			// The capacity passed is 29, the array's upper bound, not its length.
			r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
			if (r == 0) {
				// A valid reply is exactly two bytes, and the mode is its second byte.
				if (len == 2)
					return buf[1];
				return -99;
			}
			return r;
		}

		public int DGSetProgramMode(System.IO.Ports.SerialPort port, byte dst, int mode)
		{
			byte [] buf = new byte [30];
			buf[0] = DG_SET_PROGRAM_MODE;
			buf[1] = (byte) mode;
			int r, len = 2;

			r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
			return r;
		}

        public int DGReset(System.IO.Ports.SerialPort port, byte dst)
        {
            byte[] buf = new byte[30];
            buf[0] = DG_RESET;
            int r, len = 1;

            r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
            return r;
        }

        public int RestartInBootloader(System.IO.Ports.SerialPort port, byte dst)
        {
            byte[] buf = new byte[30];
            buf[0] = DG_RESTART_IN_BOOTLOADER;
            int r, len = 1;

            r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
            return r;
        }


        public int DGWriteFlashPage(System.IO.Ports.SerialPort port, byte dst, uint address)
		{
			byte [] buf = new byte [30];
			buf[0] = DG_WRITE_PAGE;
			// The 32-bit address goes into bytes 1 to 4, low byte first. DGEraseFlashPage,
			// DGWriteFlash and DGWriteBufferToFlash use the same layout.
			buf[1] = (byte) (address & 0xFF);
			address >>= 8;
			buf[2] = (byte) (address & 0xFF);
			address >>= 8;
			buf[3] = (byte) (address & 0xFF);
			address >>= 8;
			buf[4] = (byte) (address & 0xFF);
			int r, len = 5;

			// The reply may hold at most 10 bytes.
			r = Selecting(port, dst, buf, ref len, 10);
			return r;
		}

		
		public int DGEraseFlashPage(System.IO.Ports.SerialPort port, byte dst, uint address)
		{
			byte [] buf = new byte [30];
			buf[0] = DG_ERASE_PAGE;
			buf[1] = (byte) (address & 0xFF);
			address >>= 8;
			buf[2] = (byte) (address & 0xFF);
			address >>= 8;
			buf[3] = (byte) (address & 0xFF);
			address >>= 8;
			buf[4] = (byte) (address & 0xFF);
			int r, len = 5;

			r = Selecting(port, dst, buf, ref len, 10);
			return r;
		}
		
		public int SetMatricola(System.IO.Ports.SerialPort port, byte address, string matri, string modello)
		{
			byte [] buf = new byte [30];
			int r;

			buf[0] = MSG_SET_MATRICOLA;
			// Serial and model are each cut or zero-padded to 10 bytes. Each char keeps only its
			// low 8 bits.
			for (int i = 0; i < 10; i++)
			{
				if (i < matri.Length)
					buf[i+1] = (byte) matri[i];
				else
					buf[i+1] = (byte) 0;
			}
			for (int i = 0; i < 10; i++)
			{
				if (i < modello.Length)
					buf[i+1+10] = (byte) modello[i];
				else
					buf[i+1+10] = (byte) 0;
			}
			// 1 opcode byte + 10 + 10 = 21 payload bytes.
			r = 21;
			return Selecting(port, address , buf, ref r, 30);
		}

		public int SetTime(System.IO.Ports.SerialPort port, byte address)
		{
			byte [] buf = new byte [30];
			int r;
			DateTime t = DateTime.Now;

			buf[0] = MSG_SET_TIME;
			// Uses local time, and the year is sent modulo 100.
			buf[1] = (byte) t.Hour;
			buf[2] = (byte) t.Minute;
			buf[3] = (byte) t.Second;
			buf[4] = (byte) t.Day;
			buf[5] = (byte) t.Month;
			buf[6] = (byte) (t.Year % 100);
			r = 7;
			return Selecting(port, address, buf, ref r, 30);
		}

		public int AskRelease(System.IO.Ports.SerialPort port, byte dst, ST200ANUpdater.BostonInfo bi)
		{
			byte [] buf = new byte [30];
			buf[0] = MSG_ASK_RELEASE;
			int r, len = 1;

			r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
			if (r == 0) {
				// The expected layout is 23 bytes: version, release, a 10-byte serial and a
				// 10-byte model, after byte 0.
				if (len != 23)
					return -99;
				bi.Version = buf[1];
				bi.Release = buf[2];

				bi.Matricola = "";
				bi.Modello = "";
				// Every zero byte is skipped, not only trailing padding.
				for (int i = 0; i < 10; i++)
					if (buf[i+3] != 0)
						bi.Matricola += ((char) buf[i+3]).ToString();
				for (int i = 0; i < 10; i++)
					if (buf[i+13] != 0)
						bi.Modello += ((char) buf[i+13]).ToString();
			}
			return r;
		}

		public int AskDisplayLine(System.IO.Ports.SerialPort port, byte dst, int lineno, byte [] line)
		{
			byte [] buf = new byte [1000];
			buf[0] = MSG_ASK_LINE;
			buf[1] = (byte) lineno;
			int r, len = 2;

			r = Selecting(port, dst, buf, ref len, buf.GetUpperBound(0));
			if (r == 0) {
				// The line payload is 640 bytes after byte 0, so the caller's line array must hold
				// at least 640 bytes.
				if (len != 641)
					return -99;
				for (int i = 0; i < 640; i++)
					line[i] = buf[i+1];
			}
			return r;
		}

		public int DGWriteFlash(System.IO.Ports.SerialPort port, byte dst, uint address, byte [] buffer, int offset, int sz)
		{
			byte [] buf = new byte [300];
			buf[0] = DG_WRITE_FLASH;
			buf[1] = (byte) (address & 0xFF);
			address >>= 8;
			buf[2] = (byte) (address & 0xFF);
			address >>= 8;
			buf[3] = (byte) (address & 0xFF);
			address >>= 8;
			buf[4] = (byte) (address & 0xFF);
			// Data follows the 5-byte header in a 300-byte array, so sz above 295 throws.
			// Selecting catches that only if the exception occurs inside its call.
			for (int i = 0; i < sz; i++)
				buf[i+5] = buffer[i + offset];		// piazzo i dati
			int r, len = sz + 5;

			r = Selecting(port, dst, buf, ref len, 10);
			return r;
		}

        public int DGWriteBlockBuffer(System.IO.Ports.SerialPort port, byte dst, uint address, byte[] buffer, int offset, int sz)
        {
            byte[] buf = new byte[5000];
            int r;

            int temp = sz;
            buf[0] = DG_WRITE_BLOCK_BUFFER;
            // Only 16 address bits are sent. Bytes 3 and 4 carry the data length, low byte first,
            // unlike the other write commands.
            buf[1] = (byte)(address & 0xFF);
            address >>= 8;
            buf[2] = (byte)(address & 0xFF);
            buf[3] = (byte)(temp & 0xFF);
            temp >>= 8;
            buf[4] = (byte)(temp & 0xFF);
            // SendPacket refuses payloads over 4990 bytes, so sz can be at most 4985.
            for (int i = 0; i < sz; i++)
                buf[i + 5] = buffer[i + offset];		// piazzo i dati
            int  len = sz + 5;

            r = Selecting(port, dst, buf, ref len, 10);
            return r;
        }

        public int DGWriteBufferToFlash(System.IO.Ports.SerialPort port, byte dst, uint address)
        {
            byte[] buf = new byte [300];
            buf[0] = DG_WRITE_BUFFER_TO_FLASH;
            // Sent after the data has been staged with DGWriteBlockBuffer; it carries only the
            // target address.
            buf[1] = (byte)(address & 0xFF);
            address >>= 8;
            buf[2] = (byte)(address & 0xFF);
            address >>= 8;
            buf[3] = (byte)(address & 0xFF);
            address >>= 8;
            buf[4] = (byte)(address & 0xFF);
            int r, len = 5;

            r = Selecting(port, dst, buf, ref len, 10);
            return r;
        }

    }
}

namespace ST200ANUpdater
{
    /// <summary>
    /// Filled in by AskRelease from a 23-byte reply. Matricola and Modello are built from the
    /// non-zero bytes of their 10-byte fields.
    /// </summary>
    public class BostonInfo
	{ 
		public int Version;
		public int Release;
		public string Matricola;
		public string Modello;
    }
}
