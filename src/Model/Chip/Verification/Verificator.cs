namespace Prog_9022РТ018.Model.Chip.Verification
{
    /// <summary>
    /// Сравнение слов микросборки с ожидаемыми
    /// </summary>
    public interface IVerificator
    {
        /// <summary>
        /// true - прочитанное слово совпадает с ожидаемым в разрядах файла
        /// </summary>
        bool Verify(ulong read, ulong expected);

        /// <summary>
        /// true - запись слова потребует сбросить запрограммированный бит
        /// </summary>
        bool IsOverwrite(ulong read, ulong data);
    }

    public class Verificator : IVerificator
    {
        /// <summary>
        /// Разряды 48-битного слова, которые хранит файл данной разрядности
        /// </summary>
        private readonly ulong mask;

        public Verificator(Bitness bitness)
        {
            mask = bitness == Bitness._32 ? 0xFFFFFFFF0000UL : 0xFFFFFFFFFF00UL;
        }

        public bool Verify(ulong read, ulong expected)
        {
            return ((read ^ expected) & mask) == 0;
        }

        public bool IsOverwrite(ulong read, ulong data)
        {
            return (read & ~data & mask) != 0;
        }
    }
}
