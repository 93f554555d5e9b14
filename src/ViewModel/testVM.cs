/*
 * Runs a step-by-step bench check of the programmer and chip, with each Test1–Test11 flag shown in
 * the view and starting false. Operator buttons mark manual steps as passed and start the next
 * hardware action. Confirming step 3 powers the chip from the internal supply, and step 4 starts
 * the ID polling loop. If that loop ends as a pass, internal power is reapplied. Steps 6 and 7
 * then switch to the external supply at low and high level, and step 8 reruns the ID loop for
 * Test9, while steps 10 and 11 verify against a file and write one word on their own. The shared
 * cts field lets the close button and the finalizer stop a running ID loop, and a USB change
 * re-detects the device and clears every result when it is gone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Prog_9022РТ018.ViewModel
{
    public class testVM : BaseVM, IUsbListener
    {
        /// <summary>
        /// failed and passed are the false and true values that every test flag is assigned and
        /// compared with; failed is only read here, so it stays false.
        /// </summary>
        private bool failed;
        private bool passed = true;
        /// <summary>
        /// Replaced by each runTest5 call; closeCmd and the finalizer cancel whichever source was
        /// created last, which stops an ID loop that is still running.
        /// </summary>
        private CancellationTokenSource cts;
        private progressVM progress;

        #region Свойства

        private bool test1; // Подача питания, USB кабель
        public bool Test1
        {
            get { return test1; }
            set { test1 = value; notify("Test1"); }
        }

        private bool test2;
        public bool Test2
        {
            get { return test2; }
            set { test2 = value; notify("Test2"); }
        }

        private bool test3;
        public bool Test3
        {
            get { return test3; }
            set { test3 = value; notify("Test3"); }
        }

        private bool test4;
        public bool Test4
        {
            get { return test4; }
            set { test4 = value; notify("Test4"); }
        }

        private bool test5;
        public bool Test5
        {
            get { return test5; }
            set { test5 = value; notify("Test5"); }
        }

        private bool test6;
        public bool Test6
        {
            get { return test6; }
            set { test6 = value; notify("Test6"); }
        }

        private bool test7;
        public bool Test7
        {
            get { return test7; }
            set { test7 = value; notify("Test7"); }
        }

        private bool test8;
        public bool Test8
        {
            get { return test8; }
            set { test8 = value; notify("Test8"); }
        }

        private bool test9;
        public bool Test9
        {
            get { return test9; }
            set { test9 = value; notify("Test9"); }
        }

        private bool test10;
        public bool Test10
        {
            get { return test10; }
            set { test10 = value; notify("Test10"); }
        }

        private bool test11;
        public bool Test11
        {
            get { return test11; }
            set { test11 = value; notify("Test11"); }
        }
        #endregion

        public ButtonClickCommand test2_OK { get; }
        public ButtonClickCommand test3_OK { get; }
        public ButtonClickCommand test4_OK { get; }
        public ButtonClickCommand test6_OK { get; }
        public ButtonClickCommand test7_OK { get; }
        public ButtonClickCommand test8_OK { get; }
        public ButtonClickCommand test10_Start { get; }
        public ButtonClickCommand test11_Start { get; }
        public ButtonClickCommand closeCmd { get; }

        /// <summary>
        /// Built in the constructor for this view alone; onError is not subscribed here, so
        /// hardware failures reach the operator only as exceptions shown by showErr.
        /// </summary>
        Model.Hardware.IProgrammator programmator;
        Model.Chip.IChip chip;

        /// <summary>
        /// Конструктор
        /// </summary>
        public testVM()
        {
            programmator = new Model.Hardware.Programmator();
            chip = new Model.Chip.chip_v_1(programmator);

            progress = new progressVM();
            progress.onCancel = () => { if (chip != null) chip.Abort(); };

            // Инциализация результатов 
            Test1 = failed;
            Test2 = failed;
            Test3 = failed;
            Test4 = failed;
            Test5 = failed;
            Test6 = failed;
            Test7 = failed;
            Test8 = failed;
            Test9 = failed;
            Test10 = failed;
            Test11 = failed;

            // С 2 по 11 тест действия при нажатии
            test2_OK = new ButtonClickCommand(
                () =>
                {
                    Test2 = passed;
                });
            // A power-on failure only shows a message box; Test4 stays false until its own button
            // is pressed.
            test3_OK = new ButtonClickCommand(
                () => {
                    Test3 = passed;
                    runTest4();
                });
            test4_OK = new ButtonClickCommand(
                async () =>
                {
                    Test4 = passed;
                    // Internal power is reapplied for step 6 only when the ID loop ended as a
                    // pass; runTest5 powers off at the end in every case.
                    Test5 = await runTest5();
                    if (Test5 == passed) runTest6();
                });
            test6_OK = new ButtonClickCommand(
                () =>
                {
                    Test6 = passed;
                    runTest7();
                });
            test7_OK = new ButtonClickCommand(
                () =>
                {
                    Test7 = passed;
                    runTest8();
                });
            test8_OK = new ButtonClickCommand(
                async () =>
                {
                    Test8 = passed;
                    // Step 8 reuses the ID loop, so Test9 follows the same pass rule as Test5,
                    // here after runTest8 applied the external high-level supply.
                    Test9 = await runTest5();
                });
            test10_Start = new ButtonClickCommand(
                async () =>
                {
                    Test10 = await runTest10();
                });
            test11_Start = new ButtonClickCommand(
                async () => {
                    Test11 = await runTest11();
                });

            // Cancelling first makes a running ID loop throw OperationCanceledException on its
            // next pass, so runTest5 returns false and still powers off.
            closeCmd = new ButtonClickCommand(() => { cts?.Cancel(); onClose?.Invoke(); });
        }

        ~testVM()
        {
            try
            {
                // Runs when the object is collected: stops the ID loop and switches power off,
                // ignoring any error from either.
                cts?.Cancel();
                programmator.PowerOFF();
            }
            catch { }
        }

        ///
        /// Вспомогательные функции
        ///

        /// <summary>
        /// Обработка сообщения об ошибке
        /// </summary>
        /// <param name="msg">Текст сообщения</param>
        private void showErr(string msg)
        {
            MessageBox.Show(msg);
        }

        /// <summary>
        /// Конвертация данных из буфера побайтового считываемого значения
        /// в 48-битные слова для записи в микросборку.
        /// </summary>
        /// <param name="filedata">Выходной буфер слов</param>
        /// <param name="bitness">Разрядность данных в файле</param>
        /// <param name="path">Путь к файлу для записи.</param>
        private bool getFileData(ref ulong[] filedata, Model.Chip.Bitness bitness, string path)
        {
            // The buffer always has MaxWordsNumber entries, so a short file leaves the tail words
            // zero. A file longer than that is not loaded.
            filedata = new ulong[chip.MaxWordsNumber];

            byte[] rdbytes = null;
            try
            {
                rdbytes = System.IO.File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return false;
            }
            int b = (int)bitness;   // Разрядность считываемых байт.
            if (rdbytes.Length > filedata.Length * b) return false;
            int iw = 0;
            for (int i = 0; i < rdbytes.Length; i++)
            {
                // Byte i fills position i % b of the current word, counted from the top of the
                // 48-bit word: with b = 5 and i = 7, i % 5 = 2 gives shift 8 * 3 = 24, and since
                // iw was advanced at i = 5 the byte lands in bits 31..24 of word 1. For b up to 5
                // the lowest byte is never written.
                int bitshift = 8 * (5 - (i % b));
                ulong word_part = ((ulong)rdbytes[i]) << bitshift;

                // The word index advances at every multiple of b except zero, so a file whose
                // length is not a multiple of b leaves its last word partly filled.
                if ((i % b == 0) && (i > 0)) iw++;
                filedata[iw] |= word_part;
            }
            return true;
        }

        /// <summary>
        /// Общий метод запуска 4 теста
        /// Включить питание ИППМ внутренним источником
        /// </summary>
        private void runTest4()
        {
            try
            {
                programmator.PowerON(
                    Model.Hardware.Udd.Int,
                    Model.Hardware.Udd_Ext._L);
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
        }

        /// <summary>
        /// Общий метод запуска 5, 9 теста.
        /// Чтение ID в цикле до отмены или ошибки.
        /// </summary>
        private async Task<bool> runTest5()
        {
            // Stored in the field so that closeCmd can stop this particular loop.
            cts = new CancellationTokenSource();
            // res stays false when the loop is cancelled and becomes true when it ends by any
            // other exception.
            bool res = false;
            try
            {
                await Task.Run(() =>
                {
                    while (true)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        // The returned bool is ignored, so an ID mismatch alone keeps the loop
                        // running; it ends only on cancellation or when CheckID throws because the
                        // command or its reply failed.
                        programmator.CheckID();
                        Thread.Sleep(100);
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { res = true; }
            finally
            {
                try
                {
                    // Power is switched off however the loop ended, and a failure of PowerOFF
                    // itself is ignored.
                    programmator.PowerOFF();
                }
                catch { }
            }

            return res;
        }

        /// <summary>
        /// Метод запуска 6 теста.
        /// Включить питание внутренним источником.
        /// </summary>
        private void runTest6()
        {
            try
            {
                programmator.PowerON(
                    Model.Hardware.Udd.Int,
                    Model.Hardware.Udd_Ext._L);
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
        }

        /// <summary>
        /// Метод запуска 7 теста.
        /// Включить питание внешним источником, низкий уровень.
        /// </summary>
        private void runTest7()
        {
            try
            {
                programmator.PowerON(
                    Model.Hardware.Udd.Ext,
                    Model.Hardware.Udd_Ext._L);
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
        }

        /// <summary>
        /// Метод запуска 8 теста.
        /// Включить питание внешним источником, высокий уровень.
        /// </summary>
        private void runTest8()
        {
            try
            {
                programmator.PowerON(
                    Model.Hardware.Udd.Ext,
                    Model.Hardware.Udd_Ext._H);
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
        }

        /// <summary>
        /// Метод для запуска 10 теста.
        /// </summary>
        private async Task<bool> runTest10()
        {
            bool res = failed;
            ulong[] WrData = null;
            Model.Chip.Verification.IVerificator verificator = new Model.Chip.Verification.Verificator(Model.Chip.Bitness._40);
            progress.Action = Model.Chip.Actions.Verify;
            WindowService.getInstance().ShowDialog(progress);
            try
            {
                // Заполняем буфер из файла и верифицируем
                if (getFileData(ref WrData, Model.Chip.Bitness._40, "data.bin"))
                {
                    await chip.VerifyAsync(WrData, verificator, progress.Total);
                    // Reached only if VerifyAsync completes without throwing.
                    res = passed;
                }
                else
                    showErr("Не удалось загрузить файл.");
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
            finally
            {
                progress.Progress = 0;
                progress.SubProgress = 0;
                progress.Dismiss();
            }
            return res;
        }

        /// <summary>
        /// Метод для запуска 11 теста.
        /// </summary>
        /// <returns>true - если тест прошел</returns>
        private async Task<bool> runTest11()
        {
            bool res = failed;
            Model.Chip.Verification.IVerificator verificator = new Model.Chip.Verification.Verificator(Model.Chip.Bitness._40);
            progress.Action = Model.Chip.Actions.Write;
            WindowService.getInstance().ShowDialog(progress);
            try
            {
                // The whole chip is read with progress reported to the sub bar only. The loop then
                // replaces the first zero word with 0xFFFFFFFFFF00, which has its top five bytes
                // set and its low byte zero.
                ulong[] WrData = await chip.ReadAsync(progress.Sub);    // Считываем сборку
                bool empty = true;  // Пустые ячейки сборки ищем
                for (int i = 0; i < WrData.Length; i++)
                    if (WrData[i] == 0)
                    {
                        WrData[i] = 0xFFFFFFFFFF00;
                        empty = false;
                        break;
                    }

                // empty remains true only when no word read back was zero, and then nothing is
                // written.
                if (empty != true)
                {
                    await chip.WriteAsync(WrData, verificator, progress.Total, progress.Sub);   // Записываем данные в сборку
                    // The full buffer is written back with just one word changed, and the test
                    // passes only if WriteAsync completes without throwing.
                    res = passed;
                }
                else
                    showErr("Микросборка заполнена.");
            }
            catch (Exception e)
            {
                showErr(e.Message);
            }
            finally
            {
                progress.Progress = 0;
                progress.SubProgress = 0;
                progress.Dismiss();
            }
            return res;
        }

        /// <summary>
        /// Когда USB обнаружено/потеряно
        /// </summary>
        public void onUsbDeviceChanged()
        {
            programmator.Open();
            // IsConnected is read right after Open and holds whatever the detection callback last
            // set.
            Test1 = programmator.IsConnected;
            // Losing the device clears every later result, so the sequence must be redone after
            // reconnecting.
            if (Test1 == failed)
            {
                Test2 = failed;
                Test3 = failed;
                Test4 = failed;
                Test5 = failed;
                Test6 = failed;
                Test7 = failed;
                Test8 = failed;
                Test9 = failed;
                Test10 = failed;
                Test11 = failed;
            }
        }
    }
}
