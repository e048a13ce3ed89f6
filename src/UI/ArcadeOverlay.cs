/*
 * Builds the arcade's Unity UI once, hidden, and redraws it from a RenderState each frame. Render
 * picks one screen from the client's practice, match, roster and the selected tab, fills a shared
 * menu item list and swaps which game view owns the viewport. It then shows either the compact
 * lobby card or the full panel with status, sidebar and footer text. HandleMenuInput runs between
 * renders and routes keys by the screen the last Render picked, returning the committed command or
 * flipping local state such as the tab or the watch toggle. Per-frame work goes through delegates
 * made once, so arguments are parked in fields for the call and cleared after. Text builders keep
 * their last inputs and string and skip the rebuild when nothing changed; ResetSession clears
 * those keys, and EnableVr turns the same canvas into a world-space quad that VrTick steers in
 * front of the camera.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using AfterlifeArcade.Events;
using AfterlifeArcade.Input;
using AfterlifeArcade.Session;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// The full-screen arcade overlay: panel, roster and scoreboard side bar, ghost-bingo card,
    /// in-game views and the global ghost toast. A thin view over a snapshot rebuilt by the
    /// runtime every frame; it never sends a command, it only reports what the player clicked.
    /// </summary>
    internal sealed class ArcadeOverlay
    {
        // Above every stock panel (sorting order 1): the arcade is the point of being dead,
        // so it must never render behind the terminal or radio it was opened for.
        private const int SortingOrder = 60;

        /// <summary>
        /// Read on every render (dim, opacity, death recap) and once in the constructor to decide
        /// whether Bets are hidden.
        /// </summary>
        private readonly ArcadeConfig _cfg;
        private readonly Canvas _canvas;
        private readonly GameObject _panelRoot;
        private readonly Image _dim;
        private readonly Image _panel;
        /// <summary>
        /// _status is the header's right-hand phase text, _info the lobby or results text over the
        /// upper content area, _sidebar the roster and today's scores, _footer the key hints along
        /// the bottom edge.
        /// </summary>
        private readonly TextMeshProUGUI _status, _footer, _info, _sidebar;
        /// <summary>
        /// Parent shared by every game view; it fills the content area, and the info text, menu and
        /// tab views are added after it so they draw on top.
        /// </summary>
        private readonly RectTransform _gameArea;
        private readonly MenuList _menu;

        // Compact ready-up card: lets the host see the flow while this window still sits
        // in front of the game.
        private readonly RectTransform _panelHolder, _compact;
        private readonly TextMeshProUGUI _compactHead, _compactInfo, _compactFooter;
        private readonly MenuList _compactMenu;
        /// <summary>
        /// Set only by SetCompact and cleared by SetVisible(false); HandleMenuCached reads it to
        /// send keys to the compact menu instead of the full one.
        /// </summary>
        private bool _isCompact;

        /// <summary>True while a live match on the big screen owns the window instead of
        /// the compact lobby card. Reset whenever the match changes.</summary>
        private bool _watchMatch;
        /// <summary>
        /// The match that _watchMatch was chosen for, compared by reference in PickScreen; a
        /// different match object, including null, clears the toggle.
        /// </summary>
        private object _watchFor;

        /// <summary>
        /// Parented to the canvas root rather than the overlay, so toasts keep showing while the
        /// panel is hidden.
        /// </summary>
        private readonly ToastPanel _toast;

        // Menu panel framing (the panel is flattened into MenuList; these are its frame).
        private readonly RectTransform _menuRoot;

        // Tabs (the panel header): left/right switch the side context.
        private readonly TextMeshProUGUI[] _tabLabels = new TextMeshProUGUI[4];
        /// <summary>
        /// Bit key of the last drawn tab strip; computed keys are never negative, so -1 forces the
        /// first draw and a redraw after ResetSession.
        /// </summary>
        private int _tabKey = -1;

        // Bingo card, spectator Bets board and haunt powers.
        private readonly BingoView _bingo;
        private readonly BetsView _bets;
        private readonly HauntView _haunt;
        private readonly MiniHud _mini;
        /// <summary>
        /// Fixed at construction from config and the loaded soft dependency; it removes the Bets
        /// tab and switches off the mini HUD's bets part.
        /// </summary>
        private readonly bool _hideBets;
        /// <summary>
        /// Selected side context; CycleTab moves it and RenderInner drops it back to Games when its
        /// feature becomes disabled.
        /// </summary>
        private OverlayTab _tab;
        /// <summary>
        /// Screen chosen by the latest Render; HandleMenuCached and RenderMiniCached read it, so
        /// between frames they act on the screen last drawn.
        /// </summary>
        private Screen _screen;
        /// <summary>
        /// One-shot request from PreferBingoOnNextCard; it stays pending until a render finds a
        /// bingo card with the Bingo tab enabled.
        /// </summary>
        private bool _preferBingo;
        /// <summary>
        /// Set only for the length of a HandleMenuInput call.
        /// </summary>
        private ArcadeClient _menuClient;
        private SideClient _miniSide;
        private bool _miniVisible;
        /// <summary>
        /// Created once and reused so that handing them to ReflectionGuard.Run each frame allocates
        /// no new delegate; _renderMini is created on first use.
        /// </summary>
        private Action _renderMini, _tickToast, _renderInner;
        private Func<OverlayCommand> _handleMenu;

        /// <summary>
        /// Order matters: ViewFor returns the first view that handles a game and falls back to
        /// index 0, the placeholder.
        /// </summary>
        private readonly List<IGameView> _views = new List<IGameView>();
        /// <summary>
        /// Cleared and refilled on every render by the branch of the chosen screen, then handed to
        /// whichever menu is showing.
        /// </summary>
        private readonly List<MenuItem> _items = new List<MenuItem>();

        // The game (or practice) whose view currently owns the viewport.
        private IGameView _activeView;
        /// <summary>
        /// Match whose end sting has already played, compared by reference so the sound fires once
        /// per match object.
        /// </summary>
        private ClientMatch _endSoundFor;

        /// <summary>
        /// Shared by BuildLobbyText, ResultsText and SidebarText; each clears it first and returns
        /// a fresh string, so nothing depends on what the previous caller left behind.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(512);
        private string _sidebarText = "";
        /// <summary>
        /// Paired with _statusSecs = -1: StatusText clamps seconds to zero or more, so the first
        /// comparison misses whatever the phase is.
        /// </summary>
        private LobbyPhase _statusPhase = (LobbyPhase)255;
        private int _statusSecs = -1;
        private string _statusText = "";
        /// <summary>
        /// Computed footer modes are zero or more, so -1 forces the first build; ResetSession sets
        /// it back.
        /// </summary>
        private int _footerMode = -1;
        private string _footerText = "";
        /// <summary>
        /// Computed lobby keys are zero or more, so -1 forces a rebuild.
        /// </summary>
        private int _lobbyKey = -1;
        private string _lobbyText = "";

        // Per-render cache so the Cached methods close over no locals.
        private RenderState _rs;
        /// <summary>
        /// Set only for the length of a HandleMenuInput call.
        /// </summary>
        private IArcadeInput _menuInput;

        // Last inputs of the cached sidebar, status, footer and lobby strings, so an
        // unchanged frame skips the rebuild and the text assignment.
        private object _sidebarRoster, _sidebarScores;
        /// <summary>
        /// Last screen and game the cached status string was built for.
        /// </summary>
        private Screen _statusScreen;
        private GameId _statusGame;
        /// <summary>
        /// Last key labels the footer string was built from; a rebinding or a switch between
        /// keyboard and pad changes them and forces a rebuild.
        /// </summary>
        private string _footerToggle, _footerMove, _footerAction;
        /// <summary>
        /// Roster object the cached lobby string was built from, compared by reference.
        /// </summary>
        private object _lobbyRoster;

        /// <summary>
        /// Builds the whole hierarchy once. Siblings draw in the order they are added, so the dim
        /// sits under the panel and the game area under the info text and menu. The mini HUD and
        /// toast, added last to the canvas root, sit above the overlay and outside _panelRoot, the
        /// object SetVisible switches.
        /// </summary>
        private ArcadeOverlay(ArcadeConfig cfg)
        {
            _cfg = cfg;
            _canvas = UiFactory.Canvas("AfterlifeArcadeCanvas", SortingOrder);

            var root = _canvas.transform as RectTransform;
            _panelRoot = UiFactory.Fill(UiFactory.Rect(root, "Overlay")).gameObject;
            var dim = UiFactory.Fill(UiFactory.Rect(_panelRoot.transform, "Dim"));
            _dim = dim.gameObject.AddComponent<Image>();
            _dim.sprite = TexGen.White();
            // The dim takes no pointer hits; the overlay's input arrives through IArcadeInput
            // instead.
            _dim.raycastTarget = false;

            var panelHolder = UiFactory.Place(UiFactory.Rect(_panelRoot.transform, "PanelHolder"),
                new Vector2(0.5f, 0.5f), Vector2.zero, PanelSize);
            _panelHolder = panelHolder;
            _panel = UiFactory.Panel(panelHolder, "Panel");
            _panel.raycastTarget = false;
            var inner = _panel.rectTransform;

            var title = Text(inner, "AFTERLIFE ARCADE", 34f, TextAlignmentOptions.Left, ArcadeTheme.Accent, "Text");
            // Anchored across the left 36% of the header; the y offsets -66 and -10 make a 56-unit
            // strip starting 10 below the panel's top edge.
            Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0.36f, 1f), new Vector2(28f, -66f), new Vector2(0f, -10f));
            title.fontStyle = FontStyles.Bold;

            _status = Text(inner, "", 26f, TextAlignmentOptions.Right, ArcadeTheme.Text, "Text");
            Anchor(_status.rectTransform, new Vector2(0.68f, 1f), new Vector2(1f, 1f), new Vector2(0f, -66f), new Vector2(-28f, -10f));

            // Tab strip: four lanes across the header, anchored clear left of the status text.
            for (int i = 0; i < _tabLabels.Length; i++)
            {
                // Lane i spans 0.36 + 0.08i to 0.44 + 0.08i of the width: lane 0 starts where the
                // title ends and lane 3 covers 0.60 to 0.68, ending exactly where the status text
                // begins.
                var tab = Text(inner, "", 24f, TextAlignmentOptions.Center, ArcadeTheme.Dim, "Tab" + i);
                Anchor(tab.rectTransform, new Vector2(0.36f + i * 0.08f, 1f), new Vector2(0.44f + i * 0.08f, 1f),
                    new Vector2(0f, -62f), new Vector2(0f, -14f));
                tab.richText = true;
                _tabLabels[i] = tab;
            }

            _hideBets = cfg.DisableIfEnhancedSpectator.Value && SoftDeps.EnhancedSpectatorLoaded;

            var content = UiFactory.Rect(inner, "Content");
            // Content leaves 64 at the bottom for the footer, whose strip reaches 56, and 344 on
            // the right; the sidebar takes the 300 units from -324 to -24, leaving a 20-unit gap
            // between the two.
            Anchor(content, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(24f, 64f), new Vector2(-344f, -76f));
            var side = UiFactory.Rect(inner, "Sidebar");
            Anchor(side, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-324f, 64f), new Vector2(-24f, -76f));
            var sideBg = side.gameObject.AddComponent<Image>();
            sideBg.sprite = TexGen.RoundedRect(10);
            sideBg.type = Image.Type.Sliced;
            sideBg.color = new Color(1f, 1f, 1f, 0.05f);
            sideBg.raycastTarget = false;
            _sidebar = Text(side, "", 22f, TextAlignmentOptions.TopLeft, ArcadeTheme.Text, "Text");
            UiFactory.Fill(_sidebar.rectTransform, 14f);
            _sidebar.richText = true;

            // Game area goes in first, so the info text and menu added next draw over any game
            // view.
            _gameArea = UiFactory.Fill(UiFactory.Rect(content, "GameArea"));
            _info = Text(content, "", 28f, TextAlignmentOptions.Top, ArcadeTheme.Text, "Text");
            // Info text takes the upper 62% of the content area and the menu the lower 38%, inset
            // to the middle 70% of the width, so the two never overlap.
            Anchor(_info.rectTransform, new Vector2(0f, 0.38f), new Vector2(1f, 1f), new Vector2(8f, 0f), new Vector2(-8f, -8f));
            _info.richText = true;

            var menu = UiFactory.Rect(content, "Menu");
            Anchor(menu, new Vector2(0.15f, 0f), new Vector2(0.85f, 0.38f), new Vector2(0f, 8f), new Vector2(0f, -8f));
            _menuRoot = menu;
            _menu = new MenuList(menu, 4);

            // Created after the menu, so the tab views draw over it; RenderInner also hides the
            // menu frame while one of them is showing.
            _bingo = new BingoView(content);
            _bets = new BetsView(content);
            _haunt = new HauntView(content);

            _footer = Text(inner, "", 20f, TextAlignmentOptions.Center, ArcadeTheme.Dim, "Text");
            // Bottom strip from 10 to 56 above the panel's lower edge, inside the content area's
            // 64-unit margin.
            Anchor(_footer.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(24f, 10f), new Vector2(-24f, 56f));
            _footer.richText = true;

            _compact = UiFactory.Place(UiFactory.Rect(_panelRoot.transform, "CompactLobby"),
                // Stops above the vanilla game's own bottom-left HUD (battery/flashlight bar)
                // so the spectate legend is not drawn on top of it.
                new Vector2(0f, 0.55f), new Vector2(28f, 0f), new Vector2(430f, 380f),
                new Vector2(0f, 0.5f));
            var compactBg = UiFactory.Panel(_compact, "CompactPanel");
            compactBg.raycastTarget = false;
            UiFactory.Fill(compactBg.rectTransform);
            _compactHead = Text(_compact, "", 22f, TextAlignmentOptions.Left, ArcadeTheme.Accent, "Head");
            Anchor(_compactHead.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -40f), new Vector2(-16f, -8f));
            _compactHead.richText = true;
            _compactInfo = Text(_compact, "", 19f, TextAlignmentOptions.TopLeft, ArcadeTheme.Text, "Info");
            Anchor(_compactInfo.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -104f), new Vector2(-16f, -44f));
            _compactInfo.richText = true;
            var compactMenu = UiFactory.Rect(_compact, "CompactMenu");
            Anchor(compactMenu, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(12f, 44f), new Vector2(-12f, -110f));
            _compactMenu = new MenuList(compactMenu, 5);
            _compactFooter = Text(_compact, "", 16f, TextAlignmentOptions.Center, ArcadeTheme.Dim, "Footer");
            Anchor(_compactFooter.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(10f, 6f), new Vector2(-10f, 40f));
            _compactFooter.richText = true;
            // Starts hidden; SetCompact shows it and hides the panel holder and dim in its place.
            _compact.gameObject.SetActive(false);

            // The mini HUD sits on the canvas root too, so RenderMiniHud can show it while the
            // overlay is closed.
            _mini = new MiniHud(root);
            _toast = new ToastPanel(root);
            // Bound once here; TickToast, Render and HandleMenuInput reuse these instead of
            // creating a delegate per frame.
            _tickToast = _toast.Tick;
            _renderInner = RenderInnerCached;
            _handleMenu = HandleMenuCached;

            // Placeholder first: it is ViewFor's fallback for a game no other view claims.
            _views.Add(new PlaceholderGameView(_gameArea));
            _views.Add(new TileFallView(_gameArea));
            _views.Add(new QteView(_gameArea));
            _views.Add(new RoundGameView(_gameArea));
            // Every view starts hidden; RenderInner activates at most one at a time.
            foreach (IGameView v in _views) v.SetActive(false);

            // Both start hidden, so the first SetVisible(true) passes its equality check and
            // activates the panel.
            _panelRoot.SetActive(false);
            Visible = false;
        }

        internal bool Visible { get; private set; }

        /// <summary>True when the ready-up card owns the window during an open lobby.</summary>
        internal bool IsCompact => Visible && _isCompact;

        internal static ArcadeOverlay Create(ArcadeConfig cfg)
        {
            return new ArcadeOverlay(cfg);
        }

        /// <summary>Whether the current state wants the panel's keys for itself. Spectators
        /// never do - the world and the other menus keep every key.</summary>
        internal static bool WantsGameInput(ArcadeClient c)
        {
            // A practice run keeps the keys until it finishes and is checked first, so an open
            // practice wins over any match state. A match takes them only while it has no end
            // result and the local player is a participant.
            if (c.Practice != null) return !c.Practice.IsFinished;
            ClientMatch m = c.Match;
            return m != null && m.End == null && m.IsParticipant;
        }

        internal void SetVisible(bool visible)
        {
            // Repeated calls with the same value do nothing, so callers can pass their state every
            // frame.
            if (Visible == visible) return;
            Visible = visible;
            // The compact GameObject itself stays as it was; SetCompact also compares activeSelf,
            // so the next render re-applies the layout even though the flag was cleared.
            if (!visible) _isCompact = false;
            ReflectionGuard.Run("Arcade.UI.Visible", () => _panelRoot.SetActive(visible));
        }

        internal void Destroy()
        {
            // The mini HUD and toast hang under the same canvas, so they go with it.
            UiFactory.Destroy(_canvas);
        }

        // ---------------------------------------------------------------- VR ---
        /// <summary>Scale of the world-space panel: the 1600x1000 reference space shrunk to
        /// about 1.3 metres wide.</summary>
        private const float VrScale = 0.0008f;

        /// <summary>Comfortable reading distance ahead of the head, metres.</summary>
        private const float VrDistance = 1f;

        /// <summary>Per-frame catch-up toward the target anchor; low enough that turning the
        /// head never makes the text swim.</summary>
        private const float VrFollow = 0.1f;

        private bool _vr;
        /// <summary>
        /// Starts true so the first VrTick after enabling snaps the quad into place instead of
        /// easing in from wherever the canvas was.
        /// </summary>
        private bool _vrRecenter = true;
        /// <summary>
        /// Realtime deadline for the next VrRefresh; VrTick checks it each frame.
        /// </summary>
        private float _vrRefreshAt;
        /// <summary>
        /// Source material to its on-top copy; keyed by the material TMP currently uses, so a font
        /// atlas swap adds one more entry.
        /// </summary>
        private readonly Dictionary<Material, Material> _vrTextMats = new Dictionary<Material, Material>();
        private Material _vrImageMat;

        internal bool IsVr => _vr;

        /// <summary>Converts the (already built) panel into a world-space quad that
        /// <see cref="VrTick"/> keeps in front of the camera.</summary>
        internal void EnableVr()
        {
            // The flag makes the conversion a one-time step; a second call returns at once.
            if (_vr) return;
            _vr = true;
            ReflectionGuard.Run("Arcade.UI.Vr", () =>
            {
                // ScaleWithScreenSize scales against the physical screen resolution: in a headset
                // that blows the 1600x1000 layout up and clips half the text at the quad edges.
                var scaler = _canvas.GetComponent<CanvasScaler>();
                if (scaler != null) scaler.enabled = false;
                _canvas.renderMode = RenderMode.WorldSpace;

                var rt = (RectTransform)_canvas.transform;
                // Sized in reference units so the screen layout keeps its proportions; at 0.0008
                // per unit the reference height of 1000 comes out at 0.8 metres.
                rt.sizeDelta = UiFactory.ReferenceResolution;
                rt.localScale = Vector3.one * VrScale;

                // A fullscreen dim over a room someone is standing in is just noise.
                _dim.enabled = false;

                _vrRecenter = true;
                // Refreshes now rather than waiting for the timer, so the first frame in the
                // headset already has the on-top materials.
                VrRefresh();
            });
        }

        /// <summary>Per-frame positioning while open: keep the quad ahead of the head and face
        /// it at the viewer. <paramref name="justOpened"/> recentres immediately, otherwise the
        /// panel spawns at the previous opening's position and visibly slides in.</summary>
        internal void VrTick(Camera cam, bool justOpened)
        {
            if (!_vr || cam == null) return;
            if (justOpened) _vrRecenter = true;
            Transform head = cam.transform;

            // Anchor at a readable distance along the gaze, pitch removed so a glance down at
            // the controls never shoves the panel into the floor or off the ceiling.
            Vector3 flat = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // With the gaze nearly vertical the flattened forward is almost zero (squared length
            // under 0.0001, so length under 0.01) and cannot be normalized reliably; the head's up
            // axis, flattened, gives a horizontal direction instead.
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.ProjectOnPlane(head.up, Vector3.up);
            flat.Normalize();
            Vector3 target = head.position + flat * VrDistance;
            // The canvas's forward is set along the flattened gaze, pointing away from the viewer,
            // the side a world-space canvas is read from.
            Quaternion rot = Quaternion.LookRotation(flat, Vector3.up);

            Transform canvasT = _canvas.transform;
            if (_vrRecenter)
            {
                // Snap step, used after opening or enabling so the panel does not slide in from
                // its old spot.
                canvasT.SetPositionAndRotation(target, rot);
                _vrRecenter = false;
            }
            else
            {
                // Each frame covers 10% of the remaining gap: about 65% after 10 frames (1 -
                // 0.9^10) and about 90% after 22. The step is per frame, not per second, so the
                // catch-up runs faster at higher frame rates.
                canvasT.SetPositionAndRotation(Vector3.Lerp(canvasT.position, target, VrFollow),
                    Quaternion.Slerp(canvasT.rotation, rot, VrFollow));
            }

            // Assigned only when it differs, so a camera swap is picked up without writing the
            // canvas every frame.
            if (_canvas.worldCamera != cam) _canvas.worldCamera = cam;

            // Text and images can appear after opening; a steady refresh gives them the same
            // layer and materials as the rest of the panel.
            if (Time.realtimeSinceStartup >= _vrRefreshAt) VrRefresh();
        }

        /// <summary>Puts every element on the default layer and moves images and text onto
        /// always-on-top materials. Text copies are cached by source material, so the shared
        /// TMP atlases are copied only when TMP swaps them.</summary>
        private void VrRefresh()
        {
            // Set before the guarded work, so if that work fails the next attempt still waits a
            // second.
            _vrRefreshAt = Time.realtimeSinceStartup + 1f;
            ReflectionGuard.Run("Arcade.UI.VrRefresh", () =>
            {
                // The true argument includes inactive objects, so hidden screens are already on
                // the right layer when they open.
                foreach (Transform tr in _canvas.GetComponentsInChildren<Transform>(true))
                    tr.gameObject.layer = 0;

                // Images on the default graphic material (or none) get an always-on-top copy.
                if (_vrImageMat == null)
                {
                    // Made once from the default UI material and reused for every image.
                    _vrImageMat = new Material(Graphic.defaultGraphicMaterial) { name = "AfterlifeArcadeVrOnTop" };
                    // On-top: never lose the world-geometry depth fight (ship walls / monitors).
                    _vrImageMat.SetInt("unity_GUIZTestMode", 8);
                }
                // Only images still on the default material or on none are switched; images with
                // their own material keep it.
                foreach (Image img in _canvas.GetComponentsInChildren<Image>(true))
                    if (img.material == Graphic.defaultGraphicMaterial || img.material == null)
                        img.material = _vrImageMat;

                Shader tmpShader = VrSupport.TmpAlwaysOnTop();
                // Without the shader, text keeps its materials; the layer and image changes above
                // still apply.
                if (tmpShader == null) return;
                foreach (TMP_Text text in _canvas.GetComponentsInChildren<TMP_Text>(true))
                {
                    Material src = text.fontSharedMaterial; // per-glyph source = the current atlas
                    // Texts already on the on-top shader carry copies from an earlier pass and are
                    // left alone.
                    if (src == null || src.shader == tmpShader) continue;
                    if (!_vrTextMats.TryGetValue(src, out Material mat))
                    {
                        // The copy keeps the source's textures and properties and only changes the
                        // shader, so glyphs still sample the same atlas.
                        mat = new Material(src) { shader = tmpShader };
                        _vrTextMats[src] = mat;
                    }
                    text.fontSharedMaterial = mat;
                }
            });
        }

        /// <summary>
        /// Returns the view to its starting state for a new session: no active game view, Games
        /// tab, lobby screen, and every text cache key set back so the next Render rebuilds its
        /// strings.
        /// </summary>
        internal void ResetSession()
        {
            ReflectionGuard.Run("Arcade.UI.Reset", () =>
            {
                _endSoundFor = null;
                _activeView?.SetActive(false);
                _activeView = null;
                foreach (IGameView v in _views) v.Reset();
                _bingo.Reset();
                _bets.Reset();
                _mini.Reset();
                _mini.Hide();
                _tab = OverlayTab.Games;
                _screen = Screen.Lobby;
                _preferBingo = false;
                _tabKey = -1;
                _menuClient = null;
                _menu.ResetSelection();
                _sidebarRoster = _sidebarScores = null;
                _statusSecs = -1;
                _footerMode = -1;
                _lobbyRoster = null;
                _lobbyKey = -1;
                // Drops the last client and input references along with the rest of the render
                // state.
                _rs = default(RenderState);
                _menuInput = null;
            });
        }

        internal void ShowToast(ScoreboardMsg msg, ulong localId)
        {
            ReflectionGuard.Run("Arcade.UI.Toast", () => _toast.Show(msg, localId));
        }

        internal void ShowSideToast(SideToast t)
        {
            ReflectionGuard.Run("Arcade.UI.SideToast", () =>
            {
                // Round-results toasts get 10 where every other kind gets 5; good news uses the
                // Good colour, anything else the accent.
                _toast.Enqueue(t.Title, t.Body, t.Good ? ArcadeTheme.Good : ArcadeTheme.Accent,
                    t.Kind == SideToastKind.RoundResults ? 10f : 5f);
                // Only bingo and bet outcomes play a win or bad sound; other side toasts are
                // silent.
                if (t.Kind == SideToastKind.Bingo || t.Kind == SideToastKind.Bet)
                    Sfx.Play(t.Good ? SfxKind.Win : SfxKind.Bad);
            });
        }

        internal void PreferBingoOnNextCard()
        {
            // Consumed by RenderInner under the conditions noted on _preferBingo.
            _preferBingo = true;
        }

        internal void RenderMiniHud(SideClient side, bool visible)
        {
            // Arguments go through fields so the cached delegate captures nothing; _miniSide is
            // cleared afterwards so the field holds no reference between frames.
            _miniSide = side;
            _miniVisible = visible;
            ReflectionGuard.Run("Arcade.UI.MiniHud", _renderMini ?? (_renderMini = RenderMiniCached));
            _miniSide = null;
        }

        private void RenderMiniCached()
        {
            SideClient side = _miniSide;
            // Hidden when the caller asks for it or passes no side client.
            if (!_miniVisible || side == null) { _mini.Hide(); return; }
            // Uses the screen from the last Render: the second argument is false while the full
            // bingo card is on the open overlay, the third while the Bets board is showing or Bets
            // are hidden by config.
            bool bingoVisible = Visible && _screen == Screen.Bingo;
            bool betsVisible = Visible && _screen == Screen.Bets;
            _mini.Render(side, !bingoVisible,
                !betsVisible && !_hideBets);
        }

        internal void ShowNotice(string header, string body, bool warning)
        {
            ReflectionGuard.Run("Arcade.UI.Notice", () => _toast.ShowMessage(header, body, warning));
        }

        internal void TickToast()
        {
            ReflectionGuard.Run("Arcade.UI.ToastTick", _tickToast);
        }

        /// <summary>Runs the panel's own menu navigation for one frame and returns any
        /// command the player committed. Must only be called while the panel is visible.</summary>
        internal OverlayCommand HandleMenuInput(IArcadeInput input, ArcadeClient client)
        {
            // Same field-passing pattern as Render: the cached delegate reads these, and they are
            // cleared right after so no reference outlives the call.
            _menuInput = input; _menuClient = client;
            OverlayCommand cmd = ReflectionGuard.Run("Arcade.UI.Menu", _handleMenu, OverlayCommand.None);
            _menuInput = null; _menuClient = null;
            return cmd;
        }

        internal void Render(RenderState s)
        {
            _rs = s;
            ReflectionGuard.Run("Arcade.UI.Render", _renderInner);
            _rs.Client = null; _rs.Input = null; // views must not see last command
        }

        private OverlayCommand HandleMenuCached()
        {
            IArcadeInput input = _menuInput;
            ArcadeClient client = _menuClient;
            // Both are null outside a HandleMenuInput call, so any other invocation returns no
            // command.
            if (input == null || client == null) return OverlayCommand.None;

            // Left/right on the panel switch the side context (its tab arrows exist for it).
            if ((input.Pressed == Dir.Left || input.Pressed == Dir.Right) && TabsAvailable(client))
            {
                // Left and right go to the tabs whenever any side tab is enabled, before any
                // screen sees them, and the switch itself produces no command.
                CycleTab(client, input.Pressed == Dir.Right ? 1 : -1);
                return OverlayCommand.None;
            }
            // Routing uses _screen from the previous render, so a tab switch made this frame
            // changes where keys go only after the next Render.
            if (_screen == Screen.Bets)
                return _bets.Handle(input, client.Side);
            if (_screen == Screen.Haunt)
                return _haunt.Handle(input, client.Side);
            if (_screen == Screen.Bingo)       // the bingo card has no menu
                return OverlayCommand.None;

            // Whichever menu is on screen handles the keys, using the items it was given in the
            // last render.
            OverlayCommand cmd = _isCompact ? _compactMenu.Handle(input) : _menu.Handle(input);
            if (cmd.Kind != OverlayCommandKind.WatchMatch) return cmd;

            // The watch entry toggles between the big match screen and the compact card.
            _watchMatch = !_watchMatch;
            // The watch command is handled here, not returned: flipping _watchMatch makes the next
            // PickScreen return Game or Lobby for the spectated match. The lobby's "watch" entry
            // and the game menu's "small" entry both carry it, so one toggle covers both
            // directions.
            return OverlayCommand.None;
        }

        private bool TabEnabled(ArcadeClient c, OverlayTab t)
        {
            switch (t)
            {
                // Side tabs need the side client available plus their own feature flag, and Bets
                // also honour the config hide. Games falls to the default case and is always
                // enabled.
                case OverlayTab.Bingo: return c.Side.Available && c.Side.BingoEnabled;
                case OverlayTab.Bets: return c.Side.Available && c.Side.BetsEnabled && !_hideBets;
                case OverlayTab.Haunt: return c.Side.Available && c.Side.HauntEnabled;
                default: return true;
            }
        }

        private bool TabsAvailable(ArcadeClient c)
        {
            // True when at least one side tab exists; this gates both the tab strip and the
            // left/right tab keys.
            return TabEnabled(c, OverlayTab.Bingo) || TabEnabled(c, OverlayTab.Bets)
                || TabEnabled(c, OverlayTab.Haunt);
        }

        private void CycleTab(ArcadeClient c, int delta)
        {
            // Steps by delta with wrap-around, skipping disabled tabs; this relies on the tab
            // values 0 to 3 lining up with TabNames.
            int t = (int)_tab;
            for (int i = 0; i < 4; i++)
            {
                // Adding 4 keeps the value non-negative before the modulo: from Games (0) with
                // delta -1 this gives 3, Haunt; if Haunt is disabled the next step gives 2, Bets.
                t = (t + delta + 4) % 4;
                // Games is always enabled, so the four tries always land somewhere, at worst back
                // on the current tab, which still resets the views and plays the sound.
                if (!TabEnabled(c, (OverlayTab)t)) continue;
                _tab = (OverlayTab)t;
                // Bets and haunt selections are cleared on every switch, so returning to a tab
                // starts fresh.
                _bets.Reset(); _haunt.Reset();
                Sfx.Play(SfxKind.Select);
                return;
            }
        }

        private static readonly string[] TabNames = { "GAMES", "BINGO", "BETS", "HAUNT" };

        /// <summary>Header tab strip. Only drawn when more than one side context exists, so a
        /// host with no ghost features sees a plain header.</summary>
        private void RenderTabs(ArcadeClient c, Screen screen)
        {
            // When false every label is blanked below, leaving the plain header.
            bool any = TabsAvailable(c);
            // Voting or countdown while another tab is open: the games lane gets a star.
            bool announce = c.Roster != null
                && (c.Roster.Phase == LobbyPhase.Voting || c.Roster.Phase == LobbyPhase.Countdown)
                && _tab != OverlayTab.Games;
            // Packs what the strip depends on: bit 0 any tabs, bits 1 and 2 the selected tab, then
            // Bingo, Bets, the announce star, game input and Haunt. Example: only Bingo enabled
            // and selected (tab 1) gives 1 | 2 | 8 = 11.
            int key = (any ? 1 : 0) | ((int)_tab << 1)
                | (TabEnabled(c, OverlayTab.Bingo) ? 8 : 0) | (TabEnabled(c, OverlayTab.Bets) ? 16 : 0)
                | (announce ? 32 : 0) | (WantsGameInput(c) ? 64 : 0)
                | (TabEnabled(c, OverlayTab.Haunt) ? 128 : 0);
            if (key == _tabKey) return;
            _tabKey = key;
            for (int i = 0; i < _tabLabels.Length; i++)
            {
                OverlayTab t = (OverlayTab)i;
                // Disabled tabs get an empty label, so the others keep their fixed lanes instead
                // of shifting.
                if (!any || !TabEnabled(c, t)) { SetText(_tabLabels[i], ""); continue; }
                string name = TabNames[i] + (t == OverlayTab.Games && announce ? "*" : "");
                // The selected tab is bold, accent-coloured and bracketed; the others are dim.
                SetText(_tabLabels[i], t == _tab
                    ? "<b><color=#" + ArcadeTheme.Hex(ArcadeTheme.Accent) + ">[" + name + "]</color></b>"
                    : "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">" + name + "</color>");
            }
        }

        // ----------------------------------------------------------- rendering ---
        private void RenderInnerCached()
        {
            // Reads the state Render parked in _rs.
            RenderInner(_rs);
        }

        private void RenderInner(RenderState s)
        {
            ArcadeClient c = s.Client;
            // Dim and panel opacity are re-read from config each frame, so a setting change shows
            // on the next render.
            _dim.color = new Color(0f, 0f, 0f, _cfg.DimSpectateView.Value ? 0.6f : 0f);
            Color bg = UiFactory.Theme.PanelBg;
            _panel.color = new Color(bg.r, bg.g, bg.b, _cfg.OverlayOpacity.Value);

            // A tab whose feature was switched off drops back to Games before the screen is
            // picked.
            if (_tab != OverlayTab.Games && !TabEnabled(c, _tab)) _tab = OverlayTab.Games;
            // The request is consumed only when a card exists and the Bingo tab is enabled; if the
            // player wants game input at that moment, it is consumed without switching.
            if (_preferBingo && c.Side.Card != null && TabEnabled(c, OverlayTab.Bingo))
            {
                _preferBingo = false;
                // While the player is playing a game the game view wins; bingo only opens
                // for a spectator.
                if (!WantsGameInput(c)) _tab = OverlayTab.Bingo;
            }

            Screen screen = PickScreen(c);
            _screen = screen;
            // Runs for every screen, so a match's end sting plays even while a side tab is open.
            PlayEndSound(c);

            _items.Clear();
            IGameView activeView = null;
            // The three tab views are told every frame whether they are the chosen screen; at most
            // one of them is.
            _bingo.SetActive(screen == Screen.Bingo);
            _bets.SetActive(screen == Screen.Bets);
            _haunt.SetActive(screen == Screen.Haunt);
            bool tabbedView = screen == Screen.Bingo || screen == Screen.Bets || screen == Screen.Haunt;
            // The menu frame is hidden for the tab views, which draw their own content; it is
            // toggled only when its state is wrong.
            if (_menuRoot.gameObject.activeSelf == tabbedView) _menuRoot.gameObject.SetActive(!tabbedView);
            switch (screen)
            {
                case Screen.Bingo:
                    SetInfo("");
                    _bingo.Render(c.Side, _cfg.DeathRecap.Value);
                    break;
                case Screen.Bets:
                    SetInfo("");
                    _bets.Render(c.Side);
                    break;
                case Screen.Haunt:
                    SetInfo("");
                    _haunt.Render(c.Side);
                    break;
                case Screen.Game:
                    // PickScreen returns Game only when c.Match is set, so it is not null here.
                    activeView = ViewFor(c.Match.Game);
                    BuildGameMenu(c);
                    SetInfo("");
                    break;
                case Screen.Practice:
                    // Practice asks ViewFor for the QTE duel view.
                    activeView = ViewFor(GameId.QteDuel);
                    BuildPracticeMenu(c);
                    SetInfo("");
                    break;
                case Screen.Results:
                    // Results show the podium text and a single hide entry with no game view, so
                    // the previous view is switched off below.
                    SetInfo(ResultsText(c, s.ServerMs));
                    _items.Add(new MenuItem("hide", HideLabel(s.Input, "Hide overlay"), new OverlayCommand(OverlayCommandKind.Hide, GameId.None, 0, 0, 0, 0)));
                    break;
                default:
                    SetInfo(LobbyText(c, s));
                    BuildLobbyMenu(c, s);
                    break;
            }

            // Exactly one game owns the viewport: switching games or practice shuts the
            // previous view.
            if (!ReferenceEquals(activeView, _activeView))
            {
                _activeView?.SetActive(false);
                _activeView = activeView;
                _activeView?.SetActive(true);
            }
            // The active view draws every frame with the full render state and this overlay.
            _activeView?.Render(s, this);

            // Compact card only for the lobby screen on the Games tab; this includes a spectator
            // of a running match who has not chosen to watch it.
            SetCompact(screen == Screen.Lobby && _tab == OverlayTab.Games);

            if (_isCompact)
            {
                // The compact path returns early, so the full panel's status, sidebar, footer and
                // menu keep their last text while hidden.
                _compactMenu.SetItems(_items, true);
                SetText(_compactHead, "AFTERLIFE ARCADE  <color=#" + ArcadeTheme.Hex(ArcadeTheme.Text) + ">"
                    + StatusText(c, screen, s.ServerMs) + "</color>");
                SetText(_compactInfo, CompactInfo(c, s));
                SetText(_compactFooter, CompactFooter(s.Input, c));
                RenderTabs(c, screen);
                return;
            }

            // Tab views hide the menu, so it keeps its old items until a menu screen comes back.
            if (!tabbedView) _menu.SetItems(_items, screen == Screen.Game || screen == Screen.Practice);
            SetText(_status, StatusText(c, screen, s.ServerMs));
            // Bets and Haunt both use the Bets view's sidebar text.
            SetText(_sidebar, screen == Screen.Bingo ? _bingo.SidebarText(c.Side)
                : screen == Screen.Bets || screen == Screen.Haunt ? _bets.SidebarText(c.Side) : SidebarText(c));
            SetText(_footer, FooterText(s.Input, screen, c));
            RenderTabs(c, screen);
        }

        private void SetCompact(bool compact)
        {
            // Comparing activeSelf as well lets SetVisible clear the flag without touching
            // objects; the next call repairs any mismatch.
            if (_isCompact == compact && _compact.gameObject.activeSelf == compact) return;
            _isCompact = compact;
            _compact.gameObject.SetActive(compact);
            // Dimming a tiny window makes no sense; the compact card has its own frame.
            _panelHolder.gameObject.SetActive(!compact);
            _dim.gameObject.SetActive(!compact);
        }

        private string CompactInfo(ArcadeClient c, RenderState s)
        {
            // Rejection, a host without the arcade, a pending join and a host with every game off
            // use the full lobby text.
            if (c.Rejected || !c.HostHasMod || c.Roster == null || !c.IsListed || c.Roster.EnabledGamesMask == 0)
                return LobbyText(c, s);

            // Ready members are counted by the OptedIn flag, the same rule the full lobby text
            // uses; unlike LobbyText, these strings are built anew on each call.
            RosterMsg roster = c.Roster;
            int ready = 0;
            foreach (RosterEntry e in roster.Members)
                if ((e.Flags & RosterFlags.OptedIn) != 0) ready++;
            string dim = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">";

            switch (roster.Phase)
            {
                case LobbyPhase.Voting:
                    return "Vote for the next game.\n" + dim + ready + " ready. You can keep spectating.</color>";
                case LobbyPhase.Countdown:
                case LobbyPhase.Playing:
                case LobbyPhase.Results:
                    return "A match is running; you are in the next one.\n" + dim + "You can keep spectating.</color>";
                default:
                    return "Waiting for players: " + ready + "/" + roster.MinPlayers + " ready.\n"
                         + dim + "Keep this open to stay ready; you can spectate meanwhile.</color>";
            }
        }

        private static string CompactFooter(IArcadeInput input, ArcadeClient c)
        {
            // No input means no key labels to show.
            if (input == null) return "";
            return "[" + input.MoveLabel + "] choose  [" + input.ActionLabel + "] select  "
                 + "[left/right] Bingo/Bets/Haunt\n"
                 + "[" + input.ToggleLabel + "] hide (stops being ready)";
        }

        /// <summary>Per-match win/lose sting, decided once by match identity rather than
        /// every frame the results hold screen is up.</summary>
        private void PlayEndSound(ArcadeClient c)
        {
            // Skips aborted matches, matches with no result yet, and a match already handled.
            ClientMatch m = c.Match;
            if (m?.End == null || m.End.Aborted || ReferenceEquals(_endSoundFor, m)) return;
            // Recorded before the participant check, so a spectated match is also marked and not
            // checked again.
            _endSoundFor = m;
            if (!m.IsParticipant) return;
            // Place 1 at the local slot plays Win; any other place plays GameOver.
            Sfx.Play(m.End.Places[m.LocalSlot] == 1 ? SfxKind.Win : SfxKind.GameOver);
        }

        private Screen PickScreen(ArcadeClient c)
        {
            // An open Bingo, Bets or Haunt tab wins over the lobby and over a match the player
            // is only spectating.
            if (c.Practice != null) return Screen.Practice;
            // Practice comes first, then a live match the player is in; both win over any side
            // tab.
            ClientMatch inMatch = c.Match;
            if (inMatch != null && inMatch.End == null && inMatch.IsParticipant) return Screen.Game;
            if (_tab == OverlayTab.Bingo) return Screen.Bingo;
            if (_tab == OverlayTab.Bets) return Screen.Bets;
            if (_tab == OverlayTab.Haunt) return Screen.Haunt;
            // A different live match makes the old choice moot; the lobby card comes back.
            if (!ReferenceEquals(_watchFor, inMatch)) { _watchFor = inMatch; _watchMatch = false; }
            // The watch reset above runs only when no side tab is open, so a new match that starts
            // while a tab is open resets the toggle once the tab closes.
            if (inMatch != null && inMatch.End == null)
            {
                // Spectator on a match that is actually running: a compact window, so the
                // ready-up flow stays usable while the game plays out. The watch entry
                // toggles up to the big spectate screen and back.
                return _watchMatch ? Screen.Game : Screen.Lobby;
            }
            // No roster counts as Idle, which never shows Results.
            LobbyPhase phase = c.Roster?.Phase ?? LobbyPhase.Idle;
            // Results only for a finished, non-aborted match while the lobby is still in Results
            // or Playing; once it moves on, the lobby comes back.
            if (inMatch?.End != null && !inMatch.End.Aborted
                && (phase == LobbyPhase.Results || phase == LobbyPhase.Playing))
                return Screen.Results;
            return Screen.Lobby;
        }

        private IGameView ViewFor(GameId game)
        {
            // First view whose Handles returns true; the order of _views decides overlaps.
            foreach (IGameView v in _views)
                if (v.Handles(game)) return v;
            return _views[0];
        }

        private void BuildLobbyMenu(ArcadeClient c, RenderState s)
        {
            RosterMsg r = c.Roster;
            // Vote entries appear only during voting, for a player who has opted in and was not
            // rejected.
            if (r != null && r.Phase == LobbyPhase.Voting && c.OptedIn && !c.Rejected)
            {
                // The player's own vote is marked with "> "; no Me entry counts as no vote.
                GameId mine = c.Me?.Vote ?? GameId.None;
                foreach (GameId g in Games.FromMask(r.EnabledGamesMask))
                {
                    int votes = 0;
                    // Votes are counted by scanning every member once per enabled game.
                    foreach (RosterEntry m in r.Members) if (m.Vote == g) votes++;
                    string label = (mine == g ? "> " : "") + "Vote: " + Games.DisplayName(g) + "  (" + votes + ")";
                    // Ids embed the game number so each vote entry keeps a distinct id.
                    _items.Add(new MenuItem("vote" + (int)g, label, new OverlayCommand(OverlayCommandKind.Vote, g, 0, 0, 0, 0)));
                }
            }

            // Only a spectator of a running match gets the watch entry; a participant is on the
            // Game screen instead.
            if (c.Match != null && c.Match.End == null && !c.Match.IsParticipant)
            {
                _items.Add(new MenuItem("watch", "Watch the match (" + Games.DisplayName(c.Match.Game) + ")", new OverlayCommand(OverlayCommandKind.WatchMatch, GameId.None, 0, 0, 0, 0)));
            }
            // Practice and hide are always offered, after any vote and watch entries.
            _items.Add(new MenuItem("practice", "Solo practice: reaction test", new OverlayCommand(OverlayCommandKind.StartPractice, GameId.None, 0, 0, 0, 0)));
            _items.Add(new MenuItem("hide", HideLabel(s.Input, "Hide overlay (spectate)"), new OverlayCommand(OverlayCommandKind.Hide, GameId.None, 0, 0, 0, 0)));
        }

        /// <summary>Hide labels for the menu entries: on a gamepad with no pad button bound
        /// to the toggle, the label says that no pad button reopens the overlay. Cached per
        /// label so the per-frame path stays allocation-free.</summary>
        private static readonly Dictionary<string, string> NoPadLabels = new Dictionary<string, string>();
        /// <summary>
        /// NoPadLabels is static and shared by all instances; the shown callers pass a few fixed
        /// literals, so it stays small.
        /// </summary>
        private static string HideLabel(IArcadeInput input, string label)
        {
            // Keyboard, no input, or a pad with the toggle bound: plain label.
            if (input == null || !input.UsingGamepad || input.PadToggleBound) return label;
            return NoPadSuffix(label);
        }

        private static string NoPadSuffix(string label)
        {
            // The first use of a label builds and stores the suffixed text; later frames get the
            // same string instance, so nothing is allocated per frame.
            if (!NoPadLabels.TryGetValue(label, out string status))
                NoPadLabels[label] = status = label + " - no pad button reopens it";
            return status;
        }

        private void BuildGameMenu(ArcadeClient c)
        {
            // Participants get no menu; their keys belong to the game.
            if (c.Match.IsParticipant) return;
            _items.Add(new MenuItem("small", "Back to the small panel (spectate)", new OverlayCommand(OverlayCommandKind.WatchMatch, GameId.None, 0, 0, 0, 0)));
            _items.Add(new MenuItem("practice", "Practice while you wait", new OverlayCommand(OverlayCommandKind.StartPractice, GameId.None, 0, 0, 0, 0)));
            // Reads input from _rs because this runs inside Render, where _rs is current.
            _items.Add(new MenuItem("hide", HideLabel(_rs.Input, "Hide overlay"), new OverlayCommand(OverlayCommandKind.Hide, GameId.None, 0, 0, 0, 0)));
        }

        private void BuildPracticeMenu(ArcadeClient c)
        {
            // The menu appears only after the run has finished, so keys stay with the practice
            // while it runs.
            if (!c.Practice.IsFinished) return;
            _items.Add(new MenuItem("again", "Practice again", new OverlayCommand(OverlayCommandKind.StartPractice, GameId.None, 0, 0, 0, 0)));
            _items.Add(new MenuItem("back", "Back to the lobby", new OverlayCommand(OverlayCommandKind.StopPractice, GameId.None, 0, 0, 0, 0)));
        }

        private string LobbyText(ArcadeClient c, RenderState s)
        {
            // Packs five flags into 0..31 and shifts them past a five-digit millisecond field:
            // HostHasMod and IsListed (2 | 16 = 18) with a best of 412 ms give 1800412. The clamp
            // keeps the milliseconds out of the flag digits, and the largest key, 3199999, fits an
            // int.
            int key = (c.Rejected ? 1 : 0) | (c.HostHasMod ? 2 : 0) | (c.HostStopped ? 4 : 0)
                | (s.HostSilent ? 8 : 0) | (c.IsListed ? 16 : 0);
            key = key * 100000 + Mathf.Clamp(s.PracticeBestMs, 0, 99999);
            // The roster is compared by reference, so a new roster object forces a rebuild even
            // with the same flags.
            if (key == _lobbyKey && ReferenceEquals(_lobbyRoster, c.Roster)) return _lobbyText;
            _lobbyKey = key;
            _lobbyRoster = c.Roster;
            return _lobbyText = BuildLobbyText(c, s);
        }

        private string BuildLobbyText(ArcadeClient c, RenderState s)
        {
            _sb.Clear();
            if (c.Rejected)
            {
                // Any reason other than a full lobby is shown as a version mismatch with both
                // protocol numbers.
                if (c.RejectReason == RejectReason.LobbyFull)
                    _sb.Append("The arcade lobby is full.");
                else
                    _sb.Append("<color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Bad)).Append(">Version mismatch</color>\n")
                       .Append("The host runs AfterlifeArcade protocol v").Append(c.HostProtocol)
                       .Append(", you have v").Append(Protocol.Version)
                       .Append(".\nEveryone in the lobby needs the same version. Solo practice still works.");
                return _sb.ToString();
            }

            // Without the host mod a stopped host takes precedence; otherwise a silent host means
            // no arcade, and anything else is still connecting. These paths return literals
            // without the builder.
            if (!c.HostHasMod)
            {
                if (c.HostStopped)
                    return "The host's arcade has stopped (turned off, or it ran into an error).\n"
                         + "You rejoin automatically if it comes back. Solo practice still works.";
                return s.HostSilent
                     ? "The host isn't running Afterlife Arcade, so there are no multiplayer games in this lobby.\n"
                       + "Solo practice still works."
                     : "Connecting to the arcade...";
            }

            RosterMsg r = c.Roster;
            // A roster that does not list this player yet reads as joining.
            if (r == null || !c.IsListed) return "Joining the arcade lobby...";
            int ready = 0;
            foreach (RosterEntry e in r.Members) if ((e.Flags & RosterFlags.OptedIn) != 0) ready++;
            switch (r.Phase)
            {
                case LobbyPhase.Voting:
                    _sb.Append("Vote for the next game\n<size=22><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">");
                    // More than three enabled games switch to the shorter per-game text.
                    bool wide = Games.FromMask(r.EnabledGamesMask).Count > 3;
                    foreach (GameId g in Games.FromMask(r.EnabledGamesMask))
                        _sb.Append(Games.DisplayName(g)).Append(": ").Append(wide ? Games.Short(g) : Games.Blurb(g)).Append('\n');
                    _sb.Append("</color></size>");
                    break;
                case LobbyPhase.Countdown:
                case LobbyPhase.Playing:
                case LobbyPhase.Results:
                    _sb.Append("A match is running. You will join the next one.");
                    break;
                default:
                    // An idle or waiting lobby with no enabled games says so instead of counting
                    // players.
                    if (r.EnabledGamesMask == 0)
                        _sb.Append("The host has turned all arcade games off.\nSolo practice still works.");
                    else
                        _sb.Append("Waiting for players: ").Append(ready).Append('/').Append(r.MinPlayers)
                           .Append(" ready\n<size=22><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim))
                           .Append(">Dead players with the arcade open are ready. Try a practice round meanwhile.</color></size>");
                    break;
            }
            // The practice best is appended only on the roster-based paths, not to the earlier
            // returns.
            if (s.PracticeBestMs > 0)
                _sb.Append("\n<size=20><color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim))
                   .Append(">Your practice best: ").Append(s.PracticeBestMs).Append(" ms</color></size>");
            return _sb.ToString();
        }

        private string ResultsText(ArcadeClient c, long serverMs)
        {
            ClientMatch m = c.Match;
            _sb.Clear();
            _sb.Append("<size=34>").Append(Games.DisplayName(m.Game)).Append(" - results</size>\n\n");

            // Podium order; slots that left (place 0) go last.
            var order = new List<int>();
            // Slot indices are sorted rather than the participants, so names and places stay
            // paired by slot.
            for (int i = 0; i < m.Participants.Count; i++) order.Add(i);
            // Example: places [2, 0, 1] give keys [2, 99, 1], so the order is slot 2, slot 0, slot
            // 1.
            order.Sort((a, b) => PlaceKey(m.End.Places[a]).CompareTo(PlaceKey(m.End.Places[b])));
            foreach (int slot in order)
            {
                byte place = m.End.Places[slot];
                string name = Names.Of(c, m.Participants[slot]);
                // Local player in the Good colour, others from the slot palette, wrapping by slot
                // index.
                Color col = slot == m.LocalSlot ? ArcadeTheme.Good : ArcadeTheme.Slot[slot % ArcadeTheme.Slot.Length];
                _sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                   .Append(place == 0 ? "-" : place + ".").Append("  ").Append(name)
                   .Append(place == 1 ? "  <b>WINNER</b>" : "")
                   .Append(place == 0 ? "  (left)" : "").Append("</color>\n");
            }
            return _sb.ToString();
        }

        private static int PlaceKey(byte place)
        {
            // Aborted/unplaced slots sort last instead of jumping in front of first place.
            return place == 0 ? 99 : place;
        }

        private string StatusText(ArcadeClient c, Screen screen, long serverMs)
        {
            // Practice, Bingo and Bets have fixed titles and skip the cache; Haunt and the lobby
            // screens fall through to the roster phase.
            if (screen == Screen.Practice) return "PRACTICE";
            if (screen == Screen.Bingo) return "GHOST BINGO";
            if (screen == Screen.Bets) return c.Side.BetsClosed ? "BETS CLOSED" : "SPECTATOR BETS";
            RosterMsg r = c.Roster;
            if (r == null) return "";
            // Idle has no deadline: a stale value would keep a countdown running that an
            // idle lobby sent no update for.
            int secs = r.PhaseEndsAtMs > 0
                ? Mathf.Max(0, Mathf.CeilToInt((r.PhaseEndsAtMs - serverMs) / 1000f)) : 0;
            // Seconds round up: a deadline of 10500 at server time 7201 leaves 3299 ms, shown as
            // 4, and a past deadline shows 0. The string is rebuilt only when phase, seconds,
            // screen or game change, about once a second during a countdown.
            if (r.Phase == _statusPhase && secs == _statusSecs && screen == _statusScreen && r.Game == _statusGame)
                return _statusText;
            _statusPhase = r.Phase; _statusSecs = secs; _statusScreen = screen; _statusGame = r.Game;
            switch (r.Phase)
            {
                // Waiting shows no timer, Countdown the game name with bare seconds, Playing the
                // game name alone.
                case LobbyPhase.Waiting: return _statusText = "WAITING";
                case LobbyPhase.Voting: return _statusText = "VOTE  " + secs + "s";
                case LobbyPhase.Countdown: return _statusText = Games.DisplayName(r.Game).ToUpperInvariant() + "  " + secs;
                case LobbyPhase.Playing: return _statusText = Games.DisplayName(r.Game).ToUpperInvariant();
                case LobbyPhase.Results: return _statusText = "RESULTS  " + secs + "s";
                default: return _statusText = "";
            }
        }

        private string SidebarText(ArcadeClient c)
        {
            // Keyed on object identity, so it rebuilds only when the client holds a different
            // roster or scoreboard object; the empty-text check forces the first build.
            if (ReferenceEquals(_sidebarRoster, c.Roster) && ReferenceEquals(_sidebarScores, c.Scoreboard) && _sidebarText.Length > 0)
                return _sidebarText;
            _sidebarRoster = c.Roster; _sidebarScores = c.Scoreboard;
            _sb.Clear();
            _sb.Append("<b>PLAYERS</b>\n<size=20>");
            RosterMsg r = c.Roster;
            if (r == null || r.Members.Count == 0)
            {
                _sb.Append("<color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">nobody yet</color>\n");
            }
            else
            {
                foreach (RosterEntry m in r.Members)
                {
                    // Priority: playing, then queued, then not opted in (AFK), then voted, else
                    // ready.
                    string state = (m.Flags & RosterFlags.Participant) != 0 ? "PLAYING"
                        : (m.Flags & RosterFlags.Queued) != 0 ? "NEXT"
                        : (m.Flags & RosterFlags.OptedIn) == 0 ? "AFK"
                        : m.Vote != GameId.None ? "VOTED" : "READY";
                    // The local player is highlighted in the Good colour.
                    Color col = m.Id == c.LocalId ? ArcadeTheme.Good : ArcadeTheme.Text;
                    _sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                       .Append(Trim(m.Name, 16)).Append("</color>")
                       .Append(" <color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">").Append(state).Append("</color>\n");
                }
            }
            _sb.Append("</size>\n<b>TODAY</b>\n<size=20>");
            ScoreboardMsg scores = c.Scoreboard;
            int shown = 0;
            if (scores != null)
            {
                foreach (ScoreLine line in scores.Lines)
                {
                    // Lines with no games today are skipped and at most six are shown; the loop
                    // keeps scanning after six rather than stopping.
                    if (line.TodayPlayed == 0 || shown >= 6) continue;
                    shown++;
                    _sb.Append(shown).Append(". ").Append(Trim(line.Name, 14))
                       .Append("  <color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Good)).Append(">")
                       .Append(line.TodayWins).Append("W</color>");
                    // The best reaction is shown only when one is recorded.
                    if (line.BestReactionMs > 0) _sb.Append(" <color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">").Append(line.BestReactionMs).Append("ms</color>");
                    _sb.Append('\n');
                }
            }
            // Also shown when a scoreboard exists but no line has games today.
            if (shown == 0) _sb.Append("<color=#").Append(ArcadeTheme.Hex(ArcadeTheme.Dim)).Append(">no matches yet</color>");
            _sb.Append("</size>");
            return _sidebarText = _sb.ToString();
        }

        private string FooterText(IArcadeInput input, Screen screen, ArcadeClient c)
        {
            if (input == null) return "";
            // Mode encodes the game kind, plus 10 for a gamepad without a bound toggle
            // button, plus 100 when the side tabs can be switched.
            GameId inGame = c.Match?.Game ?? GameId.None;
            // Base mode: 0 when the player has no game keys, 1 for practice or the QTE duel, 3 for
            // creature count, 4 for memory or the quiz, 2 for any other game.
            int mode = !WantsGameInput(c) ? 0
                : screen == Screen.Practice || inGame == GameId.QteDuel ? 1
                : inGame == GameId.CreatureCount ? 3
                : inGame == GameId.Memory || inGame == GameId.MonsterQuiz ? 4 : 2;
            if (input.UsingGamepad && !input.PadToggleBound) mode += 10;
            // The tab hint applies only to base 0, when not playing. Example: a spectator on a pad
            // with no bound toggle and side tabs on gives 0 + 10 + 100 = 110.
            if (mode % 10 == 0 && TabsAvailable(c)) mode += 100;
            string toggle = input.ToggleLabel;

            string move = input.MoveLabel;
            string act = input.ActionLabel;
            // Rebuilt only when the mode or any label changes.
            if (mode == _footerMode && toggle == _footerToggle && move == _footerMove && act == _footerAction)
                return _footerText;
            _footerMode = mode; _footerToggle = toggle; _footerMove = move; _footerAction = act;
            string col = KeyColor;
            // For 110, 110 % 100 = 10, so the no-pad wording is used; 100 or 0 gives plain "hide".
            string quick = mode % 100 >= 10
                ? "[" + toggle + "]</color> hide (no pad button bound to reopen)" : "[" + toggle + "]</color> hide";
            // Any mode of 100 or more adds the tabs hint, and only the default spectator line
            // includes it.
            string lr = mode >= 100 ? "    " + col + "[" + move + " left/right]</color> tabs" : "";
            switch (mode % 10)
            {
                // Each key hint opens with KeyColor and closes with the "</color>" written after
                // its bracket, which is why col is prepended to quick rather than stored in it.
                case 1: return _footerText = col + "[" + move + "] / [" + act + "]</color> press the shown key    " + col + quick;
                case 2: return _footerText = col + "[" + move + "]</color> move    " + col + quick + " (you keep playing)";
                case 3: return _footerText = col + "[" + act + "]</color> count one    " + col + quick + " (you keep playing)";
                case 4: return _footerText = col + "[" + move + "]</color> answer    " + col + quick + " (you keep playing)";
                default: return _footerText = col + "[" + move + "]</color> choose    " + col + "[" + act + "]</color> select" + lr + "    " + col + quick + " (spectate)";
            }
        }

        private void SetInfo(string text)
        {
            SetText(_info, text);
            // Empty text hides the info object, so game and tab views get the whole content area
            // uncovered.
            _info.gameObject.SetActive(text.Length > 0);
        }

        // -------------------------------------------------------- shared helpers ---
        private static readonly Vector2 PanelSize = new Vector2(1200f, 760f);

        /// <summary>Arcade text uses the game's arcade font when one is available.</summary>
        internal static TextMeshProUGUI Text(Transform parent, string text, float size, TextAlignmentOptions align, Color color, string name = "Text")
        {
            TextMeshProUGUI t = UiFactory.Text(parent, text, size, align, color, name);
            // Keeps whatever font UiFactory.Text set when no arcade font is returned.
            TMP_FontAsset font = GameBridge.ArcadeFont();
            if (font != null) t.font = font;
            return t;
        }

        private static string[] BuildNumbers(int n)
        {
            var a = new string[n];
            for (int i = 0; i < n; i++) a[i] = i.ToString();
            return a;
        }

        /// <summary>Interned small numbers: counters re-render the same string values every frame.</summary>
        internal static string Number(int n)
        {
            // 0 to 99 come from the prebuilt table; anything else, including negatives, allocates
            // a new string.
            return n >= 0 && n < Numbers.Length ? Numbers[n] : n.ToString();
        }

        /// <summary>Assign only when the string actually changed - cheap per-frame guard.</summary>
        internal static void SetText(TextMeshProUGUI t, string text)
        {
            // Ordinal comparison; an equal string skips the assignment, so unchanged text is not
            // reassigned every frame.
            if (!string.Equals(t.text, text, StringComparison.Ordinal)) t.text = text;
        }

        internal static void Anchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = min; rt.anchorMax = max;
            // offsetMin moves the lower-left edges and offsetMax the upper-right edges from their
            // anchors, so the negative offsetMax values used above pull the right and top edges
            // inward.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = offsetMin; rt.offsetMax = offsetMax;
        }

        internal static string Trim(string s, int max)
        {
            // Over-long strings keep max - 2 characters plus "..", so the result is exactly max
            // long: a 17-character name with max 16 becomes 14 characters and "..".
            return s.Length <= max ? s : s.Substring(0, max - 2) + "..";
        }

        /// <summary>
        /// Covers 0 to 99 for Number.
        /// </summary>
        private static readonly string[] Numbers = BuildNumbers(100);

        /// <summary>
        /// Only the opening tag; each footer hint closes it itself.
        /// </summary>
        private static readonly string KeyColor = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Text) + ">";
    }
}
