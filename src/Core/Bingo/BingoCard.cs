using AfterlifeArcade.Core.Events;

namespace AfterlifeArcade.Core.Bingo
{
    // A single player's card, fully resolved to concrete squares at deal time:
    // Squares[cell] == 0 is the free space, which starts out marked.
    //
    // Boards are 3x3 up to 5x5; only a 5x5 has a free space, in its center.
    public sealed class BingoCard
    {
        /// <summary>
        /// Free cells (id 0) start out marked. The free space sitting only at the 5x5 center is
        /// checked by IsValid, not here.
        /// </summary>
        public BingoCard(int size, byte[] squares)
        {
            if (!LineDetector.IsValidSize(size)) throw new System.ArgumentOutOfRangeException(nameof(size));
            if (squares == null || squares.Length != size * size)
                throw new System.ArgumentException("need size*size squares", nameof(squares));

            Size = size;
            // Cloned, so later writes to the caller's array don't move squares under existing
            // marks.
            Squares = (byte[])squares.Clone();
            for (int i = 0; i < Squares.Length; i++)
                if (Squares[i] == 0) Marks |= 1u << i;
        }

        public int Size { get; }
        public byte[] Squares { get; }
        /// <summary>
        /// Bit i is cell i (row*Size + col). The most cells is 25, so a uint holds any board.
        /// </summary>
        public uint Marks { get; private set; }

        public int Cells => Size * Size;
        public ushort Lines => LineDetector.CompleteLines(Size, Marks);
        public bool Blackout => LineDetector.IsBlackout(Size, Marks);
        public int BestLine => LineDetector.BestLine(Size, Marks);

        public bool IsMarked(int cell) => (Marks & (1u << cell)) != 0;

        // Returns true if anything changed.
        public bool Mark(GameEventRow e)
        {
            uint before = Marks;
            for (int i = 0; i < Squares.Length; i++)
            {
                // Free cells are already marked and have no catalog entry to match against.
                if (Squares[i] == 0) continue;
                var def = BingoCatalog.Get((BingoSquare)Squares[i]);
                if (def != null && def.Matches(e)) Marks |= 1u << i;
            }
            return Marks != before;
        }

        // Takes the given marks, but re-asserts the free-space bit in case
        // the incoming value disagrees about where it is.
        public void SetMarks(uint marks)
        {
            uint free = 0;
            for (int i = 0; i < Squares.Length; i++)
                if (Squares[i] == 0) free |= 1u << i;
            // Masking drops bits beyond the board, e.g. anything above bit 15 on a 4x4.
            Marks = (marks & LineDetector.FullMask(Size)) | free;
        }

        public static bool IsValid(int size, System.Collections.Generic.IReadOnlyList<byte> squares)
        {
            if (!LineDetector.IsValidSize(size) || squares.Count != size * size) return false;

            var seen = new System.Collections.Generic.HashSet<byte>();
            for (int i = 0; i < squares.Count; i++)
            {
                byte id = squares[i];
                if (!BingoCatalog.IsKnown(id)) return false;
                // Id 0 is accepted only at index 12 of a 5x5, its center.
                if (id == 0) { if (size != 5 || i != (size * size) / 2) return false; continue; }
                if (!seen.Add(id)) return false; // no duplicate squares
            }
            return true;
        }
    }
}
