/*
 * Draws a bingo card as a grid of cells and composes a rich-text sidebar, both from SideClient
 * state. The constructor builds the recap line, the grid container and an empty-state message, and
 * leaves the view hidden. Render refreshes the recap only when its key changes, and shows the
 * empty message when there is no card. It rebuilds the cells when the card size changes and
 * repaints them only when the card version or the haul line moves. SidebarText caches its string
 * against the feed version, the card version and the Book reference. Reset sends every gate back
 * to its sentinel.
 */
using System.Collections.Generic;
using System.Text;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using AfterlifeArcade.Session;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// Ghost Bingo card and event feed on the Side. Not an <see cref="IGameView"/> of its own: it renders from
    /// <see cref="SideClient"/> state under <see cref="ArcadeOverlay"/>'s tabs.
    /// Everything is built once; refreshing is version-gated, so a frame with no change costs a
    /// version compare. The grid tracks the card's size rather than assuming 5x5.
    /// </summary>
    internal sealed class BingoView
    {
        /// <summary>
        /// Marked cells get the orange background and a black label; unmarked ones get the dark
        /// background and CellText.
        /// </summary>
        private static readonly Color CellBg = new Color(0.16f, 0.09f, 0.05f, 0.95f);
        private static readonly Color CellMarked = new Color(1f, 0.45f, 0.10f, 0.85f);
        private static readonly Color CellText = new Color(0.98f, 0.82f, 0.60f, 1f);
        private readonly RectTransform _root;
        private readonly RectTransform _grid;
        private readonly TextMeshProUGUI _recap;
        private readonly TextMeshProUGUI _empty;
        private readonly List<Cell> _cells = new List<Cell>();
        private readonly StringBuilder _sb = new StringBuilder(512);
        /// <summary>
        /// -1 matches no card size, so the first card always triggers Build.
        /// </summary>
        private int _size = -1;
        private int _cardVersion = -1;
        /// <summary>
        /// Held as int while the live value is a ushort, so -1 can never equal it and always forces
        /// a repaint.
        /// </summary>
        private int _haulLine = -1;
        /// <summary>
        /// Render uses -2 as the key while the recap is hidden, so turning the recap on or off
        /// changes the key even if the feed has not moved.
        /// </summary>
        private int _recapKey = -1;
        /// <summary>
        /// Cache keys for SidebarText, compared against the feed version, the card version and the
        /// Book reference.
        /// </summary>
        private int _sideFeed = -1, _sideCard = -1;
        private object _sideBook;
        private string _sideText = "";

        internal BingoView(RectTransform parent)
        {
            // The root stretches over the parent and holds the recap, the grid and the empty
            // message.
            _root = UiFactory.Fill(UiFactory.Rect(parent, "BingoView"));
            _recap = ArcadeOverlay.Text(_root, "", 24f, TextAlignmentOptions.Center, ArcadeTheme.Accent, "Recap");
            ArcadeOverlay.Anchor(_recap.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -30f), new Vector2(0f, 0f));
            _recap.richText = true;
            _grid = UiFactory.Rect(_root, "Grid");
            // The grid is centred and sized in Build; the -16 offset moves it down, away from the
            // recap along the top.
            _grid.anchorMin = _grid.anchorMax = new Vector2(0.5f, 0.5f);
            _grid.pivot = new Vector2(0.5f, 0.5f);
            _grid.anchoredPosition = new Vector2(0f, -16f);
            _empty = ArcadeOverlay.Text(_root, "", 26f, TextAlignmentOptions.Center, ArcadeTheme.Text, "Empty");
            UiFactory.Fill(_empty.rectTransform, 40f);
            _empty.richText = true;
            // Starts hidden until SetActive(true).
            _root.gameObject.SetActive(false);
        }

        internal void SetActive(bool active)
        {
            // SetActive is called only when the state actually differs.
            if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
        }

        /// <summary>
        /// Re-arm the version gates. Called when the Side is opened: <see cref="SideClient"/> is a
        /// process-wide singleton, so its versions outlive this view and - after an earlier round -
        /// can equal what a freshly built view starts counting from. The card grid and its stamps
        /// are then never filled.
        /// </summary>
        internal void Reset()
        {
            _cardVersion = _haulLine = -1;
            _sideFeed = _sideCard = -1;
            _sideBook = null;
            _recapKey = -1;
            ArcadeOverlay.SetText(_recap, "");
        }

        internal void Render(SideClient side, bool showRecap)
        {
            // While showing, the recap follows FeedVersion, so it is re-fetched once per feed
            // change rather than every frame.
            int recapKey = showRecap ? side.FeedVersion : -2;
            if (recapKey != _recapKey)
            {
                _recapKey = recapKey;
                ArcadeOverlay.SetText(_recap, showRecap ? side.Recap() ?? "" : "");
            }

            BingoCard card = side.Card;
            // Without a card the grid is hidden, and the message says whether bingo is disabled or
            // simply not dealt yet.
            if (card == null)
            {
                _grid.gameObject.SetActive(false);
                ArcadeOverlay.SetText(_empty, !side.BingoEnabled
                    ? "Ghost Bingo is off in this lobby."
                    : "No card yet.\n<size=22><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) +
                      ">Cards are dealt to dead players. Everything that happens in the round marks it.</color></size>");
                _empty.gameObject.SetActive(true);
                return;
            }
            _empty.gameObject.SetActive(false);
            _grid.gameObject.SetActive(true);
            // Build also resets _cardVersion, so the version gate below always falls through after
            // a rebuild.
            if (card.Size != _size) Build(card.Size);

            // Labels depend on the Book's haul line, so a change there repaints the cells even if
            // the card is unchanged. With no Book the value is 0.
            ushort haulLine = side.Book != null ? side.Book.HaulLine : (ushort)0;
            if (side.CardVersion == _cardVersion && haulLine == _haulLine) return;
            _cardVersion = side.CardVersion;
            _haulLine = haulLine;

            for (int i = 0; i < _cells.Count; i++)
            {
                Cell c = _cells[i];
                // Squares is indexed in step with the cells, so it must hold at least Size*Size
                // entries.
                BingoSquare sq = (BingoSquare)card.Squares[i];
                bool marked = card.IsMarked(i);
                ArcadeOverlay.SetText(c.Label, BingoCatalog.Label(sq, haulLine));
                c.Bg.color = marked ? CellMarked : CellBg;
                c.Label.color = marked ? Color.black : CellText;
                // Stamp shows only on marked squares that hold a real square, not Free.
                if (c.Stamp.gameObject.activeSelf != (marked && sq != BingoSquare.Free))
                    c.Stamp.gameObject.SetActive(marked && sq != BingoSquare.Free);
            }
        }

        /// <summary>The right sidebar: the shared event feed, this crew's cards, and the best lines.</summary>
        internal string SidebarText(SideClient side)
        {
            // The check on a non-empty _sideText makes the first call compose the text even if the
            // versions happen to match the keys.
            if (side.FeedVersion == _sideFeed && side.CardVersion == _sideCard &&
                ReferenceEquals(side.Book, _sideBook) && _sideText.Length > 0) return _sideText;
            _sideFeed = side.FeedVersion;
            _sideCard = side.CardVersion;
            _sideBook = side.Book;
            _sb.Clear();

            _sb.Append("<b>FEED</b>\n<size=18>");
            if (side.Feed.Count == 0) _sb.Append(Dim("nothing yet")).Append('\n');
            // Walks the feed from its last entry to its first, so the last entry is printed at the
            // top. Each line is trimmed to 30 characters, and deaths are coloured Bad.
            for (int i = side.Feed.Count - 1; i >= 0; i--)
            {
                GameEventRow e = side.Feed[i];
                string line = ArcadeOverlay.Trim(GameEvents.Describe(e, GameBridge.NameOfSlot), 30);
                _sb.Append(e.Kind == GameEventKind.Death ? Colored(line, ArcadeTheme.Bad) : line).Append('\n');
            }
            _sb.Append("</size>\n<b>YOUR CARD</b>\n<size=20>");
            BingoCard card = side.Card;
            if (card == null) _sb.Append(Dim("no card")).Append('\n');
            else
            {
                int lines = LineDetector.PopCount(card.Lines);
                _sb.Append(lines).Append(lines == 1 ? " line" : " lines")
                    .Append(", best line ").Append(card.BestLine).Append('/').Append(card.Size).Append('\n');
            }
            _sb.Append("</size>\n<b>THE DEAD</b>\n<size=20>");
            // Only rows with some progress are ranked, by lines descending and then by best
            // descending. A row with 1 line and best 5 ranks above one with 0 lines and best 4,
            // which shows as "best 4".
            var ranked = new List<BookRow>();
            if (side.Book != null)
                foreach (BookRow row in side.Book.Rows)
                    if (row.BingoBest > 0 || row.BingoLines > 0) ranked.Add(row);
            ranked.Sort((a, b) => a.BingoLines != b.BingoLines
                ? b.BingoLines.CompareTo(a.BingoLines)
                : b.BingoBest.CompareTo(a.BingoBest));
            if (ranked.Count == 0) _sb.Append(Dim("no cards yet")).Append('\n');
            // At most six rows are listed, and the local player's row is coloured Good.
            for (int i = 0; i < ranked.Count && i < 6; i++)
            {
                BookRow r = ranked[i];
                string name = ArcadeOverlay.Trim(GameBridge.NameOfSlot(r.Slot), 14);
                string score = (i + 1) + ". " + name + "  " +
                               (r.BingoLines > 0 ? r.BingoLines + (r.BingoLines == 1 ? " line" : " lines")
                                                 : "best " + r.BingoBest);
                _sb.Append(r.Slot == side.LocalSlot ? Colored(score, ArcadeTheme.Good) : score).Append('\n');
            }
            _sb.Append("</size>");
            // Stores the result so unchanged frames return it without rebuilding.
            return _sideText = _sb.ToString();
        }

        /// <summary>
        /// Destroys the old cells through each Bg's GameObject, which is the slot holding the stamp
        /// and the label.
        /// </summary>
        private void Build(int size)
        {
            foreach (Cell c in _cells) UnityEngine.Object.Destroy(c.Bg.gameObject);
            _cells.Clear();
            _size = size;
            _cardVersion = -1;
            // Sizes are chosen per card size: 3 uses 170/12/20, 5 uses 112/8/16, and any other
            // size uses 140/10/18. The grid side is size*cell+(size-1)*gap, for example 5*112+4*8
            // = 592.
            float cell = size == 3 ? 170f : size == 5 ? 112f : 140f;
            float gap = size == 3 ? 12f : size == 5 ? 8f : 10f;
            float texSize = size == 3 ? 20f : size == 5 ? 16f : 18f;
            float side = size * cell + (size - 1) * gap;
            _grid.sizeDelta = new Vector2(side, side);
            for (int i = 0; i < size * size; i++)
            {
                // Cells are laid out row-major from the top-left, placed by their centres. For
                // size 5, i=7 is row 1, col 2, centred at x=2*120+56=296 and y=120+56=176.
                int row = i / size, col = i % size;
                RectTransform slot = UiFactory.Rect(_grid, "Cell" + i).PlaceTL(col * (cell + gap) + cell / 2f,
                                                                               row * (cell + gap) + cell / 2f, cell, cell);
                Image bg = slot.gameObject.AddComponent<Image>();
                bg.sprite = TexGen.RoundedRect(8);
                bg.type = Image.Type.Sliced;
                bg.raycastTarget = false;
                // The stamp is added before the label, so under Unity UI sibling order the label
                // draws over the big translucent X.
                TextMeshProUGUI stamp = ArcadeOverlay.Text(slot, "X", cell * 0.8f, TextAlignmentOptions.Center,
                    new Color(0f, 0f, 0f, 0.35f), "Stamp");
                UiFactory.Fill(stamp.rectTransform);
                stamp.fontStyle = FontStyles.Bold;
                TextMeshProUGUI label = ArcadeOverlay.Text(slot, "", texSize, TextAlignmentOptions.Center,
                    CellText, "Label");
                UiFactory.Fill(label.rectTransform, 6f);
                // Long square labels wrap inside the 6-unit inset and are truncated rather than
                // overflowing the cell.
                label.enableWordWrapping = true;
                label.overflowMode = TextOverflowModes.Truncate;
                _cells.Add(new Cell(bg, label, stamp));
            }
        }

        /// <summary>
        /// Wrap text in TextMeshPro colour tags, which the richText fields render.
        /// </summary>
        private static string Dim(string s) { return "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">" + s + "</color>"; }
        private static string Colored(string s, Color c) { return "<color=#" + ArcadeTheme.Hex(c) + ">" + s + "</color>"; }

        /// <summary>
        /// Keeps the three per-cell components together so Render can index them alongside the
        /// card's squares.
        /// </summary>
        private readonly struct Cell
        {
            internal Cell(Image bg, TextMeshProUGUI label, TextMeshProUGUI stamp) { Bg = bg; Label = label; Stamp = stamp; }
            internal Image Bg { get; }
            internal TextMeshProUGUI Label { get; }
            internal TextMeshProUGUI Stamp { get; }
        }
    }
}
