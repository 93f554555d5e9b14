using System;

namespace Prog_9022РТ018.Model.Chip
{
    /// <summary>
    /// Raised when no chip answers in the socket.
    /// </summary>
    public class EmptySlotException : Exception
    {
        public EmptySlotException(String msg) : base(msg) { }
    }

    /// <summary>
    /// Raised when writing would need a programmed bit cleared.
    /// </summary>
    public class OverwriteException : Exception
    {
        public OverwriteException(String msg) : base(msg) { }
    }
}
