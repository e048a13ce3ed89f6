/*
 * Builds a two-page haunt menu aimed at the player the local dead player is spectating, and turns
 * menu choices into SideClient.Haunt calls. The main page offers whisper, knock and flicker with
 * their Ecto costs, and whisper opens a page of phrases. Render rebuilds the item list only when
 * the page, target or balance key changes, but it hands the list to the menu every frame. Handle
 * reads navigation codes out of the menu's commands and clears the key so the next Render
 * rebuilds.
 */
using System.Collections.Generic;
using AfterlifeArcade.Core.Side;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Input;
using AfterlifeArcade.Session;
using GameNetcodeStuff;
using Lc.Common;
using TMPro;
using UnityEngine;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// The Haunt tab: a dead player pays Ecto to reach out at whoever they are watching - whisper,
    /// knock or flicker the lights.
    /// </summary>
    internal sealed class HauntView
    {
        // Nav codes carried by OverlayCommand.Navigate.
        private const byte NavWhisper = 1, NavPhrase = 2, NavKnock = 3, NavFlicker = 4, NavBack = 5;
        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _header;
        private readonly MenuList _menu;
        private readonly List<MenuItem> _items = new List<MenuItem>();
        /// <summary>
        /// True while the phrase page is shown instead of the main page.
        /// </summary>
        private bool _phrases;
        /// <summary>
        /// Key of the last built menu; an empty string never matches a real key, so it forces a
        /// rebuild.
        /// </summary>
        private string _built = "";
        internal HauntView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "HauntView"));
            _header = ArcadeOverlay.Text(_root, "", 26f, TextAlignmentOptions.Top, ArcadeTheme.Text, "Header");
            ArcadeOverlay.Anchor(_header.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(8f, -110f), new Vector2(-8f, -4f));
            _header.richText = true;
            RectTransform menuRoot = UiFactory.Rect(_root, "HauntMenu");
            ArcadeOverlay.Anchor(menuRoot, new Vector2(0.06f, 0f), new Vector2(0.94f, 1f),
                new Vector2(0f, 4f), new Vector2(0f, -118f));
            _menu = new MenuList(menuRoot, 9);
            _root.gameObject.SetActive(false);
        }

        internal void SetActive(bool active)
        {
            if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
        }

        internal void Reset() { _phrases = false; _built = ""; _menu.ResetSelection(); }

        internal OverlayCommand Handle(IArcadeInput input, SideClient side)
        {
            // Commands that are not of kind BetNav pass straight back to the caller. Only BetNav
            // commands carry this view's navigation codes and are consumed here.
            OverlayCommand cmd = _menu.Handle(input);
            if (cmd.Kind != OverlayCommandKind.BetNav) return cmd;
            // The target is read when the choice is made, so a haunt goes to whoever is being
            // watched at that moment.
            int target = Target();
            switch (cmd.Nav)
            {
                case NavWhisper: _phrases = true; _menu.ResetSelection(); break;
                case NavBack: _phrases = false; _menu.ResetSelection(); break;
                case NavPhrase:
                    // The phrase index placed in the Navigate command's byte argument comes back
                    // here as cmd.Market.
                    side.Haunt(HauntKind.Whisper, target, cmd.Market);
                    // After a whisper is sent the menu returns to the main page.
                    _phrases = false;
                    break;
                case NavKnock: side.Haunt(HauntKind.Knock, target, 0); break;
                case NavFlicker: side.Haunt(HauntKind.Flicker, target, 0); break;
            }
            // Clears the key so Render rebuilds, because the page or the balance may have changed.
            _built = "";
            return OverlayCommand.None;
        }

        internal void Render(SideClient side)
        {
            int target = Target();
            string name = target >= 0 ? GameBridge.NameOfSlot(target) : "";
            // For example, "m3|120" means the main page, slot 3 and 120 Ecto. HauntEnabled is not
            // part of the key.
            string key = (_phrases ? "p" : "m") + target + "|" + side.MyBalance;
            if (key != _built)
            {
                _built = key;
                _items.Clear();
                // In the disabled and no-target cases _items stays empty, so only the header
                // explains the state.
                if (!side.HauntEnabled)
                    ArcadeOverlay.SetText(_header, "Haunting is off in this lobby.");
                else if (target < 0)
                    ArcadeOverlay.SetText(_header, "Spectate someone to haunt them.");
                else
                {
                    ArcadeOverlay.SetText(_header, "Haunting <b>" + ArcadeOverlay.Trim(name, 18) +
                        "</b>\n<size=20><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) +
                        ">You have " + side.MyBalance + " Ecto. They only notice you, not your name.</color></size>");
                    if (_phrases)
                    {
                        // Each phrase index is cast to byte to ride in the command.
                        for (int i = 0; i < Haunts.Phrases.Length; i++)
                            _items.Add(new MenuItem("ph" + i, "\"" + Haunts.Phrases[i] + "\"",
                                OverlayCommand.Navigate(NavPhrase, (byte)i, 0)));
                        _items.Add(new MenuItem("back", "Back", OverlayCommand.Navigate(NavBack, 0, 0)));
                    }
                    else
                    {
                        _items.Add(new MenuItem("whisper", "Whisper to them   (" + side.HauntCost(HauntKind.Whisper) + " Ecto)",
                            OverlayCommand.Navigate(NavWhisper, 0, 0)));
                        _items.Add(new MenuItem("knock", "Knock next to them   (" + side.HauntCost(HauntKind.Knock) + " Ecto)",
                            OverlayCommand.Navigate(NavKnock, 0, 0)));
                        _items.Add(new MenuItem("flicker", "Flicker the lights   (" + side.HauntCost(HauntKind.Flicker) + " Ecto)",
                            OverlayCommand.Navigate(NavFlicker, 0, 0)));
                    }
                }
            }
            // The list is passed every frame, including frames where it was not rebuilt.
            _menu.SetItems(_items, true);
        }

        // Whoever the dead player is watching; -1 when they are watching nobody.
        private static int Target()
        {
            // A dead spectated player also yields -1, and the client id is used directly as the
            // slot.
            PlayerControllerB local = GameBridge.LocalPlayer;
            PlayerControllerB watched = local != null ? local.spectatedPlayerScript : null;
            return watched != null && !watched.isPlayerDead ? (int)watched.playerClientId : -1;
        }
    }
}
