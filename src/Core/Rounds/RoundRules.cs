namespace AfterlifeArcade.Core.Rounds;

// The game-specific half of a round game: RoundSim runs the rounds, the rules make and judge them.
public interface IRoundRules
{
    GameId Game { get; }
    int MaxRounds { get; }
    bool Eliminates { get; }
    void MakePrompt(RoundPrompt prompt, int alive, Rng rng);
    RoundJudgement Judge(RoundPrompt prompt, RoundAnswer answer);
    short Truth(RoundPrompt prompt);
}

// A struct, so a default answer reads as not given.
public struct RoundAnswer
{
    public bool Given;
    public byte[] Payload;
    public int AnswerMs;
}

public struct RoundJudgement
{
    public int Points;
    public bool Correct;
    public short Detail;
}

// One player's standing in a round game.
public struct RoundLine
{
    public bool Alive;
    public bool Left;
    public int OutRound;
    public int Total;
    public RoundJudgement Last;
}
