using System;
using System.Collections.Concurrent;
using System.Threading;
using USBHIDControl;

namespace usb_hid_dev
{
    /// <summary>
    /// The V313 board as a HID device: each output report carries one chunk of a frame, and a
    /// background thread queues the payload of every input report that arrives.
    /// </summary>
    public class usb_hid_dev
    {
        // The ids that the board reports in its HID attributes.
        private const ushort VendorID = 0x1209;
        private const ushort ProductID = 0x3313;

        private HidDevice m_hid = new HidDevice();
        private BlockingCollection<byte[]> m_RcvQueue = new BlockingCollection<byte[]>();

        public bool Init()
        {
            if (!m_hid.Open(VendorID, ProductID)) return false;

            Thread t = new Thread(Thread_Receive);
            t.IsBackground = true;
            t.Start();
            return true;
        }

        /// <summary>
        /// Sends up to 63 bytes, possibly none, as one report: report id 0, the length, the bytes.
        /// </summary>
        public void Send(byte[] buf)
        {
            byte[] report = new byte[m_hid.Caps.OutputReportByteLength];
            report[1] = (byte)buf.Length;
            Array.Copy(buf, 0, report, 2, buf.Length);
            m_hid.Write(report);
        }

        /// <summary>
        /// Returns the next received payload, or null when none arrives within timeout_ms.
        /// </summary>
        public byte[] GetRcvBuf(int timeout_ms)
        {
            byte[] buf;
            return m_RcvQueue.TryTake(out buf, timeout_ms) ? buf : null;
        }

        private void Thread_Receive()
        {
            byte[] report = new byte[m_hid.Caps.InputReportByteLength];
            while (m_hid.Read(report))
            {
                // The report holds its id, the payload's length, then the payload.
                byte[] buf = new byte[report[1]];
                Array.Copy(report, 2, buf, 0, buf.Length);
                m_RcvQueue.Add(buf);
            }
        }
    }
}
