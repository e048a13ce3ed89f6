/*
 * Builds the arcade overlay's text panels on Unity UI and TextMeshPro: a placeholder for games
 * without their own view, a scrolling menu keyed by item, a queue of timed toasts, and the
 * spectator betting pages with their sidebar column. BetsView drives a MenuList. Its Build methods
 * fill a list of MenuItems, Render passes that list to MenuList.SetItems every frame, and the
 * command that MenuList.Handle returns goes back to BetsView.Handle, which steps between the
 * market, option, stake and confirm pages. ToastPanel needs Tick each frame to expire, fade and
 * advance its queue. Player names come from Names.Of, which tries the roster, then the scoreboard,
 * then GameBridge.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Input;
using AfterlifeArcade.Session;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Side;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>Display name for a player by id, whatever the roster knows.</summary>
    internal static class Names
    {
        /// <summary>
        /// Returns the first match in the roster members, then in the scoreboard lines. It asks
        /// GameBridge.NameOf only when neither holds the id or both are null.
        /// </summary>
        internal static string Of(ArcadeClient c, ulong id)
        {
            var r = c.Roster;
            if (r != null) foreach (var e in r.Members) if (e.Id == id) return e.Name;
            var s = c.Scoreboard;
            if (s != null) foreach (var l in s.Lines) if (l.Id == id) return l.Name;
            return GameBridge.NameOf(id);
        }
    }

    /// <summary>Shown for a game with no panel yet.</summary>
    internal sealed class PlaceholderGameView : IGameView
    {
        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _text;

        /// <summary>
        /// Fills the parent with no margin. The text inside keeps a 20 unit inset and uses rich
        /// text for the size tags that Render writes.
        /// </summary>
        internal PlaceholderGameView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "PlaceholderView"), 0f);
            _text = ArcadeOverlay.Text(_root, "", 30f, TextAlignmentOptions.Center, ArcadeTheme.Text, "Text");
            UiFactory.Fill(_text.rectTransform, 20f);
            _text.richText = true;
        }

        /// <summary>
        /// Returns false for every game, so this view claims none itself.
        /// </summary>
        public bool Handles(GameId game) => false;
        public void SetActive(bool active) => _root.gameObject.SetActive(active);
        public void Reset() => ArcadeOverlay.SetText(_text, "");

        /// <summary>
        /// Leaves the previous text in place when there is no match. Participant names are joined
        /// with two spaces, and a spectator gets an extra line saying they join the next match.
        /// </summary>
        public void Render(RenderState s, ArcadeOverlay overlay)
        {
            var m = s.Client.Match;
            if (m == null) return;
            bool started = m.HasStarted(s.ServerMs);
            var who = new System.Text.StringBuilder();
            foreach (var id in m.Participants) who.Append(Names.Of(s.Client, id)).Append("  ");
            ArcadeOverlay.SetText(_text, Games.DisplayName(m.Game) + (started ? " in progress" : " starting...")
                + "\n<size=22>" + who + "</size>" + (m.IsParticipant ? "" : "\n\n<size=22>You will join the next match.</size>"));
        }
    }

    /// <summary>
    /// Key identifies a row across rebuilds so the selection can follow it. Label is what is drawn,
    /// and Command is returned when the row is chosen.
    /// </summary>
    internal readonly struct MenuItem
    {
        internal MenuItem(string key, string label, OverlayCommand cmd) { Key = key; Label = label; Command = cmd; }
        internal string Key { get; }
        internal string Label { get; }
        internal OverlayCommand Command { get; }
    }

    /// <summary>A vertical menu of full width rows with a visible selection, indices shifted by how many
    /// rows the panel can show.</summary>
    internal sealed class MenuList
    {
        private readonly RectTransform _root;
        private readonly int _maxRows;
        /// <summary>
        /// Row widgets are created on demand and kept. Rows past the visible count are hidden,
        /// never destroyed.
        /// </summary>
        private readonly List<(Image bg, TextMeshProUGUI text)> _rows = new List<(Image, TextMeshProUGUI)>();
        /// <summary>
        /// Holds what each row last drew and whether it was selected, so unchanged rows skip
        /// SetText.
        /// </summary>
        private readonly List<(string text, bool on)> _shown = new List<(string, bool)>();
        private readonly List<MenuItem> _current = new List<MenuItem>();
        private readonly Dictionary<string, string> _more = new Dictionary<string, string>();
        private int _selected;
        // Key-based: callers build a fresh list, indices survive a reshuffle.
        private string _selectedKey = "";

        /// <summary>
        /// A maxRows below 1 becomes 1. The default of 99 also turns on the 150 unit top offset in
        /// the compact layout.
        /// </summary>
        internal MenuList(RectTransform root, int maxRows = 99) { _root = root; _maxRows = Math.Max(1, maxRows); }

        internal void ResetSelection() { _selected = 0; _selectedKey = ""; }

        /// <summary>
        /// Meant to be called every frame with the current items. The selection is found again by
        /// key, and if the key is gone it falls back to the first row.
        /// </summary>
        internal void SetItems(List<MenuItem> items, bool compact)
        {
            _current.Clear(); _current.AddRange(items);
            int visible = Math.Min(_current.Count, _maxRows);
            while (_rows.Count < visible) { _rows.Add(CreateRow(_rows.Count)); _shown.Add((null, false)); }
            _selected = 0;
            // Picks the last index that has the stored key. With no match, _selected stays 0.
            for (int i = 0; i < _current.Count; i++) if (_current[i].Key == _selectedKey) _selected = i;
            // An empty list leaves the stored key as it was, so a later list holding that key
            // restores the selection.
            if (_current.Count > 0) _selectedKey = _current[_selected].Key;
            // The window is the first item index drawn, centred on the selection where possible.
            // Example: 20 items, 11 rows and selection 15 give clamp(15 - 5, 0, 9) = 9, so the
            // rows show items 9 to 19.
            int window = Mathf.Clamp(_selected - visible / 2, 0, Math.Max(0, _current.Count - visible));
            float h = compact ? 40f : 52f;
            for (int r = 0; r < _rows.Count; r++)
            {
                var (bg, text) = _rows[r];
                bool show = r < visible;
                if (bg.gameObject.activeSelf != show) bg.gameObject.SetActive(show);
                if (!show) continue;
                int index = window + r;
                var t = bg.rectTransform;
                t.anchorMin = new Vector2(0f, 1f); t.anchorMax = new Vector2(1f, 1f);
                t.pivot = new Vector2(0.5f, 1f);
                // Rows stack downward 6 units apart. Compact rows are 40 tall, otherwise 52.
                t.anchoredPosition = new Vector2(0f, -(r * (h + 6f)) - (compact && _maxRows >= 99 ? 150f : 0f));
                t.sizeDelta = new Vector2(0f, h);
                bool selected = index == _selected;
                bg.color = selected ? UiFactory.Theme.ButtonHighlight : UiFactory.Theme.ButtonBg;
                string plain = _current[index].Label;
                // Marks the top row when items are scrolled off above, and the bottom row when
                // items remain below. In the example above the top row is marked and the bottom is
                // not, since item 19 is the last.
                if (r == 0 && window > 0 || r == visible - 1 && index < _current.Count - 1) plain = More(plain);
                // SetText runs only when this row's label or selection state changed.
                if (!string.Equals(_shown[r].text, plain, StringComparison.Ordinal) || _shown[r].on != selected)
                {
                    _shown[r] = (plain, selected);
                    ArcadeOverlay.SetText(text, selected ? "> " + plain : plain);
                }
                text.fontSize = compact ? 22f : 26f;
            }
        }

        /// <summary>A label at the edge of a scrolled list, marked as having more rows beyond it; the marked
        /// label is memoised so it costs no allocation per frame.</summary>
        private string More(string label)
        {
            // The cache is emptied once it holds more than 256 labels, which keeps its size
            // bounded.
            if (!_more.TryGetValue(label, out string s))
            {
                if (_more.Count > 256) _more.Clear();
                _more[label] = s = "... " + label;
            }
            return s;
        }

        /// <summary>
        /// Up and down wrap around, and the action returns the selected item's command. A move
        /// changes only the index; the drawn highlight follows at the next SetItems.
        /// </summary>
        internal OverlayCommand Handle(IArcadeInput input)
        {
            if (_current.Count == 0) return OverlayCommand.None;
            if (input.Pressed == Dir.Up) Move(-1);
            else if (input.Pressed == Dir.Down) Move(+1);
            if (!input.ActionPressed) return OverlayCommand.None;
            Sfx.Play(SfxKind.Select);
            // Clamped so the index stays inside the list held from the last SetItems.
            return _current[Mathf.Clamp(_selected, 0, _current.Count - 1)].Command;
        }

        private void Move(int delta)
        {
            // Adding Count before the modulo keeps the result non-negative. From 0 with delta -1
            // in five items: (0 - 1 + 5) % 5 = 4.
            _selected = (_selected + delta + _current.Count) % _current.Count;
            _selectedKey = _current[_selected].Key;
            Sfx.Play(SfxKind.Select);
        }

        private (Image, TextMeshProUGUI) CreateRow(int index)
        {
            // Rows ignore raycasts, and the sliced rounded sprite stretches to fit any row size.
            var rt = UiFactory.Rect(_root, "Item" + index);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = TexGen.RoundedRect(UiFactory.Theme.CornerRadius, 0);
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;
            var text = ArcadeOverlay.Text(rt, "", 26f, TextAlignmentOptions.Center, ArcadeTheme.Text, "Label");
            UiFactory.Fill(text.rectTransform, 6f);
            return (bg, text);
        }
    }

    /// <summary>Toasts at the top of the screen. One at a time; a queued message waits for the one on
    /// screen instead of replacing it.</summary>
    internal sealed class ToastPanel
    {
        /// <summary>
        /// Duration used by ShowMessage and by the scoreboard toast. Enqueue callers pass their own
        /// duration.
        /// </summary>
        private const float ShowSeconds = 8f;
        /// <summary>
        /// When the queue is full, the oldest waiting toast is dropped to make room.
        /// </summary>
        private const int MaxQueue = 8;

        private readonly GameObject _root;
        private readonly CanvasGroup _group;
        private readonly TextMeshProUGUI _text;
        private readonly Queue<(string text, float height, float seconds)> _queue = new Queue<(string, float, float)>();
        /// <summary>
        /// Real time at which the current toast ends. A value of -1 means nothing is on screen.
        /// </summary>
        private float _until = -1f;

        internal ToastPanel(RectTransform canvas)
        {
            // Anchored top centre, 40 units below the edge and 620 wide. It blocks no input and
            // starts hidden.
            var root = UiFactory.Place(UiFactory.Rect(canvas, "ScoreToast"),
                new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(620f, 300f));
            _root = root.gameObject;
            _group = _root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            UiFactory.Panel(root, "Bg", null, true).raycastTarget = false;
            _text = ArcadeOverlay.Text(root, "", 24f, TextAlignmentOptions.Top, ArcadeTheme.Text, "Text");
            UiFactory.Fill(_text.rectTransform, 18f);
            _text.richText = true;
            _root.SetActive(false);
        }

        /// <summary>Shows now and replaces anything on screen. A warning is red, a fact is the accent.</summary>
        internal void ShowMessage(string header, string body, bool warning)
        {
            // The header is upper-cased and coloured, and the body is drawn at size 22. The queue
            // is left intact, so waiting toasts follow once this one ends.
            var color = warning ? ArcadeTheme.Bad : ArcadeTheme.Accent;
            string text = "<b><color=#" + ArcadeTheme.Hex(color) + ">" + header.ToUpperInvariant() + "</color></b>\n<size=22>" + body + "</size>";
            Present(text, HeightFor(body), ShowSeconds);
        }

        /// <summary>Queued behind whatever is on screen, for an independently timed note such as a side
        /// bet result.</summary>
        internal void Enqueue(string header, string body, Color headerColor, float seconds)
        {
            // Builds the same markup as ShowMessage, with a header colour and duration chosen by
            // the caller.
            string text = "<b><color=#" + ArcadeTheme.Hex(headerColor) + ">" + header.ToUpperInvariant() + "</color></b>\n<size=22>" + body + "</size>";
            Enqueue(text, HeightFor(body), seconds);
        }

        /// <summary>
        /// Lists up to six players who played today, in the message's own order, with the local
        /// player in the good colour.
        /// </summary>
        internal void Show(ScoreboardMsg msg, ulong localId)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<b><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Accent)).Append(">AFTERLIFE ARCADE - TODAY</color></b>\n");
            int shown = 0;
            foreach (var line in msg.Lines)
            {
                // Players with no games today are skipped without using up one of the six places.
                if (line.TodayPlayed == 0 || shown >= 6) continue;
                shown++;
                var c = line.Id == localId ? ArcadeTheme.Good : ArcadeTheme.Text;
                sb.Append("<color=#").Append(ArcadeTheme.Hex(c)).Append(">").Append(shown).Append(". ")
                    .Append(ArcadeOverlay.Trim(line.Name, 18)).Append("   ")
                    .Append(line.TodayWins).Append(line.TodayWins == 1 ? " win" : " wins")
                    .Append(" / ").Append(line.TodayPlayed).Append("</color>");
                // A best reaction time of zero is treated as none and is not shown.
                if (line.BestReactionMs > 0)
                    sb.Append("<size=20><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim))
                        .Append(">  best ").Append(line.BestReactionMs).Append(" ms</color></size>");
                sb.Append('\n');
            }
            if (shown == 0) return;    // nobody has played anything
            // Height grows by 34 per line: three players give 70 + 3 * 34 = 172.
            Enqueue(sb.ToString(), 70f + shown * 34f, ShowSeconds);
        }

        /// <summary>
        /// Must run every frame. It uses real time since startup, so toast timing ignores
        /// Time.timeScale.
        /// </summary>
        internal void Tick()
        {
            // When idle, shows the next queued toast if there is one.
            if (_until < 0f) { if (_queue.Count > 0) Next(); return; }
            float left = _until - UnityEngine.Time.realtimeSinceStartup;
            // When expired, hides the panel and moves straight on to the next queued toast.
            if (left <= 0f)
            {
                _until = -1f;
                _root.SetActive(false);
                if (_queue.Count > 0) Next();
                return;
            }
            // Fades over its last second instead of vanishing.
            _group.alpha = Mathf.Clamp01(left / 1f);
        }

        /// <summary>
        /// Drops the oldest entries until there is room. The new toast shows at once when nothing
        /// is on screen; otherwise Tick brings it up later.
        /// </summary>
        private void Enqueue(string text, float height, float seconds)
        {
            while (_queue.Count >= MaxQueue) _queue.Dequeue();
            _queue.Enqueue((text, height, seconds));
            if (_until < 0f) Next();
        }

        private void Next()
        {
            // Callers check that the queue is non-empty first, since Queue.Dequeue throws on an
            // empty queue.
            var (text, height, seconds) = _queue.Dequeue();
            Present(text, height, seconds);
        }

        private void Present(string text, float height, float seconds)
        {
            // Alpha is reset to full so a toast that was fading does not pass its transparency on.
            // Height is set per toast while the width stays 620.
            ArcadeOverlay.SetText(_text, text);
            ((RectTransform)_root.transform).sizeDelta = new Vector2(620f, height);
            _until = UnityEngine.Time.realtimeSinceStartup + seconds;
            _group.alpha = 1f;
            _root.SetActive(true);
        }

        private static float HeightFor(string body)
        {
            // Estimates wrapped lines at about 46 characters each, plus one for the header.
            // Example: a 100 character single-line body gives 1 + (1 + 2) = 4 lines, so the height
            // is 40 + 4 * 30 = 160.
            int lines = 1;
            foreach (var part in body.Split('\n')) lines += 1 + part.Length / 46;
            return 40f + lines * 30f;
        }
    }

    /// <summary>The betting view: markets, options and stakes.</summary>
    internal sealed class BetsView
    {
        /// <summary>
        /// Navigation codes carried in the BetNav commands that the Build methods create and Handle
        /// reads.
        /// </summary>
        internal const byte NavMarket = 1;
        internal const byte NavOption = 2;
        internal const byte NavStake = 3;
        internal const byte NavBack = 4;
        internal const byte NavConfirm = 5;

        /// <summary>
        /// The pages in order. Back steps one page toward Markets.
        /// </summary>
        private enum Level { Markets, Options, Stake, Confirm }

        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _header;
        private readonly MenuList _menu;
        private Level _level = Level.Markets;
        /// <summary>
        /// Market id, option index and stake index chosen so far. Each keeps its value until a
        /// later choice overwrites it.
        /// </summary>
        private byte _market;
        private byte _option;
        private byte _stake;
        /// <summary>
        /// Message shown under the header, such as a CanBet refusal or a closed market; null when
        /// there is none.
        /// </summary>
        private string? _error;
        private readonly List<MenuItem> _current = new List<MenuItem>();

        internal BetsView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "BetsView"), 0f);
            _header = ArcadeOverlay.Text(_root, "", 26f, TextAlignmentOptions.Top, ArcadeTheme.Text, "Header");
            ArcadeOverlay.Anchor(_header.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(8f, -96f), new Vector2(-8f, -4f));
            _header.richText = true;
            var list = UiFactory.Rect(_root, "BetMenu");
            ArcadeOverlay.Anchor(list, new Vector2(0.04f, 0f), new Vector2(0.96f, 1f), new Vector2(0f, 4f), new Vector2(0f, -104f));
            _menu = new MenuList(list, 11);
            _root.gameObject.SetActive(false);
        }

        internal void SetActive(bool active)
        {
            if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
        }

        internal void Reset()
        {
            // Clears both caches so the next Render and SidebarText rebuild from scratch.
            _level = Level.Markets;
            _error = null;
            _builtBook = null;
            _builtKey = -1;
            _sideBook = null;
            _sidePending = -1;
            _menu.ResetSelection();
        }

        internal OverlayCommand Handle(IArcadeInput input, SideClient side)
        {
            // Commands other than bet navigation pass straight through to the caller. Every
            // navigation forces a rebuild by clearing the build key.
            var cmd = _menu.Handle(input);
            if (cmd.Kind != OverlayCommandKind.BetNav) return cmd;
            _builtKey = -1;
            switch (cmd.Nav)
            {
                case NavMarket: _market = cmd.Market; _level = Level.Options; _error = null; break;
                case NavOption: _option = cmd.Option; _level = Level.Stake; break;
                case NavStake: _stake = cmd.Stake; _level = Level.Confirm; break;
                // Confirm goes back to Stake, Stake goes back to Options, and anything else goes
                // back to Markets.
                case NavBack: _level = _level == Level.Confirm ? Level.Stake : _level == Level.Stake ? Level.Options : Level.Markets; _error = null; break;
                case NavConfirm:
                    // CanBet returns a reason to refuse, or null. On null the view resets to the
                    // market list and returns the Bet command for the caller to send.
                    string? why = side.CanBet(_market, _option, _stake);
                    if (why != null) _error = why;
                    else { _level = Level.Markets; _error = null; return OverlayCommand.Bet(_market, _option, _stake); }
                    break;
            }
            return OverlayCommand.None;
        }

        internal void Render(SideClient side)
        {
            // Rebuilt only when the book or the build key changes, not on every frame.
            if (!ReferenceEquals(side.Book, _builtBook) || BuildKey(side) != _builtKey) Build(side);
            _menu.SetItems(_current, compact: true);
        }

        // Captures what Build depends on besides the book: the page, the pending count, the error and
        // the balance.
        private int BuildKey(SideClient side) =>
            ((int)_level << 24) ^ (side.Pending.Count << 16) ^ (_error?.GetHashCode() ?? 0) ^ side.MyBalance;

        private void Build(SideClient side)
        {
            var book = side.Book;
            // The book and key are recorded before any reset below. When a closed market sends the
            // view back to Markets, the level and error change, so the next Render sees a new key
            // and builds once more.
            _builtBook = book;
            _builtKey = BuildKey(side);
            _current.Clear();
            // With no book, or with betting disabled, the menu is left empty and only the header
            // explains why.
            if (book == null || !side.BetsEnabled)
            {
                ArcadeOverlay.SetText(_header, "Spectator Betting is off in this lobby.");
                return;
            }
            var market = book.Find(_market);
            // Every page past Markets needs its market to still exist and be open. The non-null
            // assertions below rest on this check.
            if (_level != Level.Markets && (market == null || market.Status != MarketStatus.Open))
            {
                _level = Level.Markets;
                _error = "That market just closed.";
            }
            switch (_level)
            {
                case Level.Markets: BuildMarkets(side, book); break;
                case Level.Options: BuildOptions(side, market!); break;
                case Level.Stake: BuildStakes(side, book, market!); break;
                default: BuildConfirm(side, book, market!); break;
            }
        }

        private void BuildMarkets(SideClient side, BetBookMsg book)
        {
            int open = 0;
            // One row per open market, keyed by market id so the selection follows the market when
            // the list changes.
            foreach (var m in book.Markets)
            {
                if (m.Status != MarketStatus.Open) continue;
                open++;
                _sb.Clear();
                _sb.Append(Title(m, book)).Append(":  ");
                // Shows at most three visible options, each name trimmed to 10 characters, with a
                // dash in place of the multiplier when the option is locked.
                for (int i = 0, shown = 0; i < m.Options.Count && shown < 3; i++)
                {
                    if (IsHidden(m, i, side)) continue;
                    if (shown++ > 0) _sb.Append("  ");
                    _sb.Append(ArcadeOverlay.Trim(SideTexts.OptionText(m.Kind, m.Options[i].Value, GameBridge.NameOfSlot), 10)).Append(' ')
                        .Append(SideClient.IsLocked(m, i) ? "-" : SideTexts.Multiplier(m.TotalPool, m.Options[i].Pool));
                }
                if (VisibleOptions(m, side) > 3) _sb.Append(" ..");
                // Only one tag is added, checked in this order: an existing bet, all visible
                // options locked, then a bet still being sent.
                if (side.MyBet(m) != null) _sb.Append("  [your bet]");
                else if (AllLocked(m, side)) _sb.Append("  [not inside]");
                else if (side.IsPending(m.Id)) _sb.Append("  [sending]");
                _current.Add(new MenuItem("m" + m.Id, ArcadeOverlay.Trim(_sb.ToString(), 64), OverlayCommand.Navigate(NavMarket, m.Id, 0, 0)));
            }
            // The header uses the first case that applies: Company day, closed round, no open
            // market, or the prompt.
            string head = side.CompanyDay ? "No bets on the Company moon."
                : side.BetsClosed ? "Bets are closed for this round."
                : open == 0 ? "No open markets right now." : "Pick a market";
            ArcadeOverlay.SetText(_header, head + ErrorLine() + "\n<size=20><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim)
                + ">You have " + side.MyBalance + " Ecto. Pari-mutuel: winners share the whole pool.</color></size>");
        }

        private void BuildOptions(SideClient side, BookMarket m)
        {
            // Hidden options are skipped, but each row keeps its real option index in both key and
            // command, so the choice maps back to the book.
            for (int i = 0; i < m.Options.Count; i++)
            {
                // A set VoidMask bit hides that option: mask 5 (binary 101) hides options 0 and 2.
                if (IsHidden(m, i, side)) continue;
                var o = m.Options[i];
                string label = SideTexts.OptionText(m.Kind, o.Value, GameBridge.NameOfSlot) + "   "
                    + SideTexts.Multiplier(m.TotalPool, o.Pool) + "   (" + o.Pool + " Ecto on it)"
                    + (SideClient.IsLocked(m, i) ? "   - not inside" : "");
                _current.Add(new MenuItem("o" + i, label, OverlayCommand.Navigate(NavOption, m.Id, (byte)i, 0)));
            }
            _current.Add(new MenuItem("back", "Back", OverlayCommand.Navigate(NavBack, m.Id, 0, 0)));
            ArcadeOverlay.SetText(_header, Title(m, side.Book!) + ErrorLine() + "\n<size=20><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim)
                + ">Total pool " + m.TotalPool + " Ecto. One bet per market; none on yourself; only on players inside the building.</color></size>");
        }

        private void BuildStakes(SideClient side, BetBookMsg book, BookMarket m)
        {
            // Every stake in the book is offered, even those above the balance. Those are only
            // labelled, and CanBet decides at confirm time. The chosen option travels in each
            // command.
            for (int i = 0; i < book.Stakes.Length; i++)
            {
                ushort s = book.Stakes[i];
                string label = s + " Ecto" + (s > side.MyBalance ? "  (not enough)" : "");
                _current.Add(new MenuItem("s" + i, label, OverlayCommand.Navigate(NavStake, m.Id, _option, (byte)i)));
            }
            _current.Add(new MenuItem("back", "Back", OverlayCommand.Navigate(NavBack, m.Id, 0, 0)));
            ArcadeOverlay.SetText(_header, "Stake on " + OptionName(m, _option) + ErrorLine() + "\n<size=20><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim)
                + ">You have " + side.MyBalance + " Ecto.</color></size>");
        }

        private void BuildConfirm(SideClient side, BetBookMsg book, BookMarket m)
        {
            // Stake or option indexes out of range count as zero, so the projection never reads
            // past the arrays.
            int stake = _stake < book.Stakes.Length ? book.Stakes[_stake] : 0;
            // Projected with this bet in, naturally lower than the view was looking at.
            int newPool = m.TotalPool + stake;
            int newSide = (_option < m.Options.Count ? m.Options[_option].Pool : 0) + stake;
            _current.Add(new MenuItem("confirm", "Place bet", OverlayCommand.Navigate(NavConfirm, m.Id, _option, _stake)));
            _current.Add(new MenuItem("back", "Back", OverlayCommand.Navigate(NavBack, m.Id, 0, 0)));
            // The projection adds the stake to both pools. Example: total pool 100, option pool 20
            // and stake 10 pass Multiplier(110, 30).
            ArcadeOverlay.SetText(_header, "Bet " + stake + " Ecto on " + OptionName(m, _option) + "?  (about " + SideTexts.Multiplier(newPool, newSide) + " now)" + ErrorLine()
                + "\n<size=20><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">" + Title(m, book) + ". The odds move as others bet.</color></size>");
        }

        // Shared by the market lines and the sidebar.
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(512);

        // Rebuilt only when the book or the local pending list changes, not every frame.
        private object? _sideBook;
        /// <summary>
        /// Cache key for SidebarText: the book reference and pending count the text was built from.
        /// A value of -1 forces the first build.
        /// </summary>
        private int _sidePending = -1;
        private string _sideText = "";
        // The menu page: rebuilt on a new book or a build key change, not every frame.
        private object? _builtBook;
        /// <summary>
        /// Set to -1 by Reset and by each navigation to ask Render for a rebuild.
        /// </summary>
        private int _builtKey = -1;

        /// <summary>The sidebar's own betting column.</summary>
        internal string SidebarText(SideClient side)
        {
            // Returns the cached text while the book reference and the pending count are unchanged
            // and some text exists.
            if (ReferenceEquals(side.Book, _sideBook) && side.Pending.Count == _sidePending && _sideText.Length > 0)
                return _sideText;
            _sideBook = side.Book;
            _sidePending = side.Pending.Count;
            _sb.Clear();
            _sb.Append("<b>YOUR ECTO</b>\n<size=34>").Append(side.MyBalance).Append("</size>\n\n<b>YOUR BETS</b>\n<size=19>");
            var book = side.Book;
            bool any = false;
            if (book != null)
                foreach (var m in book.Markets)
                {
                    // Lists each market that holds the local player's bet. Stake and option
                    // indexes past the arrays give 0.
                    var b = side.MyBet(m);
                    if (b == null) continue;
                    any = true;
                    var bet = b.Value;
                    int stake = bet.StakeIndex < book.Stakes.Length ? book.Stakes[bet.StakeIndex] : 0;
                    int optionPool = bet.Option < m.Options.Count ? m.Options[bet.Option].Pool : 0;
                    _sb.Append(ArcadeOverlay.Trim(Title(m, book), 18)).Append(": ")
                        .Append(ArcadeOverlay.Trim(OptionName(m, bet.Option), 10)).Append(' ').Append(stake)
                        .Append(" @").Append(SideTexts.Multiplier(m.TotalPool, optionPool)).Append('\n');
                }
            // Bets still being sent are only counted, not listed.
            if (side.Pending.Count > 0)
            {
                any = true;
                _sb.Append("<color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">sending ").Append(side.Pending.Count).Append(side.Pending.Count == 1 ? " bet" : " bets").Append("...</color>\n");
            }
            // "none" appears only when there is neither a placed bet nor a pending one.
            if (!any) _sb.Append("<color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">none</color>\n");
            _sb.Append("</size>\n<b>TOP</b>\n<size=19>");
            if (book != null)
            {
                // Sorted copy, not the book's own row order.
                var rows = new List<BookRow>(book.Rows);
                // Highest balance comes first, with ties broken by lower slot. Example: balances
                // of 50 at slot 3 and 50 at slot 1 put slot 1 first.
                rows.Sort((a, b) => a.Balance != b.Balance ? b.Balance.CompareTo(a.Balance) : a.Slot.CompareTo(b.Slot));
                for (int i = 0; i < rows.Count && i < 6; i++)
                {
                    string line = (i + 1) + ". " + ArcadeOverlay.Trim(GameBridge.NameOfSlot(rows[i].Slot), 14) + "  " + rows[i].Balance;
                    // The local player's row is drawn in the good colour.
                    _sb.Append(rows[i].Slot == side.LocalSlot ? "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Good) + ">" + line + "</color>" : line)
                       .Append('\n');
                }
            }
            _sb.Append("</size>\n<size=17><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim))
               .Append(">Bets close when the ship leaves. Bets on a player are open while they are inside the building. A bet placed in the last seconds before its outcome is refunded.</color></size>");
            _sideText = _sb.ToString();
            return _sideText;
        }

        private static string Title(BookMarket m, BetBookMsg book) =>
            SideTexts.MarketTitle(m.Kind, m.Subject, book.HaulLine, GameBridge.NameOfSlot);

        /// <summary>
        /// Falls back to "?" for an option index outside the market.
        /// </summary>
        private static string OptionName(BookMarket m, int option) =>
            option < m.Options.Count ? SideTexts.OptionText(m.Kind, m.Options[option].Value, GameBridge.NameOfSlot) : "?";

        /// <summary>Never drawn: either the game voided it, or it names the local player in a next-to-die
        /// market, and nobody bets on themselves.</summary>
        private static bool IsHidden(BookMarket m, int option, SideClient side) =>
            (m.VoidMask & (1 << option)) != 0 || (m.Kind == MarketKind.NextToDie && m.Options[option].Value == side.LocalSlot);

        /// <summary>
        /// True only when at least one option is visible and every visible one is locked. A market
        /// with nothing visible gives false.
        /// </summary>
        private static bool AllLocked(BookMarket m, SideClient side)
        {
            bool any = false;
            for (int i = 0; i < m.Options.Count; i++)
            {
                if (IsHidden(m, i, side)) continue;
                if (!SideClient.IsLocked(m, i)) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Counts the options that IsHidden lets through. The market line ends in ".." when this
        /// count is over three.
        /// </summary>
        private static int VisibleOptions(BookMarket m, SideClient side)
        {
            int n = 0;
            for (int i = 0; i < m.Options.Count; i++) if (!IsHidden(m, i, side)) n++;
            return n;
        }

        /// <summary>
        /// Empty when there is no error; otherwise a red line appended to every page header.
        /// </summary>
        private string ErrorLine() => _error != null ? "\n<size=22><color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">" + _error + "</color></size>" : "";
    }
}
