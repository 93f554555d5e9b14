using Prog_9022РТ018.Model.Chip;
using Prog_9022РТ018.Model.Chip.Verification;
using Prog_9022РТ018.Model.Hardware;
using System;

namespace Prog_9022РТ018.ViewModel
{
    /// <summary>
    /// Main window. It loads and saves 32- or 40-bit files, and it runs write, read, verify and
    /// blank-check on the chip while reporting to the log.
    /// </summary>
    public class mainVM : BaseVM, IUsbListener
    {
        private progressVM progress;
        
        public logVM log { get; }

        public IProgrammator programmator { get; }
        public IChip chip { get; }

        public ButtonClickCommand loadFileCmd { get; }
        public ButtonClickCommand writeCmd { get; }
        public ButtonClickCommand verifyCmd { get; }
        public ButtonClickCommand readCmd { get; }
        public ButtonClickCommand testCmd { get; }
        public ButtonClickCommand closeCmd { get; }

        /// <summary>
        /// Метод преобразования 48-битного информационного слова в буфер байтового
        /// формата в зависимости от разрядности.
        /// </summary>
        /// <param name="data">48-битные данные, полученные из микросборки</param>
        /// <param name="bitness">разрядность, с которой нужно сохранить слова</param>
        /// <param name="path">Путь, по которому сохранить слова.</param>
        private bool saveFile(ulong[] data, Bitness bitness, string path)
        {
            int b = (int)bitness;   // Разрядность сохраняемых слов в байтах.
            // Если был запрошен файл с разрядностью 40 бит, то
            // полученный буфер с 48-битными словами копируем в массив байт размером 5 * на размер буфера с 48-битными словами
            // и сохраняем как файл.
            // Иначе, если запрошена разрядность 32 бит, то
            // полученный буфер с 48-битными словами копируем в массив с 32-битными словами и сохраняем как файл.
            byte[] buffer = new byte[data.Length * b];
            
            switch (bitness)
            {
                case Bitness._32:
                    for (int i = 0; i < data.Length; i++)
                    {
                        buffer[i * b] = (byte)(data[i] >> 40);
                        buffer[i * b + 1] = (byte)(data[i] >> 32);
                        buffer[i * b + 2] = (byte)(data[i] >> 24);
                        buffer[i * b + 3] = (byte)(data[i] >> 16);
                    }
                    break;

                case Bitness._40:
                    for (int i = 0; i < data.Length; i++)
                    {
                        buffer[i * b] = (byte)(data[i] >> 40);
                        buffer[i * b + 1] = (byte)(data[i] >> 32);
                        buffer[i * b + 2] = (byte)(data[i] >> 24);
                        buffer[i * b + 3] = (byte)(data[i] >> 16);
                        buffer[i * b + 4] = (byte)(data[i] >> 8);
                    }
                    break;
            }

            // Записываем преобразованные байты в выбранный файл
            try
            {
                System.IO.File.WriteAllBytes(path, buffer);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Конвертация данных из буфера побайтового считываемого значения
        /// в 48-битные слова для записи в микросборку.
        /// </summary>
        /// <param name="filedata">Выходной буфер слов</param>
        /// <param name="bitness">Разрядность данных в файле</param>
        /// <param name="path">Путь к файлу для записи.</param>
        private bool getFileData(ref ulong[] filedata, Bitness bitness, string path)
        {
            // Same conversion as on the test screen. Words not covered by the file stay zero. A
            // file longer than the chip's capacity is not loaded.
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
                int bitshift = 8 * (5 - (i % b));
                ulong word_part = ((ulong)rdbytes[i]) << bitshift;

                if ((i % b == 0) && (i > 0)) iw++;
                filedata[iw] |= word_part;
            }
            return true;
        }

        private WindowService ws = WindowService.getInstance();

        /// <summary>
        /// Конструктор
        /// </summary>
        public mainVM()
        {
            log = new logVM();

            programmator = new Programmator();
            // The error handler is attached before Open, so errors raised during detection also
            // reach the log.
            programmator.onError += Programmator_onError;
            programmator.Open();
            chip = new chip_v_1(programmator);

            progress = new progressVM();
            progress.onCancel = () => { if (chip != null) chip.Abort(); };

            loadFileCmd = new ButtonClickCommand(() => { });
            writeCmd = new ButtonClickCommand(() => write());
            verifyCmd = new ButtonClickCommand(() => verify());
            readCmd = new ButtonClickCommand(() => read());
            testCmd = new ButtonClickCommand(() => testclear());
            closeCmd = new ButtonClickCommand(() => { onClose?.Invoke(); });
        }

        /// <summary>
        /// Метод записи в микросборку
        /// </summary>
        private void write()
        {
            Bitness bitness;    // Выбранный в ходе открытия файла размер слова
            ulong[] data = null;
            int bitnessnum = 0;
            string path = String.Empty;
            // Читаем файл...
            if (ws.OpenDialog(ref bitnessnum, ref path))
            {
                // The dialog reports 1 for the 32-bit format. Any other value is taken as 40-bit.
                bitness = bitnessnum == 1 ? Bitness._32 : Bitness._40;
                if (getFileData(ref data, bitness, path))
                {
                    log.Done = $"Файл загружен {path}";

                }
                else
                {
                    log.Error = $"Не удалось загрузить файл.";
                    return;
                }
            }
            else return;

            // Writing to one-time programmable memory cannot be undone, so the operator must
            // confirm first. The work runs only in onYes.
            confirmationVM cfmdlg = new confirmationVM
            {
                Message = $"Записать файл {path} в микросхему?",
                onNo = () => { log.Error = $"Зaпись отменена."; },
                onYes = async () => {
                    log.Info = "Зaпись...";
                    progress.Action = Actions.Write;
                    ws.ShowDialog(progress);

                    IVerificator verificator = new Verificator(bitness);
                    try
                    {
                        // Empty-slot and overwrite failures are logged with their own message. Any
                        // other failure is reduced to a generic message.
                        await chip.WriteAsync(data, verificator, progress.Total, progress.Sub);
                    }
                    catch (OperationCanceledException e)
                    {
                        log.Error = e.Message;
                        return;
                    }
                    catch (EmptySlotException e)
                    {
                        log.Error = e.Message;
                        return;
                    }
                    catch (OverwriteException e)
                    { 
                        log.Error = e.Message;
                        return;
                    }
                    catch (Exception)
                    {
                        log.Error = $"Запись не выполнена.";
                        return;
                    }
                    finally
                    {
                        progress.Progress = 0; progress.SubProgress = 0;
                        progress.Dismiss();
                    }
                    // This line is reached only when WriteAsync completes without an exception,
                    // because every catch block returns.
                    log.Done = $"Запись завершена.";
                }
            };

            ws.ShowDialog(cfmdlg);
        }

        /// <summary>
        /// Метод чтения из микросборки
        /// </summary>
        private async void read()
        {
            log.Info = $"Чтение...";
            progress.Action = Actions.Read;
            ws.ShowDialog(progress);

            ulong[] buffer = null;
            try
            {
                // A failure other than a cancel is logged without returning. The buffer then stays
                // null, so the save dialog is skipped.
                buffer = await chip.ReadAsync(progress.Total);
            }
            catch (OperationCanceledException e)
            {
                log.Error = e.Message;
                return;
            }
            catch (ProgrammatorException e)
            {
                log.Error = e.Message;
            }
            catch (EmptySlotException e)
            {
                log.Error = e.Message;
            }
            catch (Exception e)
            {
                log.Error = e.Message;
            }
            finally
            {
                progress.Progress = 0; progress.SubProgress = 0;
                progress.Dismiss();
            }
            if (buffer != null && buffer.Length != 0)
            {
                log.Done = $"Чтение завершено.";
                // Если чтение выполнено без ошибок, то показываем сохранение файла с чтением
                int bitnessnum = 0; // Выбранная в диалоге разрядность
                string path = String.Empty;  // Выбранный путь для сохранения
                if (ws.SaveDialog(ref bitnessnum, ref path))
                {
                    Bitness bitness = bitnessnum == 1 ? Bitness._32 : Bitness._40;

                    if (saveFile(buffer, bitness, path))
                        log.Done = $"Файл сохранен {path}";
                    else
                        log.Error = $"Не удалось сохранить файл.";
                }
                else
                    log.Error = $"Файл не сохранен.";
            }
        }

        /// <summary>
        /// Метод верификации микросборки
        /// </summary>
        private async void verify()
        {
            ulong[] wrdata = null;

            // Выбираем файл для верификации...
            Bitness bitness;
            int bitnessnum = 0;
            string path = String.Empty;
            // Читаем файл...
            if (ws.OpenDialog(ref bitnessnum, ref path))
            {
                bitness = bitnessnum == 1 ? Bitness._32 : Bitness._40;
                if (getFileData(ref wrdata, bitness, path))
                {
                    log.Done = $"Файл загружен {path}";

                } else
                {
                    log.Error = $"Не удалось загрузить файл.";
                    return;
                }
            } else return;

            log.Info = $"Верификация...";
            progress.Action = Actions.Verify;
            ws.ShowDialog(progress);

            IVerificator verificator = new Verificator(bitness);
            try
            {
                await chip.VerifyAsync(wrdata, verificator, progress.Total);
            }
            catch (OperationCanceledException e)
            {
                log.Error = e.Message;
                return;
            }
            catch (EmptySlotException e)
            {
                log.Error = e.Message;
                return;
            }
            catch (Exception e)
            {
                log.Error = e.Message;
                log.Error = $"Верификация не пройдена.";
                return;
            }
            finally
            {
                progress.Progress = 0; progress.SubProgress = 0;
                progress.Dismiss();
            }
            log.Done = $"Верификация пройдена.";
        }
        
        /// <summary>
        /// Метод чистоты микросборки
        /// </summary>
        private async void testclear()
        {
            log.Info = $"Тест на чистоту...";
            progress.Action = Actions.TestClear;
            ws.ShowDialog(progress);

            bool testrslt = false;
            // The blank check always uses the 40-bit verifier, regardless of any file format.
            IVerificator verificator = new Verificator(Bitness._40);
            try
            {
                testrslt = await chip.TestClearAsync(verificator, progress.Total);
            }
            catch (OperationCanceledException e)
            {
                log.Error = e.Message;
                return;
            }
            catch (EmptySlotException e)
            {
                log.Error = e.Message;
                return;
            }
            catch (Exception e)
            {
                // A general failure falls through with the result still false, so "not passed" is
                // logged after the error.
                log.Error = e.Message;
            }
            finally
            {
                progress.Progress = 0; progress.SubProgress = 0;
                progress.Dismiss();
            }

            if (testrslt)
                log.Done = $"Тест на чистоту пройден.";
            else
                log.Error = $"Тест на чистоту не пройден.";
        }

        /// <summary>
        /// Когда USB обнаружено/потеряно
        /// </summary>
        public void onUsbDeviceChanged()
        {
            programmator.Open();
        }

        /// <summary>
        /// Вывод сообщения об ошибке
        /// </summary>
        private void Programmator_onError(object sender, object arg)
        {
            // The argument is an Errors value, and only its number is logged.
            log.Error = "Ошибка " + (int)arg;
        }

        ~mainVM()
        {

        }
    }
}
