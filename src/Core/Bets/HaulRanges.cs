/*
 * Sorts a haul into one of six buckets by its truncated percentage of the haul line, and gives
 * each bucket a display label.
 */
namespace AfterlifeArcade.Core.Bets
{
    // Bucket bounds are % of the haul line; the last bucket is open-ended.
    public static class HaulRanges
    {
        public static readonly int[] UpperPercent = { 50, 80, 100, 125, 160 };

        public static int Count => UpperPercent.Length + 1;

        public static byte BucketOf(int haul, int line)
        {
            // A zero or negative line would divide by zero, so such hauls all land in bucket 0.
            if (line <= 0) return 0;
            // Integer percent, truncated.
            long pct = (long)haul * 100 / line;
            for (int i = 0; i < UpperPercent.Length; i++)
                if (pct < UpperPercent[i]) return (byte)i;
            return (byte)UpperPercent.Length;
        }

        public static string Label(int bucket)
        {
            if (bucket <= 0) return "under 50%";
            if (bucket >= UpperPercent.Length) return "over " + UpperPercent[UpperPercent.Length - 1].ToString() + "%";
            // Bucket b spans UpperPercent[b-1] up to UpperPercent[b], so bucket 1 reads "50-80%"
            // and bucket 5 falls to the line above as "over 160%".
            return UpperPercent[bucket - 1].ToString() + "-" + UpperPercent[bucket].ToString() + "%";
        }
    }
}
