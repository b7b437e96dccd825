/*
 * Reads bracketed hexadecimal text from a serial port, decodes each complete packet into bytes and
 * queues it through PacketQueue. Init must run before Start, because it sets the port name and
 * attaches the receive handler.
 */
using HomeTech.Sensors;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace HomeTech.HomeCommun
{
    public class CmnSerPort
    {
        static SerialPort serialPort = new SerialPort();

        public static void Init()
        {
            serialPort.BaudRate = 115200;
            serialPort.DataBits = 8;
            serialPort.PortName = AppGlobal.CmnSerPort;
            serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPortOnDataReceived);
        }

        static char charReceived = '\0';
        static StringBuilder sb = new StringBuilder();

        static void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (e.EventType == SerialData.Chars)
            {
                while (serialPort.BytesToRead > 0)
                {
                    charReceived = (char)serialPort.ReadChar();
                    // An opening bracket discards anything collected so far, so a partial packet
                    // is dropped when a new one begins.
                    if (charReceived == '[') { sb.Clear(); }
                    sb.Append(charReceived);
                    if (charReceived == ']')
                    {
                        ZpracujPaket(sb.ToString());
                        sb.Clear();
                    }
                }
            }
        }

        static byte[] paketBytes = new byte[40];
        static void ZpracujPaket(string paketStr)
        {
            // The leading bracket is skipped and pairs of hex digits follow, e.g. "[0A1234]" has 8
            // characters and gives 3 bytes; integer division leaves out the closing bracket.
            int count = (paketStr.Length - 1) / 2;
            if (count > paketBytes.Length)
            {
                return;
            }
            Array.Clear(paketBytes, 0, paketBytes.Length);
            for (int pos = 0; pos < count; pos++)
            {
                if (!byte.TryParse(paketStr.Substring(1 + pos * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out paketBytes[pos]))
                {
                    return;
                }
            }
            // The first byte counts the bytes after it, so it plus one are queued (0A queues 11).
            // The total must fit the 40-byte buffer, and bytes past the parsed text are zero from
            // the clear.
            if (paketBytes[0] + 1 > paketBytes.Length)
            {
                return;
            }
            PacketQueue.ToQueue(paketBytes, 0, paketBytes[0]+1);
        }

        public static void Start()
        {
            serialPort.Open();
        }
        public static void Stop()
        {
            if (serialPort.IsOpen)
                serialPort.Close();
        }
    }
}
