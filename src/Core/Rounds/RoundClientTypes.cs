using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Rounds;

// One running prompt on the client. Holds the decoded payload and this
// player's own entries; the answer is sent once per prompt.
public sealed class RoundClientRound
{
    private readonly Dir[] _sequence;
    private readonly List<Dir> _entered = new();
    /// <summary>
    /// long.MinValue means this machine has not yet seen the answer window open.
    /// </summary>
    private long _answerOriginLocalMs = long.MinValue;

    public RoundClientRound(GameId game, RoundPrompt prompt)
    {
        Game = game;
        Prompt = prompt;
        // Payloads are decoded here, so a bad one throws at construction rather than mid-prompt.
        // The quiz decodes only to validate.
        switch (game)
        {
            case GameId.CreatureCount:
                Parade = CountRules.Parade(prompt);
                break;
            case GameId.Memory:
                _sequence = MemoryRules.Sequence(prompt, out _);
                break;
            case GameId.MonsterQuiz:
                _ = QuizRules.Clue(prompt, out _);
                break;
            default:
                throw new System.ArgumentException("not a round game: " + game);
        }
    }

    public GameId Game { get; }
    public RoundPrompt Prompt { get; }

    // Creature Count only.
    public CountParade? Parade { get; }
    public int Counter { get; private set; }

    public IReadOnlyList<Dir> Entered => _entered;
    public bool Mistake { get; private set; }
    public int Picked { get; private set; } = -1;
    public bool Sent { get; private set; }

    // Sample the buttons for this tick. Returns true exactly once, when the
    // answer should be sent (then Sent stays true for the rest of the prompt).
    // `serverNowMs` is round-clock now; `allowed` says whether this player's
    // presses count.
    public bool Update(long serverNowMs, long localNowMs, Dir pressed, bool action, bool allowed, out byte[] payload, out int answerMs)
    {
        payload = System.Array.Empty<byte>();
        answerMs = 0;
        if (Sent) return false;

        // Captured on the first tick after opening, so the quiz answer time is measured on the
        // local clock from the moment this client saw the window open.
        if (serverNowMs >= Prompt.AnswerOpensAtMs && _answerOriginLocalMs == long.MinValue)
            _answerOriginLocalMs = localNowMs;

        switch (Game)
        {
            case GameId.CreatureCount:
                // Capped at 99, well within the one-byte payload.
                if (allowed && action && Counting(serverNowMs) && Counter < 99) Counter++;
                // Counting closes a beat after the last creature has left.
                if (serverNowMs < Prompt.AnswerOpensAtMs + CountRules.LateCountMs) return false;
                payload = new[] { (byte)Counter };
                break;

            case GameId.Memory:
                if (allowed && pressed.IsMove() && serverNowMs >= Prompt.AnswerOpensAtMs && serverNowMs < Prompt.AnswerClosesAtMs)
                {
                    _entered.Add(pressed);
                    int i = _entered.Count - 1;
                    // The first wrong press sets Mistake, which sends the answer straight away.
                    if (_entered[i] != _sequence![i]) Mistake = true;
                }
                if (!(Mistake || _entered.Count >= _sequence!.Length || serverNowMs >= Prompt.AnswerClosesAtMs))
                    return false;
                // The payload can be shorter than the sequence; Judge scores only the matched
                // prefix.
                payload = new byte[_entered.Count];
                for (int i = 0; i < payload.Length; i++) payload[i] = (byte)_entered[i];
                break;

            case GameId.MonsterQuiz:
                // Once the window closes without a pick, the quiz never sends an answer.
                if (serverNowMs >= Prompt.AnswerClosesAtMs) return false;
                if (!allowed || !pressed.IsMove() || serverNowMs < Prompt.AnswerOpensAtMs) return false;
                Picked = OptionOf(pressed);
                payload = new[] { (byte)Picked };
                // Clamped to 0..int.MaxValue.
                answerMs = (int)System.Math.Max(0, System.Math.Min(int.MaxValue, localNowMs - _answerOriginLocalMs));
                break;

            default:
                return false;
        }

        Sent = true;
        return true;
    }

    // The creatures cross the screen between these two instants; the action
    // button counts only inside that span, so nobody counts ahead of time.
    public bool Counting(long serverNowMs) =>
        serverNowMs >= Prompt.StartAtMs + CountRules.ReadMs &&
        serverNowMs < Prompt.AnswerOpensAtMs + CountRules.LateCountMs;

    // Quiz wheel positions: Up, Right, Down, Left map to options 0..3.
    public static int OptionOf(Dir d) => d switch
    {
        Dir.Up => 0,
        Dir.Right => 1,
        Dir.Down => 2,
        Dir.Left => 3,
        _ => -1,
    };

    /// <summary>
    /// Inverse of OptionOf; any other value gives Dir.None.
    /// </summary>
    public static Dir DirOf(int option) => option switch
    {
        0 => Dir.Up,
        1 => Dir.Right,
        2 => Dir.Down,
        3 => Dir.Left,
        _ => Dir.None,
    };
}

public sealed class RoundPrompt
{
    public const int MaxPayload = 200;

    public int Round;
    public long StartAtMs;
    public int ShowMs;
    public int AnswerMs;
    public byte[] Payload = System.Array.Empty<byte>();

    /// <summary>
    /// For example, StartAtMs 10000, ShowMs 5200 and AnswerMs 8900 give opening at 15200 and
    /// closing at 24100.
    /// </summary>
    public long AnswerOpensAtMs => StartAtMs + ShowMs;
    public long AnswerClosesAtMs => StartAtMs + ShowMs + AnswerMs;
}
