/*
 * A fixed option value with void, locked and pool state settable only inside this assembly.
 */
namespace AfterlifeArcade.Core.Bets
{
    public sealed class BetOption
    {
        public BetOption(byte value) { Value = value; }

        public byte Value { get; }
        public bool Void { get; internal set; }
        public bool Locked { get; internal set; }
        public int Pool { get; internal set; }
    }
}
