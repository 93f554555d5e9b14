namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Направление сообщения журнала
    /// </summary>
    public enum direction
    {
        input,
        output
    }

    /// <summary>
    /// Вид сообщения журнала
    /// </summary>
    public enum type
    {
        dbg,
        err,
        inf,
        ok
    }

    /// <summary>
    /// Сообщение журнала
    /// </summary>
    public class logItem
    {
        public string Text { get; }
        public direction Direction { get; }
        public type Type { get; }

        public logItem(string text, direction direction, type type)
        {
            Text = text;
            Direction = direction;
            Type = type;
        }
    }
}
