// Stand-in for the USB programmer and the chip in its socket, used by the tests in place of
// src/Model/Hardware/Sector.cs: neither the device nor a chip is on this machine. The device's
// state is static and set by a test; it answers commands as the real device does.
using System;

namespace Prog_9022РТ018.Model.Hardware
{
    public class Sector
    {
        /// <summary>
        /// The programmer is plugged in.
        /// </summary>
        public static bool Connected;

        /// <summary>
        /// The chip in the socket, 131072 words of 48 bits, or null for an empty socket.
        /// </summary>
        public static ulong[] Chip;

        /// <summary>
        /// The external supply is present.
        /// </summary>
        public static bool ExternalSupply;

        /// <summary>
        /// The bit programming time, in ms, that the chip needs.
        /// </summary>
        public static byte ChipProgTime = 30;

        /// <summary>
        /// The device sets the error flag in its replies.
        /// </summary>
        public static bool ErrorFlag;

        private static bool power;
        private static bool powerExt;
        private static byte progTime = 30;
        private static byte[] reply = new byte[512];
        private static int autoBlock = -1;

        public int Size => 512;

        public event Action<bool> DeviceDetected;

        public Sector(string name) { }

        public void Detect()
        {
            DeviceDetected?.Invoke(Connected);
        }

        public bool ReadSector(ref byte[] buf)
        {
            if (!Connected) return false;
            if (autoBlock >= 0)
            {
                setStatus();
                for (int w = 0; w < 64; w++)
                    putWord(reply, 128 + w * 6, Chip == null ? 0 : Chip[autoBlock * 64 + w]);
                autoBlock++;
            }
            Array.Copy(reply, buf, Size);
            return true;
        }

        public bool WriteSector(byte[] buf)
        {
            if (!Connected) return false;
            autoBlock = -1;
            Array.Clear(reply, 0, reply.Length);
            int block = buf[37] | buf[38] << 8;
            switch (buf[34])
            {
                case 0x2:   // power_on
                    power = true;
                    powerExt = (buf[39] & (byte)Udd.Ext) != 0 && ExternalSupply;
                    break;
                case 0x3:   // power_off
                    power = powerExt = false;
                    break;
                case 0x4:   // read_auto
                    autoBlock = block;
                    break;
                case 0x6:   // write
                    if (Chip != null && power && progTime >= ChipProgTime)
                        for (int w = 0; w < 64; w++)
                            Chip[block * 64 + w] |= getWord(buf, 128 + w * 6);
                    break;
                case 0x7:   // get_id
                    if (Chip != null && power)
                        for (int i = 0; i < 3; i++)
                        {
                            reply[42 + i] = 30;
                            reply[45 + i] = 247;
                        }
                    break;
                case 0x8:   // tune_prog_time
                    progTime = buf[41];
                    break;
            }
            setStatus();
            return true;
        }

        private static void setStatus()
        {
            reply[35] = 0x1;
            reply[36] = (byte)((power ? 0x1 : 0) | (powerExt ? 0x2 : 0) | (ErrorFlag ? 0x40 : 0));
        }

        private static ulong getWord(byte[] buf, int at)
        {
            ulong w = 0;
            for (int i = 0; i < 6; i++) w = w << 8 | buf[at + i];
            return w;
        }

        private static void putWord(byte[] buf, int at, ulong w)
        {
            for (int i = 5; i >= 0; i--, w >>= 8) buf[at + i] = (byte)w;
        }
    }
}
