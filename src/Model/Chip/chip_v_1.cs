using Prog_9022РТ018.Model.Chip.Verification;
using Prog_9022РТ018.Model.Hardware;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Микросборка: 2048 блоков по 64 слова, через программатор
    /// </summary>
    public class chip_v_1 : IChip
    {
        private IProgrammator programmator;
        private CancellationTokenSource cts = new CancellationTokenSource();

        public int MaxWordsNumber => 131072;

        public chip_v_1(IProgrammator programmator)
        {
            this.programmator = programmator;
        }

        public void Abort()
        {
            cts.Cancel();
        }

        public Task<ulong[]> ReadAsync(IProgress<object> progress)
        {
            return run(() => programmator.Read(cts, progress));
        }

        public Task VerifyAsync(ulong[] data, IVerificator verificator, IProgress<object> progress)
        {
            return run(() =>
            {
                Exception e = mismatch(programmator.Read(cts, progress), data, verificator);
                if (e != null) throw e;
                return true;
            });
        }

        public Task<bool> TestClearAsync(IVerificator verificator, IProgress<object> progress)
        {
            return run(() => mismatch(programmator.Read(cts, progress), new ulong[MaxWordsNumber], verificator) == null);
        }

        public Task WriteAsync(ulong[] data, IVerificator verificator, IProgress<object> total, IProgress<object> sub)
        {
            return run(() =>
            {
                total?.Report(0f);
                ulong[] rd = programmator.Read(cts, sub);
                for (int i = 0; i < data.Length; i++)
                    if (verificator.IsOverwrite(rd[i], data[i]))
                        throw new OverwriteException($"Запись невозможна: слово по адресу 0x{i:X5} уже запрограммировано (0x{rd[i]:X12}).");

                // Сначала 30 мс на бит, для невошедших слов повтор с 120 мс
                Exception e = null;
                ProgTime[] times = { ProgTime._30, ProgTime._120 };
                for (int pass = 0; pass < times.Length; pass++)
                {
                    byte timeout = 0;
                    programmator.TuneProgramTime(times[pass], ref timeout);
                    total?.Report((1 + 2 * pass) * 20f);
                    programmator.Write(data, timeout, cts, sub);
                    total?.Report((2 + 2 * pass) * 20f);
                    e = mismatch(programmator.Read(cts, sub), data, verificator);
                    if (e == null) break;
                }
                if (e != null) throw e;
                total?.Report(100f);
                return true;
            });
        }

        /// <summary>
        /// Питание от внутреннего источника, проверка ID, работа и выключение питания
        /// </summary>
        private Task<T> run<T>(Func<T> work)
        {
            cts = new CancellationTokenSource();
            return Task.Run(() =>
            {
                T res;
                try
                {
                    programmator.PowerON(Udd.Int, Udd_Ext._L);
                    if (!programmator.CheckID())
                        throw new EmptySlotException("Микросборка не обнаружена.");
                    res = work();
                }
                catch
                {
                    // The first failure is reported, not one from switching the power off.
                    try { programmator.PowerOFF(); } catch { }
                    throw;
                }
                programmator.PowerOFF();
                return res;
            });
        }

        /// <summary>
        /// Ошибка по первому слову, не прошедшему верификацию, или null
        /// </summary>
        private Exception mismatch(ulong[] read, ulong[] data, IVerificator verificator)
        {
            for (int i = 0; i < data.Length; i++)
                if (!verificator.Verify(read[i], data[i]))
                    return new Exception($"Ошибка верификации по адресу 0x{i:X5}: ожидалось 0x{data[i]:X12}, прочитано 0x{read[i]:X12}.");
            return null;
        }
    }
}
