/*
 * Maps the recorded facts about one death to a single KillerTag plus an Approx flag. Resolve
 * switches on the death cause, and inside each case it tests animation codes, body presence and
 * optional flags in a fixed order, returning at the first match. Where the cause alone is
 * ambiguous, it asks Pick for the best candidate from a set of kinds for that cause. Nearest then
 * turns that candidate into a tag through KillerTags.OfEnemy, or uses a fallback tag. Nothing is
 * stored between calls, so the same facts always give the same result.
 */
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Attribution;

/// <summary>
/// Picks WHAT killed from the <see cref="DeathFacts"/> — the rule ordering is the whole design.
/// Exact attributions carry Approx=false; heuristic picks and fallbacks carry Approx=true.
/// </summary>
public static class KillerResolver
{
    // Heuristic ranges (metres).
    public const float HeuristicRangeM = 8f;
    /// <summary>
    /// Used only for the Leviathan check on Unknown deaths without a body, and is 2.5 times
    /// HeuristicRangeM.
    /// </summary>
    public const float LeviathanRangeM = 20f;

    public const int MineWindowMs = 2500;
    public const float MineRangeM = 6f;

    public const int TeamkillWindowMs = 2000;

    // Per-cause candidate sets.
    private static readonly CandidateKind[] StrangleSet =
        { CandidateKind.Bracken, CandidateKind.CoilHead, CandidateKind.Masked };
    private static readonly CandidateKind[] UnknownBodySet =
        { CandidateKind.Blob, CandidateKind.BaboonHawk };
    /// <summary>
    /// Through OfEnemy, Cruiser becomes RunOver, so a crush that leaves a body can end as a
    /// vehicle, a spike trap or an Old Bird.
    /// </summary>
    private static readonly CandidateKind[] CrushSet =
        { CandidateKind.Cruiser, CandidateKind.SpikeTrap, CandidateKind.OldBird };
    /// <summary>
    /// ShotgunPlayer resolves to Teamkill through OfEnemy, so a gunshot death near an armed player
    /// reads as a teamkill rather than the Turret fallback.
    /// </summary>
    private static readonly CandidateKind[] GunSet =
        { CandidateKind.Turret, CandidateKind.Nutcracker, CandidateKind.ShotgunPlayer };
    private static readonly CandidateKind[] MaulAnim8Set =
        { CandidateKind.KidnapperFox, CandidateKind.CadaverBloom };
    private static readonly CandidateKind[] MaulSet =
        { CandidateKind.Jester, CandidateKind.EyelessDog, CandidateKind.Maneater,
          CandidateKind.HoardingBug, CandidateKind.Thumper, CandidateKind.Spider,
          CandidateKind.SporeLizard };

