using System;
using System.Threading;

namespace Prog_9022РТ018.Model.Hardware
{
    /// <summary>
    /// Raised when a programmer command gets no valid reply or reports an error.
    /// </summary>
    public class ProgrammatorException : Exception
    {
        public ProgrammatorException(String msg) : base(msg) { }
    }

    /// <summary>
    /// Класс программатора ИППМ "КВН РТ3"
    /// </summary>
    public class Programmator : BaseVM, IProgrammator
    {
        #region Private members

        /// <summary>
        /// Класс, для обмена данными с клиентом по одному сектору
        /// </summary>
        private Sector sector;

        /// <summary>
        /// Объем данных слова информации
        /// </summary>
        private const int word_len = 6;

        /// <summary>
        /// Количество операций в цикле чтения/записи.
        /// </summary>
        private const int op_num = 2048;

        /// <summary>
        /// Количество слов, обрабатываемых в одном цикле чтения/записи
        /// </summary>
        private const int words_per_op = 64;

        /// <summary>
        /// Буфер для ответа от клиента
        /// </summary>
        private byte[] rxBuf;

        /// <summary>
        /// Буфер для запроса к клиенту
        /// </summary>
        private byte[] txBuf;

        /// <summary>
        /// Sequence number sent with every command. It increases after each successful sector write
        /// and wraps at 65535.
        /// </summary>
        private ushort cmdCounter;

        private bool isconnected;

        /// <summary>
        /// Тип команд, которые поддерживает программатор
        /// </summary>
        private enum Commands : byte
        {
            /// <summary>
            /// Включить питание питание ИППМ
            /// </summary>
            power_on = 0x2,

            /// <summary>
            /// Выключить питание ИППМ
            /// </summary>
            power_off = 0x3,

            /// <summary>
            /// Чтение в непрерывном режиме
            /// </summary>
            read_auto = 0x4,

            /// <summary>
            /// Запись прошивки в ИППМ
            /// </summary>
            write = 0x6,

            /// <summary>
            /// Получить идентификатор ИППМ
            /// </summary>
            get_id = 0x7,

            /// <summary>
            /// Подстроить время программирования бита
            /// </summary>
            tune_prog_time = 0x8
        }
        #endregion

        #region Public members

        public bool IsConnected
        {
            get { return isconnected; }
            set { isconnected = value; notify("IsConnected"); }
        }

        public event Action<object, object> onError;

