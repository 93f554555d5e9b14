using Prog_9022РТ018.Model.Chip.Verification;
using System;
using System.Threading.Tasks;

namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Операции с микросборкой. Отчёты о ходе выполнения - float от 0 до 100.
    /// </summary>
    public interface IChip
    {
        /// <summary>
        /// Количество слов микросборки
        /// </summary>
        int MaxWordsNumber { get; }

        /// <summary>
        /// Отмена выполняемой операции
        /// </summary>
        void Abort();

        Task<ulong[]> ReadAsync(IProgress<object> progress);
        Task VerifyAsync(ulong[] data, IVerificator verificator, IProgress<object> progress);
        Task<bool> TestClearAsync(IVerificator verificator, IProgress<object> progress);
        Task WriteAsync(ulong[] data, IVerificator verificator, IProgress<object> total, IProgress<object> sub);
    }
}
