/*
 * Reads and writes SPI flash on a USB HID device. Each request starts with a command byte, goes
 * out in pieces of up to 63 bytes, and each reply is checked against a trailing checksum byte.
 * Init must run first, because it creates the device object that every transfer uses. Reads under
 * 102400 bytes run on the caller's thread. Larger reads and all writes run on background threads,
 * fed through static parameter fields and start flags. Progress is reported through one shared
 * percent value. All state is static, so every instance shares one device, one pair of worker
 * threads and one progress value.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace usb_hid_dev
{
    public class V313_Flash
    {
        
        /// <summary>
        /// Command codes sent as the first byte of each request frame, numbered implicitly from 0
        /// to 3.
        /// </summary>
        private enum USB_CMD_Enum
        {
            USB_CMD_None = 0,
            USB_CMD_GetVersin,
            USB_CMD_ReadSpiFlash,
            USB_CMD_WriteSpiFlash,
        }

        /// <summary>
        /// Replaced by each OpendDevice call. Until Init has run, every send or receive
        /// dereferences null.
        /// </summary>
        private static usb_hid_dev usb_dev = null;

        /// <summary>
        /// The write address and data are handed from StartWriteSpiFlash to the write thread. The
        /// address advances by 264 after each chunk.
        /// </summary>
        private static UInt32  m_Address_Write;
        private static byte[] m_strSpiFlashData_Write;

        /// <summary>
        /// Until the first write this is an unstarted thread, so IsAlive is false and
        /// StartWriteSpiFlash creates and starts a fresh one.
        /// </summary>
        private static Thread m_t1_Write = new Thread(Thread_WriteSpiFlash);
        /// <summary>
        /// The start flag triggers one pass of the worker loop, and the run flag keeps the loop
        /// alive. Both are volatile because the caller's thread and the worker thread share them.
        /// </summary>
        private static volatile bool Start_To_Write = false;
        private static volatile bool m_Is_t1_run = false;

        private static Thread m_t2_Read = new Thread(Thread_ReadSpiFlash);
        private static volatile bool Start_To_Read = false;
        private static volatile bool m_Is_t2_run = false;

        /// <summary>
        /// Progress runs from 0 to 100. During a transfer it is updated at most about once a second
        /// and is set to 100 when the transfer ends. Get_SpiFlashData_by_Read spins on it.
        /// </summary>
        private static volatile float m_Do_Percent = 0;
        public float Get_D0_Percent()
        {
            return m_Do_Percent;
        }

        /// <summary>
        /// These read parameters and the result buffer are shared by the synchronous read path and
        /// the read thread. Address is advanced in place as chunks are read.
        /// </summary>
        private static UInt32 Address;
        private static UInt32 size;
        private static byte[] m_ReadData_to_Ret;

        //---------------------------------------------------------------------------

        public string Init()
        {
            // The empty string is returned both when the device cannot be opened and when no valid
            // version arrives within 10 seconds.
            if (!OpendDevice()) return "";
            return GetDeviceVersion();
        }

        private static bool OpendDevice()
        {
            Console.Write("\r\n_________________________\r\n");
            //打开USB
            usb_dev = new usb_hid_dev();
            if (usb_dev.Init() == false)
            {
                Console.Write("Error: usb hid init failed!!!\r\n");

                Debug.WriteLine("Error: usb hid init failed!!!\r\n");

                return false;
            }
            Console.Write("Open device success.\r\n");

            return true;
        }

        #region 获得设备固件版本号

        /// <summary>
        /// The bytes before the last are summed with byte wraparound and compared with the last
        /// byte. For example, {0xFF, 0x02, 0x01} sums to 0x101, which wraps to 0x01 and matches, so
        /// {0xFF, 0x02} is returned. An empty array would index -1 and throw, so callers check the
        /// length first.
        /// </summary>
        private static byte[] ChecksumThenRemoveIt(byte[] buf_in)
        {
            byte Checksum = 0;
            for (int i = 0; i < buf_in.Length - 1; i++)
            {
                Checksum += buf_in[i];
            }

            if (Checksum == buf_in[buf_in.Length - 1])
            {
                byte[] buf_out = new byte[buf_in.Length - 1];
                for (int i = 0; i < buf_in.Length - 1; i++) buf_out[i] = buf_in[i];
                return buf_out;
            }
            return null;
        }

        private static string GetDeviceVersion()
        {
            long start_tick = Environment.TickCount;

            const int total_tick = 10 * 1000;
            // Each attempt resends the version command, and attempts repeat until a valid reply
            // arrives or 10 seconds have passed.
            while ((Environment.TickCount - start_tick) < total_tick)
            {
                String strDeviceVersion = GetDeviceVersion_base();
                if (strDeviceVersion.Length > 0)
                {
                    return strDeviceVersion;
                }
            }
            return "";
        }

        private static string GetDeviceVersion_base()
        {
            Console.Write("\r\n_________________________\r\n");
            Console.Write("Get Device version\r\n");

            byte[] buf = new byte[1];
            buf[0] = (byte)USB_CMD_Enum.USB_CMD_GetVersin;
            SendBytes(buf, true);

            string strDeviceVersion = "";
            //收数据
            {
                // The version text is the single received buffer, checksum-verified and decoded
                // with Encoding.Default.
                byte[] buf_rcv0 = usb_dev.GetRcvBuf(1000);

                if ((buf_rcv0 != null) && (buf_rcv0.Length > 0))
                {
                    if ((buf_rcv0 = ChecksumThenRemoveIt(buf_rcv0)) != null)
                    {
                        strDeviceVersion = Encoding.Default.GetString(buf_rcv0);
                        Console.WriteLine("IN: " + strDeviceVersion);
                    }
                }
            }

            Console.Write("----------get versoin end-----------\r\n");

            return strDeviceVersion;
        }

        #endregion

        public void ReadSpiFlash(UInt32 Address_in, UInt32 size_in)
        {
            // Sizes under 102400 bytes are read here before returning. Larger sizes go to the read
            // thread, and this method returns at once. Either way the data comes from
            // Get_SpiFlashData_by_Read.
            if (size_in < 100*1024UL)
            {
                Address = Address_in;
                size = size_in;
                Console.Write("\r\n_________________________\r\n");

                Console.WriteLine("ReadSpiFlash(UInt32 Address, UInt32 size)\r\n");

                m_ReadData_to_Ret = new byte[size];

                long start_tick_1 = Environment.TickCount;

                long start_tick = Environment.TickCount;
                // The size is read in 264-byte chunks. For 1000 bytes the chunks are 264, 264, 264
                // and 208, read at Address, +264, +528 and +792.
                for (int i = 0; i < size; i += 264)
                {
                    if ((Environment.TickCount - start_tick) > 1000)
                    {
                        start_tick = Environment.TickCount;
                        // For example, after 528 of 1000 bytes the progress is 52.8.
                        m_Do_Percent = i * 100f / size;
                    }

                    int k = ((int)size - i) > 264 ? 264 : ((int)size - i);

                    byte[] buf = ReadSpiFlash_base(Address, (UInt32)k);
                    // On a failed chunk the result becomes null, but progress is still set to 100,
                    // so a waiting caller returns null instead of spinning.
                    if (buf == null) { m_ReadData_to_Ret = null; break; }
                    Address += 264;

                    for (int j = 0; j < k; j++)
                    {
                        m_ReadData_to_Ret[i + j] = buf[j];
                    }

                    
                }

                Console.WriteLine("Use {0}ms\r\n", Environment.TickCount - start_tick_1);

                // Progress reaches 100 here too, so Get_SpiFlashData_by_Read returns at once after
                // a synchronous read.
                m_Do_Percent = 100;

                Console.Write("----------read end -----------\r\n");
            }
            else
            {
                // Progress is reset before the thread is started, so a waiting caller does not see
                // a 100 left from the last transfer.
                m_Do_Percent = 0;
                Address = Address_in;
                size = size_in;
                // Once the last read was collected its thread is ending, and it is waited for, so
                // that it cannot miss this request.
                if (!m_Is_t2_run && m_t2_Read.IsAlive) m_t2_Read.Join();
                m_Is_t2_run = true;
                // A Thread object cannot start twice, so a new one is made when the last read's
                // thread has ended. Start_To_Read then triggers one pass of its loop.
                if (!m_t2_Read.IsAlive)
                {
                    m_t2_Read = new Thread(Thread_ReadSpiFlash);
                    m_t2_Read.Start();
                }
                // This is set last, after the parameters are stored and the thread is running,
                // because the thread's loop spins until it sees this flag.
                Start_To_Read = true;
            }

        }

        /// <summary>
        /// Busy-waits until the read reports 100 percent. It then clears the run flag so the read
        /// thread's loop exits. The data is null when a reply was missing or failed its checksum.
        /// </summary>
        public byte[] Get_SpiFlashData_by_Read()
        {
            while (m_Do_Percent < 100) { };
            m_Is_t2_run = false;

            return m_ReadData_to_Ret;
        }

        /// <summary>
        /// The loop spins while the run flag is set and performs one read per start flag, using the
        /// same chunked loop as the synchronous path. It exits once Get_SpiFlashData_by_Read clears
        /// the run flag.
        /// </summary>
        private static void Thread_ReadSpiFlash()
        {
            while (m_Is_t2_run)
            {
                if (Start_To_Read)
                {
                    // The flag is cleared before the read begins, so a request that sets it again
                    // during the read starts another pass.
                    Start_To_Read = false;

                    {
                        Console.Write("\r\n_________________________\r\n");

                        Console.WriteLine("ReadSpiFlash(UInt32 Address, UInt32 size)\r\n");

                        m_ReadData_to_Ret = new byte[size];

                        long start_tick_1 = Environment.TickCount;

                        long start_tick = Environment.TickCount;
                        for (int i = 0; i < size; i += 264)
                        {
                            if ((Environment.TickCount - start_tick) > 1000)
                            {
                                start_tick = Environment.TickCount;
                                m_Do_Percent = i * 100f / size;
                            }

                            int k = ((int)size - i) > 264 ? 264 : ((int)size - i);
                          
                            byte[] buf = ReadSpiFlash_base(Address, (UInt32)k);
                            if (buf == null) { m_ReadData_to_Ret = null; break; }
                            Address += 264;

                            for (int j = 0; j < k; j++)
                            {
                                m_ReadData_to_Ret[i + j] = buf[j];
                            }

                            
                        }

                        Console.WriteLine("Use {0}ms\r\n", Environment.TickCount - start_tick_1);

                        m_Do_Percent = 100;

                        Console.Write("----------read end -----------\r\n");
                    }

                }
                
            } //while
        }


        /// <summary>
        /// The request is 9 bytes: the command, then the address and the size, each as 4 bytes, low
        /// byte first. For example, address 0x00012345 is sent as 45 23 01 00.
        /// </summary>
        private static byte[] ReadSpiFlash_base(UInt32 Address, UInt32 size)
        {

            byte[] buf = new byte[9];
            buf[0] = (byte)USB_CMD_Enum.USB_CMD_ReadSpiFlash;

            buf[1] = (byte)Address;
            buf[2] = (byte)(Address >> 8);
            buf[3] = (byte)(Address >> 16);
            buf[4] = (byte)(Address >> 24);

            buf[5] = (byte)size;
            buf[6] = (byte)(size >> 8);
            buf[7] = (byte)(size >> 16);
            buf[8] = (byte)(size >> 24);

            SendBytes(buf, false);

            // If a reply is missing or fails its checksum, null is returned, and the read ends with
            // no data.
            byte[] buf_out = new byte[size];

            int k = 0;

            while (true)
            {
                // Each reply should hold size payload bytes plus one checksum byte. A full reply
                // fills buf_out in one pass.
                byte[] buf_return = ReceiveBytes((int)size + 1, false);

                if ((buf_return == null) || (buf_return.Length == 0) || ((buf_return = ChecksumThenRemoveIt(buf_return)) == null))
                {
                    return null;
                }

                for (int i = 0; i < buf_return.Length; i++) buf_out[k++] = buf_return[i];

                if (k >= size)
                {
                    break;
                }
            }


            return buf_out;
        }

        /// <summary>
        /// The write parameters are stored and the method returns at once. The caller follows
        /// progress through Get_D0_Percent.
        /// </summary>
        public void StartWriteSpiFlash(UInt32 Address_in, byte[] strSpiFlashData_in)
        {
            Console.Write("=============tStartWriteSpiFlash\r\n");
            m_Do_Percent = 0;
            m_Address_Write = Address_in;
            m_strSpiFlashData_Write = strSpiFlashData_in;
            Console.Write("thread isalive = {0}\r\n", m_t1_Write.IsAlive);
            Console.Write("thread sta = {0}\r\n", m_t1_Write.ThreadState);

            {
                // As with reads, the thread of the last write is waited for while it ends, and a
                // new one is made.
                if (!m_Is_t1_run && m_t1_Write.IsAlive) m_t1_Write.Join();
                m_Is_t1_run = true;
                if (!m_t1_Write.IsAlive)
                {
                    m_t1_Write = new Thread(Thread_WriteSpiFlash);
                    m_t1_Write.Start();
                }
                Start_To_Write = true;
            }

            return;
        }

        /// <summary>
        /// The data is written in 264-byte chunks, each at the current write address, which then
        /// advances by 264. For 600 bytes the chunks are 264, 264 and 72, written at A, A+264 and
        /// A+528. The loop ends after one write, because the pass clears the run flag.
        /// </summary>
        public static void Thread_WriteSpiFlash()
        {
            while (m_Is_t1_run)
            {
                if (Start_To_Write)
                {
                    Start_To_Write = false;

                    {
                        {
                            {
                                Console.Write("\r\n_________________________\r\n");

                                Console.WriteLine("WriteSpiFlash(UInt32 Address, byte[] strSpiFlashData)\r\n");

                                long start_tick_1 = Environment.TickCount;

                                long start_tick = Environment.TickCount;
                                for (int i = 0; i < m_strSpiFlashData_Write.Length; i += 264)
                                {
                                    if ((Environment.TickCount - start_tick) > 1000)
                                    {
                                        start_tick = Environment.TickCount;
                                        m_Do_Percent = i * 100f / m_strSpiFlashData_Write.Length;
                                    }

                                    int k = (m_strSpiFlashData_Write.Length - i) > 264 ? 264 : (m_strSpiFlashData_Write.Length - i);


                                    byte[] buf = new byte[k];
                                    for (int j = 0; j < k; j++) buf[j] = m_strSpiFlashData_Write[i + j];

                                    // The outcome of each chunk is not checked, so progress still
                                    // reaches 100 after failed chunks.
                                    WriteSpiFlash_base(m_Address_Write, buf, true);
                                    m_Address_Write += 264;


                                }

                                Console.WriteLine("Use {0}ms\r\n", Environment.TickCount - start_tick_1);

                                // The thread ends after this write. The flag is cleared before
                                // the percent reaches 100, so the next write waits for it to end.
                                m_Is_t1_run = false;
                                m_Do_Percent = 100;

                                Console.Write("----------write end -----------\r\n");
                            }
                        }
                    }
                } //if(Start_To_Write)
            } //while
        }

        /// <summary>
        /// The frame is the command byte, the address as 4 bytes low byte first, the data, and a
        /// checksum byte that is the wrapped sum of all the bytes before it. A 264-byte chunk gives
        /// a 270-byte frame.
        /// </summary>
        private static void WriteSpiFlash_base(UInt32 Address, byte[] strSpiFlashData, bool IsDisplayUsbData)
        {
            uint size = (uint)strSpiFlashData.Length;
            byte[] buf = new byte[5 + size + 1];

            buf[0] = (byte)USB_CMD_Enum.USB_CMD_WriteSpiFlash;
            buf[1] = (byte)Address;
            buf[2] = (byte)(Address >> 8);
            buf[3] = (byte)(Address >> 16);
            buf[4] = (byte)(Address >> 24);

            for (int i = 0; i < size; i++)
            {
                buf[5 + i] = strSpiFlashData[i];
            }
            byte Checksum = 0;
            for (int i = 0; i < (buf.Length - 1); i++) Checksum += buf[i];
            buf[buf.Length - 1] = Checksum;


            SendBytes(buf, false);

            // One received buffer is fetched and discarded, so the device's answer is not
            // examined.
            usb_dev.GetRcvBuf(1000);
        }


        //---------------------------------------------------
        private static void SendBytes(byte[] buf, bool IsDisplayUsbData)
        {
            // The buffer is cut into pieces of 63 bytes, with the remainder last. For a 270-byte
            // write frame, 270 / 63 = 4 gives five pieces: four of 63 bytes and one of 270 % 63 =
            // 18 bytes. A 9-byte read request is sent as one piece.
            int total_len = buf.Length / 63 + 1;
            for (int i = 0; i < total_len; i++)
            {
                int size = (i == (total_len - 1) ? (buf.Length % 63) : 63);
                byte[] buf_wr = new byte[size];

                for (int j = 0; j < size; j++)
                {
                    buf_wr[j] = buf[63 * i + j];
                }

                usb_dev.Send(buf_wr);
            }
        }

        /// <summary>
        /// Received buffers are appended until size bytes are gathered, and any extra bytes in the
        /// last buffer are dropped. If size bytes do not arrive within about 2000 ms, null is
        /// returned and the partial data is lost.
        /// </summary>
        private static byte[] ReceiveBytes(int size, bool IsDisplayUsbData)
        {
            byte[] buf_rcv = new byte[size];

            int i = 0;
            long start_tick = Environment.TickCount;
            while ((Environment.TickCount - start_tick) < 2000)
            {
                byte[] buf_return = usb_dev.GetRcvBuf(1000);

                for (int j = 0; ((buf_return != null) && (j < buf_return.Length)); j++)
                {
                    if (i < size) buf_rcv[i++] = buf_return[j];

                } //读取一帧数据

                if (i >= size) return buf_rcv;
            }

            if (IsDisplayUsbData) Console.WriteLine("Error: ReceiveBytes is null!!! {0} {1}", i, size);

            return null;
        }
        //---------------------
        private static string u32_to_string(UInt32 data)
        {
            // The value is laid out as 4 bytes, low byte first, and decoded with Encoding.Default.
            byte[] buf = new byte[4];
            buf[0] = (byte)data;
            buf[1] = (byte)(data >> 8);
            buf[2] = (byte)(data >> 16);
            buf[3] = (byte)(data >> 24);
            string strRetVal = Encoding.Default.GetString(buf);
            return strRetVal;
        }
        private static byte hex_to_asc(byte ch_in)
        {
            int ch = ch_in;
            // Nibbles 0 to 15 become '0' to '9' and 'A' to 'F', so 11 becomes 'B'. Inputs above 15
            // map past 'F'.
            if (ch <= 9) ch += '0';
            else ch = ch - 10 + 'A';
            return (byte)ch;
        }
        /// <summary>
        /// Each character's low byte becomes two hex digits and a space, so "A" (0x41) becomes "41
        /// ". The byte cast drops any higher bits of a character.
        /// </summary>
        private static string hex_to_print_format(string str_in)
        {
            byte[] buf_out = new byte[str_in.Length * 3];

            for (int i = 0; i < str_in.Length; i++)
            {
                byte ch = (byte)str_in[i];
                buf_out[i * 3 + 0] = hex_to_asc((byte)(ch >> 4));
                buf_out[i * 3 + 1] = hex_to_asc((byte)(ch & 0xf));
                buf_out[i * 3 + 2] = (byte)' ';
            }
            string str_out = Encoding.Default.GetString(buf_out);
            return str_out;
        }

        /// <summary>
        /// Each byte becomes two hex digits and a space, so {0x0F, 0xA0} becomes "0F A0 ".
        /// </summary>
        private static string hex_to_print_format(byte[] buf_in)
        {
            byte[] buf_out = new byte[buf_in.Length * 3];

            for (int i = 0; i < buf_in.Length; i++)
            {
                byte ch = buf_in[i];
                buf_out[i * 3 + 0] = hex_to_asc((byte)(ch >> 4));
                buf_out[i * 3 + 1] = hex_to_asc((byte)(ch & 0xf));
                buf_out[i * 3 + 2] = (byte)' ';
            }
            string str_out = Encoding.Default.GetString(buf_out);
            return str_out;
        }
    }
}
