using System.Collections.Generic;

namespace AfterlifeArcade.Core.Attribution
{
    /// <summary>
    /// One possible cause near a death, compared by distance and by whether it was engaged.
    /// </summary>
    public readonly struct Candidate
    {
        public Candidate(CandidateKind kind, float distance, bool engaged = false)
        {
            Kind = kind; Distance = distance; Engaged = engaged;
        }
        public CandidateKind Kind { get; }
        public float Distance { get; }
        /// <summary>Actively hunting the player at the moment of death.</summary>
        public bool Engaged { get; }
    }

    /// <summary>
    /// Facts gathered about one death: the cause, the animation, nearby candidates and
    /// what else was known at that moment.
    /// </summary>
    public sealed class DeathFacts
    {
        public DeathCause Cause { get; set; }
        /// <summary>The death animation index.</summary>
        public int Animation { get; set; }
        /// <summary>
        /// Empty when nothing was recorded near the death.
        /// </summary>
        public List<Candidate> Candidates { get; } = new List<Candidate>();
        /// <summary>The corpse exists.</summary>
        public bool Body { get; set; }
        public bool MineNearby { get; set; }
        /// <summary>A jetpack was held at the moment of death.</summary>
        public bool HeldJetpack { get; set; }
        /// <summary>Another player hit this one shortly before death.</summary>
        public bool RecentPlayerHit { get; set; }
        public bool CompanyLevel { get; set; }
    }

    /// <summary>
    /// Approx marks a tag that was inferred rather than given directly; ToString adds " (approx.)"
    /// in that case.
    /// </summary>
    public readonly struct KillerResult
    {
        public KillerTag Tag { get; }
        public bool Approx { get; }
        public KillerResult(KillerTag tag, bool approx) { Tag = tag; Approx = approx; }
        public override string ToString() => KillerTags.Name(Tag) + (Approx ? " (approx.)" : "");
    }
}
