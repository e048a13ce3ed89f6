namespace AfterlifeArcade.Core.Qte
{
    /// <summary>
    /// The keys a prompt asks for; carried as a byte. None (0) is "no press".
    /// </summary>
    public enum QteKey : byte
    {
        None = 0,
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        Action = 5,
    }

    /// <summary>
    /// Pending (0) is a fresh, unanswered slot. Timeout is the highest value and bounds the wire
    /// check.
    /// </summary>
    public enum QteOutcome : byte
    {
        Pending = 0,
        Valid = 1,
        Early = 2,
        WrongKey = 3,
        Miss = 4,
        Left = 5,
        Timeout = 6,
    }

    public enum QteEventKind
    {
        RoundScheduled,
        RoundResolved,
        Finished,
    }

    /// <summary>One player's answer to the current round.</summary>
    public struct QteAnswer
    {
        public QteOutcome Outcome;
        public int ReactionMs;
        public bool Won;
    }
}
