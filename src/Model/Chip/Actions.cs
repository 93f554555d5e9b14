namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Операция с микросборкой, показываемая в окне хода выполнения
    /// </summary>
    public enum Actions
    {
        Write,
        Read,
        Verify,
        TestClear
    }
}