    /// <summary>
    /// Every case returns at once, so the order of checks inside a case decides ties. Causes not
    /// listed fall to Unknown with Approx=true.
    /// </summary>
    public static KillerResult Resolve(DeathFacts f)
    {
        int anim = f.Animation;
        switch (f.Cause)
        {
            // --- Cause alone determines it ---
            case DeathCause.Abandoned:  return Exact(KillerTag.LeftBehind);
            case DeathCause.Kicking:    return Exact(KillerTag.Nutcracker);
            case DeathCause.Snipping:   return Exact(KillerTag.Barber);
            case DeathCause.Scratching: return Exact(KillerTag.Puma);
            case DeathCause.Inertia:    return Exact(KillerTag.CruiserCrash);
            case DeathCause.Drowning:  return Exact(KillerTag.Drowned);

            case DeathCause.Crushing:
                // A crush with no body is an exact Forest Keeper (Giant) kill. Only crushes that
                // leave a body go to the candidate search, which falls back to MapHazard.
                if (!f.Body) return Exact(KillerTag.Giant);
                return Nearest(f, CrushSet, KillerTag.MapHazard);

            case DeathCause.Gravity:
                if (!f.Body) return Exact(KillerTag.Void);
                // HeldJetpack is nullable, and null is treated like false.
                if (f.HeldJetpack == true) return Exact(KillerTag.Jetpack);
                // A Giant that is engaged at any distance, or within 8 m, turns the fall into an
                // approximate Giant kill; otherwise it is an exact Fall.
                var giant = Pick(f, new[] { CandidateKind.Giant }, HeuristicRangeM);
                return giant.HasValue
                    ? new KillerResult(KillerTag.Giant, approx: true)
                    : Exact(KillerTag.Fall);

            case DeathCause.Stabbing:
                // Only animation 9 selects Sapsucker; every other code, including 0, gives an
                // exact Butler.
                return anim == 9 ? Exact(KillerTag.Sapsucker) : Exact(KillerTag.Butler);

            case DeathCause.Electrocution:
            {
                // A bees candidate gives an exact result. Without one, animation 3 still names
                // Bees, but as approx.
                var bees = Pick(f, new[] { CandidateKind.Bees }, HeuristicRangeM);
                return bees.HasValue
                    ? Exact(KillerTag.Bees)
                    : new KillerResult(anim == 3 ? KillerTag.Bees : KillerTag.MapHazard, approx: true);
            }

            case DeathCause.Gunshots:
                return Nearest(f, GunSet, KillerTag.Turret);

            case DeathCause.Bludgeoning:
                // Always Teamkill; the result is exact only when RecentPlayerHit is set.
                return new KillerResult(KillerTag.Teamkill, approx: !f.RecentPlayerHit);

            case DeathCause.Unknown:
                // The animation test runs before the body test, so animation 1 gives an exact
                // Ghost girl whether or not a body remains.
                if (anim == 1) return Exact(KillerTag.GhostGirl);
                if (!f.Body)
                {
                    // Both outcomes are approx: a Leviathan within 20 m, else out of bounds.
                    var lev = Pick(f, new[] { CandidateKind.Leviathan }, LeviathanRangeM);
                    return lev.HasValue
                        ? new KillerResult(KillerTag.Leviathan, approx: true)
                        : new KillerResult(KillerTag.OutOfBounds, approx: true);
                }
                // Reached only when a body exists; a null CompanyLevel is treated like false.
                if (f.CompanyLevel == true) return Exact(KillerTag.Company);
                return Nearest(f, UnknownBodySet, KillerTag.Unknown);

            case DeathCause.Burning:
                return anim == 6 ? Exact(KillerTag.OldBird)
                                 : new KillerResult(KillerTag.MapHazard, approx: true);

            case DeathCause.Blast:
                // Animation 6 names the Cruiser explosion even if a mine is also flagged, and
                // MineNearby in turn beats any Old Bird candidate.
                if (anim == 6) return Exact(KillerTag.CruiserExplosion);
                if (f.MineNearby == true) return Exact(KillerTag.Landmine);
                // An Old Bird close to the blast is named as the killer.
                var blastNear = Pick(f, new[] { CandidateKind.OldBird }, 16f);
                // The Old Bird radius here is 16 m, twice HeuristicRangeM, and an engaged Old Bird
                // counts at any distance.
                return blastNear.HasValue
                    ? new KillerResult(KillerTag.OldBird, approx: true)
                    : new KillerResult(KillerTag.Explosion, approx: true);

            case DeathCause.Mauling:
                // With neither the fox nor the bloom found, animation 8 still names the fox, as
                // approx.
                if (anim == 8) return Nearest(f, MaulAnim8Set, KillerTag.KidnapperFox);
                return Nearest(f, MaulSet, KillerTag.Monster);

            case DeathCause.Fan:
                return Exact(KillerTag.MapHazard);

            case DeathCause.Strangulation:
                // Animation 2 is tested first, then a missing body means Masked, then animation 0
                // means Bracken. Only a death with a body and another animation reaches the
                // candidate search.
                if (anim == 2) return Exact(KillerTag.CoilHead);
                if (!f.Body) return Exact(KillerTag.Masked);
                if (anim == 0) return Exact(KillerTag.Bracken);
                return Nearest(f, StrangleSet, KillerTag.Bracken);

            case DeathCause.Suffocation:
                if (!f.Body)
                {
                    var bloom = Pick(f, new[] { CandidateKind.CadaverBloom }, HeuristicRangeM);
                    return bloom.HasValue
                        ? new KillerResult(KillerTag.CadaverBloom, approx: true)
                        : Exact(KillerTag.Quicksand);
                }
                if (anim == 0)
                {
                    var flea = Pick(f, new[] { CandidateKind.SnareFlea }, HeuristicRangeM);
                    // Animation 0 always names the Snare flea; finding a flea candidate only makes
                    // the result exact.
                    return new KillerResult(KillerTag.SnareFlea, approx: !flea.HasValue);
                }
                return new KillerResult(KillerTag.Masked, approx: true);

            default: return new KillerResult(KillerTag.Unknown, approx: true);
        }
    }

    private static KillerResult Exact(KillerTag tag)
        => new KillerResult(tag, approx: false);

    /// <summary>Heuristic window: nearest in-range candidate from the set, else the given
    /// fallback tag; either way Approx=true.</summary>
    private static KillerResult Nearest(DeathFacts f, CandidateKind[] set, KillerTag fallback)
    {
        // Always bounded by HeuristicRangeM for candidates that are not engaged, and the result is
        // approx even when an engaged candidate was found.
        var pick = Pick(f, set, HeuristicRangeM);
        return new KillerResult(pick.HasValue ? KillerTags.OfEnemy(pick.Value) : fallback, approx: true);
    }

    /// <summary>
    /// Engaged-wins pick over a candidate set: any engaged candidate beats a merely-nearby one,
    /// nearest engaged first. Falls back to nearest-by-distance under <paramref name="range"/>.
    /// </summary>
    public static CandidateKind? Pick(DeathFacts f, System.Collections.Generic.IReadOnlyList<CandidateKind> set, float range)
    {
        // Keeps two running minima: the engaged one ignores range, and the near one accepts
        // distances up to range. With StrangleSet and range 8, an engaged Bracken at 12 m beats an
        // idle Masked at 3 m. With nothing engaged, the Masked wins. A lone idle Coil-head at 9 m
        // gives null.
        CandidateKind? engaged = null;    float engagedDist = float.MaxValue;
        CandidateKind? near = null;       float nearDist    = float.MaxValue;
        // Kinds outside the set are skipped, and an empty list returns null. On equal distances
        // the candidate seen first is kept, because both tests use strict less-than, while a
        // distance exactly equal to range still qualifies.
        foreach (var c in f.Candidates)
        {
            if (!Contains(set, c.Kind)) continue;
            if (c.Engaged && c.Distance < engagedDist) { engaged = c.Kind; engagedDist = c.Distance; }
            if (c.Distance <= range && c.Distance < nearDist) { near = c.Kind; nearDist = c.Distance; }
        }
        return engaged ?? near;
    }

    private static bool Contains(System.Collections.Generic.IReadOnlyList<CandidateKind> set, CandidateKind k)
    {
        // Linear scan; the class's own sets hold two to seven kinds.
        for (int i = 0; i < set.Count; i++) if (set[i] == k) return true;
        return false;
    }
}
