namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Разрядность слов в файле: число байт на слово
    /// </summary>
    public enum Bitness
    {
        _32 = 4,
        _40 = 5
    }
}
