/*
 * Shows a small bingo card and a bet ticker on the right edge of the canvas, both built once and
 * started hidden. Render decides each panel's visibility from the caller's flags and from whether
 * SideClient has a card, bets and a book. The card recolours its cells only when CardVersion
 * changes and rebuilds its cells when the card size changes. The ticker rebuilds its text only
 * when the Book reference or the pending count changes. Hide renders with no client, and Reset
 * clears the gates so the next visible frame repaints.
 */
using System.Collections.Generic;
using System.Text;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// The mini bingo card at the right edge and the bet ticker under it. Both are built once and
    /// updated in place per frame - the mini card keys off <see cref="SideClient.CardVersion"/> and
    /// the ticker off the book and the pending count, so a quiet frame does no string work. Each is
    /// hidden with one SetActive when it is not shown.
    /// </summary>
    internal sealed class MiniHud
    {
        /// <summary>
        /// The card panel is 240 square and the ticker 240 by 120, each with a translucent dark
        /// background.
        /// </summary>
        private const float MiniSize = 240f;
        private const float MiniAlpha = 0.78f;
        private const float TickerWidth = 240f;
        private const float TickerHeight = 120f;
        private static readonly Color CellOff = new Color(0.16f, 0.09f, 0.05f, 0.9f);
        private static readonly Color CellOn = new Color(1f, 0.45f, 0.10f, 0.95f);
        private readonly RectTransform _card;
        private readonly RectTransform _cardGrid;
        private readonly RectTransform _ticker;
        private readonly TextMeshProUGUI _tickerText;
        private readonly List<Image> _cells = new List<Image>();
        private readonly StringBuilder _sb = new StringBuilder(256);
        /// <summary>
        /// A size of -1 forces Build on the first card, and the other sentinels force the first
        /// repaint.
        /// </summary>
        private int _size = -1;
        private int _cardVersion = -1;
        private int _tickerPending = -1;
        private object _tickerBook;

        internal MiniHud(RectTransform canvas)
        {
            _card = UiFactory.Rect(canvas, "MiniCard").Place(new Vector2(1f, 0.5f), new Vector2(-28f, 60f),
                new Vector2(MiniSize, MiniSize), new Vector2(1f, 0.5f));
            Image bg = UiFactory.Panel(_card, "Bg", new Color(0.05f, 0.05f, 0.06f, MiniAlpha));
            bg.raycastTarget = false;
            _cardGrid = UiFactory.Rect(_card, "Grid");
            // The 6 inset matches the 228 side used in Build: 240 - 2*6 = 228.
            UiFactory.Fill(_cardGrid, 6f);
            _ticker = UiFactory.Rect(canvas, "BetTicker").Place(new Vector2(1f, 0.5f), new Vector2(-28f, -150f),
                new Vector2(TickerWidth, TickerHeight), new Vector2(1f, 0.5f));
            bg = UiFactory.Panel(_ticker, "Bg", new Color(0.05f, 0.05f, 0.06f, MiniAlpha));
            bg.raycastTarget = false;
            _tickerText = ArcadeOverlay.Text(_ticker, "", 18f, TextAlignmentOptions.TopLeft, ArcadeTheme.Text, "Text");
            UiFactory.Fill(_tickerText.rectTransform, 10f);
            _tickerText.richText = true;
            // Both panels start hidden until Render shows them.
            _card.gameObject.SetActive(false);
            _ticker.gameObject.SetActive(false);
        }

        /// <summary>
        /// With a null client both visibility flags end up false, so both panels hide and no
        /// refresh runs.
        /// </summary>
        internal void Hide() { Render(null, false, false); }

        /// <summary>Re-arm the version gates so the next render refreshes the card and the ticker.</summary>
        internal void Reset() { _cardVersion = _tickerPending = -1; _tickerBook = null; }

        internal void Render(SideClient side, bool showCard, bool showTicker)
        {
            BingoCard card = side?.Card;
            // The card shows only if one exists, and the ticker only when bets are enabled and a
            // book exists.
            showCard &= card != null;
            showTicker &= side != null && side.BetsEnabled && side.Book != null;
            // SetActive is called only on a change, so steady frames cost two comparisons.
            if (_card.gameObject.activeSelf != showCard) _card.gameObject.SetActive(showCard);
            if (_ticker.gameObject.activeSelf != showTicker) _ticker.gameObject.SetActive(showTicker);
            if (showCard) RenderCard(side, card);
            if (showTicker) RenderTicker(side);
        }

        private void RenderCard(SideClient side, BingoCard card)
        {
            // Build resets _cardVersion, so the cells are coloured on the same frame they are
            // rebuilt.
            if (card.Size != _size) Build(card.Size);
            if (side.CardVersion == _cardVersion) return;
            _cardVersion = side.CardVersion;
            for (int i = 0; i < _cells.Count; i++)
                _cells[i].color = card.IsMarked(i) ? CellOn : CellOff;
        }

        private void RenderTicker(SideClient side)
        {
            // The balance shown in the header is not part of this key.
            if (ReferenceEquals(side.Book, _tickerBook) && side.Pending.Count == _tickerPending) return;
            _tickerBook = side.Book;
            _tickerPending = side.Pending.Count;
            BetBookMsg book = side.Book;
            _sb.Clear();
            _sb.Append("<b>ECTO ").Append(side.MyBalance).Append("</b>\n<size=16>");
            int shown = 0;
            // Lists only markets where MyBet has a value, up to three. On the fourth bet shown is
            // already 3, so "..." is appended and the loop stops.
            foreach (BookMarket m in book.Markets)
            {
                BookBet? mine = side.MyBet(m);
                if (!mine.HasValue) continue;
                if (shown++ >= 3) { _sb.Append("...\n"); break; }
                BookBet bet = mine.Value;
                // An option index past the market's options gives pool 0 and "?", and a stake
                // index past Stakes gives a stake of 0.
                int pool = bet.Option < m.Options.Count ? m.Options[bet.Option].Pool : 0;
                string opt = bet.Option < m.Options.Count ? SideTexts.OptionText(m.Kind, m.Options[bet.Option].Value, Session.GameBridge.NameOfSlot) : "?";
                int stake = bet.StakeIndex < book.Stakes.Length ? book.Stakes[bet.StakeIndex] : 0;
                // Each line reads as the option trimmed to 10 characters, the stake, and "@"
                // followed by the multiplier from the total pool and the option's pool.
                _sb.Append(ArcadeOverlay.Trim(opt, 10)).Append(' ').Append(stake)
                    .Append(" @").Append(SideTexts.Multiplier(m.TotalPool, pool)).Append('\n');
            }
            // With nothing listed, the text depends on whether bets are closed.
            if (shown == 0) _sb.Append(side.BetsClosed ? "bets closed" : "no bets yet");
            _sb.Append("</size>");
            ArcadeOverlay.SetText(_tickerText, _sb.ToString());
        }

        private void Build(int size)
        {
            foreach (Image c in _cells) UnityEngine.Object.Destroy(c.gameObject);
            _cells.Clear();
            _size = size;
            _cardVersion = -1;
            // Cells are sized to the card so any size fits the same square.
            float side = 228f, gap = size == 5 ? 5f : 6f;
            // Cells shrink to fit the fixed side: size 5 gives (228-4*5)/5 = 41.6, and size 3
            // gives (228-2*6)/3 = 72.
            float cell = (side - (size - 1) * gap) / size;
            for (int i = 0; i < size * size; i++)
            {
                // Row-major from the top-left, placed by cell centres as in the full card.
                int row = i / size, col = i % size;
                RectTransform slot = UiFactory.Rect(_cardGrid, "C" + i).PlaceTL(
                    col * (cell + gap) + cell / 2f, row * (cell + gap) + cell / 2f, cell, cell);
                Image img = slot.gameObject.AddComponent<Image>();
                img.sprite = TexGen.RoundedRect(6);
                img.type = Image.Type.Sliced;
                img.raycastTarget = false;
                // New cells start unmarked; RenderCard colours them right after Build.
                img.color = CellOff;
                _cells.Add(img);
            }
        }
    }
}