        /// <summary>
        /// Конструктор
        /// </summary>
        public Programmator()
        {
            sector = new Sector("Fenbevel USB Programmator FENVOVEL RT3");
            sector.DeviceDetected += onDetected;
            rxBuf = new byte[sector.Size];
            txBuf = new byte[sector.Size];
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Установка типа команды клиенту
        /// </summary>
        /// <param name="cmd">Запрашиваемая команда</param>
        private void setCommand(Commands cmd)
        {
            // Обнуляем буфер для записи
            Array.Clear(txBuf, 0, txBuf.Length);

            // Command header layout: counter low byte at 32, high byte at 33, command code at 34.
            txBuf[32] = (byte)cmdCounter;              // GenCnt[7:0]
            txBuf[33] = (byte)(cmdCounter >> 8);   // GenCnt[15:8]
            txBuf[34] = (byte)cmd;  // comm

            // The default timeout 9 goes with the default 30 ms bit time. TuneProgramTime uses the
            // same pairing, 9 with 30 and 36 with 120, which is 0.3 per ms.
            txBuf[40] = 0x9;   // TimeOut

            // По умолчанию время программирования 30 мс
            txBuf[41] = 30;     // ProgTime = 30 мс
        }
        /// <summary>
        /// Проверка битов ошибок
        /// </summary>
        /// <returns>true - ошибок нет</returns>
        private bool checkErrorBits()
        {
            // Every flag is checked even after one fails, so each error is reported separately.
            bool res = true;
            //Byte35
            // D0
            if ((rxBuf[35] & 0x1) == 0)
            {
                onError?.Invoke(this, Errors.usb_fail);
                res = false;
            }

            //Byte36
            byte byte36 = rxBuf[36];
            // D7 - UCC_Error
            if ((byte36 & 0x80) != 0)
            {
                onError?.Invoke(this, Errors.last_cmd);
                res = false;
            }

            // D6 - Comm_Error
            if ((byte36 & 0x40) != 0)
            {
                onError?.Invoke(this, Errors.data_transfer);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// ucc checks the PowerEnable bit and uddext checks the external power bit. Each missing
        /// supply raises its own error.
        /// </summary>
        private bool checkPower(bool ucc, bool uddext)
        {
            bool res = true;
            //Byte 36
            // D0 - PowerEnable
            byte byte36 = rxBuf[36];

            if (ucc && ((byte36 & 0x1) == 0))
            {
                onError?.Invoke(this, Errors.no_ucc);
                res = false;
            }

            // D1 - ExtrnlPowerEn
            if (uddext && ((byte36 & 0x2) == 0))
            {
                onError?.Invoke(this, Errors.no_udd_ext);
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Чтение и проверка ответа на команду
        /// </summary>
        /// <param name="ucc">Проверять подачу питания в ИППМ</param>
        /// <returns>true - ошибок нет</returns>
        private bool checkReplyIsOk(bool ucc = true)
        {
            bool res = true;

            // Считывание сектора
            Array.Clear(rxBuf, 0, rxBuf.Length);

            if (!sector.ReadSector(ref rxBuf))
            {
                // Таймаут считывания сектора
                onError?.Invoke(this, Errors.usb_read);
                res = false;
            }

            if (res)
            {
                // Проверяем бит ошибки и подачу питания в ИППМ
                res = checkErrorBits() & checkPower(ucc, false);
            }

            return res;
        }

        /// <summary>
        /// Запись сектора с проверкой и обработкой ошибок
        /// </summary>
        /// <returns>true, если нет ошибок</returns>
        private bool writeSector()
        {
            // Запись сектора
            if (!sector.WriteSector(txBuf))
            {
                onError?.Invoke(this, Errors.usb_write);
                return false;
            }

            // The counter advances as soon as the sector is written, even if the reply check below
            // fails.
            cmdCounter++;

            if (!checkReplyIsOk())
            {
                return false;
            }
            return true;
        }
        #endregion

        #region Callbacks
        private void onDetected(bool e)
        {
            IsConnected = e;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Unpacks 6-byte big-endian groups into 48-bit words. Trailing bytes that do not fill a
        /// whole group are ignored.
        /// </summary>
        private ulong[] getWords(byte[] rd)
        {
            ulong[] res = new ulong[rd.Length / word_len];

            for (int i = 0; i < res.Length; ++i)
            {
                // Сборка 48-битного слова
                res[i] = ((ulong)rd[i * word_len + 0] << 40)
                    | ((ulong)rd[i * word_len + 1] << 32)
                    | ((ulong)rd[i * word_len + 2] << 24)
                    | ((ulong)rd[i * word_len + 3] << 16)
                    | ((ulong)rd[i * word_len + 4] << 8)
                    | rd[i * word_len + 5];
            }
            return res;
        }
        private byte[] getBytes(ulong[] wr)
        {
            // 768 KiB = 2048 ops x 64 words x 6 bytes, the exact span the Write loop sends.
            int MAX_LEN = op_num * words_per_op * word_len;
            // LEN * WORD_LEN <= MAX_LEN
            if (MAX_LEN < wr.Length * word_len)
                throw new ArgumentException("Неверный объем данных для записи.");

            // The buffer is always full size. Words beyond wr.Length go out as zeros.
            byte[] res = new byte[MAX_LEN];

            for (int i = 0; i < wr.Length; ++i)
            {
                res[i * word_len + 0] = (byte)(wr[i] >> 40);
                res[i * word_len + 1] = (byte)(wr[i] >> 32);
                res[i * word_len + 2] = (byte)(wr[i] >> 24);
                res[i * word_len + 3] = (byte)(wr[i] >> 16);
                res[i * word_len + 4] = (byte)(wr[i] >> 8);
                // The lowest byte of each word is always sent as zero, whatever the input holds.
                res[i * word_len + 5] = 0;

            }
            return res;
        }
        #endregion

        #region Public methods
        public void Close()
        {
        }

        public void Open()
        {
            sector.Detect();
        }

        /// <summary>
        /// Выключение питания ИППМ
        /// </summary>
        public void PowerOFF()
        {
            setCommand(Commands.power_off);
            // Power-off reads its reply and checks only the error flags and not the power bits,
            // because power is expected to be gone after this command.
            bool ok = sector.WriteSector(txBuf);
            if (ok)
            {
                cmdCounter++;
                ok = checkReplyIsOk(false);
            }
            else
            {
                onError?.Invoke(this, Errors.usb_write);
            }

            if (!ok)
                throw new ProgrammatorException("Не удалось выключить напряжение питания.");
        }

        /// <summary>
        /// Включение питания ИППМ
        /// </summary>
        /// <param name="udd">Источник питания</param>
        /// <param name="lo_or_hi">Уровень напряжения внешнего источника</param>
        public void PowerON(Udd udd, Udd_Ext lo_or_hi)
        {
            setCommand(Commands.power_on);
            // The source and level flags are combined into one byte, so the two enums must use
            // non-overlapping bits.
            txBuf[39] = (byte)((byte)udd | (byte)lo_or_hi);

            bool ok = writeSector();
            if (ok)
            {
                // checkReplyIsOk reads one more sector after the one writeSector already read and
                // checks the error flags and PowerEnable; the external supply is checked here.
                ok = checkReplyIsOk() & checkPower(false, udd == Udd.Ext);
            }

            if (!ok)
                throw new ProgrammatorException("Не удалось включить напряжение питания.");
        }

        /// <summary>
        /// Чтение идентификатора микросборки
        /// </summary>
        /// <returns>true - идентификатор совпадает с ожидаемым</returns>
        public bool CheckID()
        {
            setCommand(Commands.get_id);
            bool res = writeSector();
            if (res)
            {
                byte id1_a = rxBuf[42];
                byte id2_a = rxBuf[45];
                byte id1_b = rxBuf[43];
                byte id2_b = rxBuf[46];
                byte id1_c = rxBuf[44];
                byte id2_c = rxBuf[47];

                // The ID bytes are sent three times. All three copies must agree and match the
                // expected pair of values. A mismatch returns false rather than throwing.
                res = id1_a == id1_b && id1_b == id1_c
                    && id2_a == id2_b && id2_b == id2_c
                    && (id1_a == 30 && id2_a == 247);
            }
            else
            {
                throw new ProgrammatorException("Не удалось прочесть ID микросборки.");
            }
            return res;
        }

        /// <summary>
        /// Установка времени программирования бита
        /// </summary>
        /// <param name="time">Время программирования</param>
        /// <param name="timeout">Соответствующий таймаут</param>
        public void TuneProgramTime(ProgTime time, ref byte timeout)
        {
            setCommand(Commands.tune_prog_time);
            switch (time)
            {
                // Any other ProgTime leaves the timeout unchanged and sends the default 30 ms.
                case ProgTime._30:
                    timeout = 9;
                    txBuf[41] = 30;
                    break;

                case ProgTime._120:
                    timeout = 36;
                    txBuf[41] = 120;
                    break;
            }

            if (!writeSector())
                throw new ProgrammatorException("Не удалось установить время программирования бита.");
        }

        /// <summary>
        /// Чтение всей микросборки в непрерывном режиме
        /// </summary>
        public ulong[] Read(CancellationTokenSource cts, IProgress<object> progress)
        {
            byte[] rd = new byte[op_num * words_per_op * word_len];

            setCommand(Commands.read_auto);
            // Offset 0 means the continuous read starts from the beginning of the chip.
            txBuf[37] = 0;
            txBuf[38] = 0;

            bool ok = sector.WriteSector(txBuf);
            if (!ok)
                onError?.Invoke(this, Errors.usb_write);

            // One command starts the whole continuous read. The loop below then only collects
            // reply sectors.
            cmdCounter++;

            // A single & with a bool operand is a plain logical AND here. The loop stops at the
            // first bad reply.
            for (int op = 0; op < op_num & ok; op++)
            {
                cts.Token.ThrowIfCancellationRequested();

                ok = checkReplyIsOk();
                if (ok)
                {
                    // The word data begins at byte 128 of each reply sector. Each sector holds 64
                    // words of 6 bytes, which is 384 bytes.
                    Array.Copy(rxBuf, 128, rd, op * words_per_op * word_len, words_per_op * word_len);
                    // Progress runs from 0 to just below 100. The last report is 2047 x 100 /
                    // 2048.
                    progress?.Report(op * 100f / op_num);
                }
            }

            if (!ok)
                throw new ProgrammatorException("Не удалось выполнить операцию чтения.");

            return getWords(rd);
        }

        /// <summary>
        /// Запись слов в микросборку
        /// </summary>
        public void Write(ulong[] words, byte wrtimeout, CancellationTokenSource cts, IProgress<object> progress)
        {
            // getBytes throws ArgumentException before anything is sent if there are too many
            // words.
            byte[] wr = getBytes(words);
            bool ok = true;

            for (int op = 0; op < op_num & ok; op++)
            {
                cts.Token.ThrowIfCancellationRequested();

                setCommand(Commands.write);
                // Little-endian block number. Each op writes 64 words, starting at byte 128 of the
                // sector.
                txBuf[37] = (byte)op;
                txBuf[38] = (byte)(op >> 8);
                // Replaces the default timeout with the one matching the current bit time.
                txBuf[40] = wrtimeout;
                Array.Copy(wr, op * words_per_op * word_len, txBuf, 128, words_per_op * word_len);

                ok = writeSector();
                progress?.Report(op * 100f / op_num);
            }

            if (!ok)
                throw new ProgrammatorException("Не удалось выполнить операцию записи.");
        }
        #endregion
    }
}
