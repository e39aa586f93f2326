/*
 * Shows a popup grid of warp destinations with preview images and calls the supplied action with
 * the chosen one. The constructor sizes and centers the popup from the destination count and
 * caption width, lays options out in at most two rows, and builds a blinking selector outline.
 * DoUpdate moves the selection with arrow keys or touch and confirms or cancels; RenderContents
 * draws caption, selector and previews onto the popup canvas, which the base class composes over
 * the parent screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace renbezo
{
    internal class TQWarpScreen : TQPopupScreen
    {
        /// <summary>
        /// One grid cell: the preview bitmap, the destination it stands for, and its top-left
        /// position inside the popup canvas.
        /// </summary>
        private struct WarpOption
        {
            public TQBmp PreviewImage;
            public GaldelioLocation Target;
            public Point MenuLocation;
        }

        private Action<GaldelioLocation> _OnSelect;
        private readonly List<WarpOption> _Options = new List<WarpOption>();
        private TQBmp _Selector = new TQBmp(48, 48);
        private readonly int _CaptionX;
        private readonly int _Inset; // at most one of _CaptionX and _Inset is nonzero
        /// <summary>
        /// _Selection indexes _Options in layout order: the first row is 0 to _HorzWarps - 1, then
        /// the second row follows.
        /// </summary>
        private int _Selection;
        private int _HorzWarps;
        private const int SELECTOR_TOPLEFT_COLOR = 49;
        private const int SELECTOR_CORNER_COLOR = 50;
        private const int SELECTOR_BOTTOMRIGHT_COLOR = 51;

        public TQWarpScreen(TQScreen parent, GaldelioLocation[] destinations, Func<GaldelioLocation, TQBmp> makeBitmapFunction, Action<GaldelioLocation> applyWarpFunction) : base(parent)
        {
            _OnSelect = applyWarpFunction;
            // Null entries are dropped, so layout uses only real destinations; rendering and
            // confirming index _Options[_Selection], which needs at least one to remain.
            var actualDestinations = destinations.Where(des => des != null).ToList();
            // Columns are half the destinations rounded up but at least 2, and a second row
            // appears from 3 destinations: 5 destinations give 3 columns and 2 rows, a 144×96
            // grid, while 1 or 2 give 2 columns and 1 row.
            _HorzWarps = Math.Max((actualDestinations.Count + 1) / 2, 2);
            int vertWarps = actualDestinations.Count < 3 ? 1 : 2;

            int menuWidth = 48 * _HorzWarps;
            int menuHeight = 48 * vertWarps + TQFont.CHARACTER_HEIGHT + 4; // Add TQFont.CHARACTER_HEIGHT for the text and 4 for a bit of spacing
            int captionWidth = TQFont.GetTextWidth(Texts["WARP_SELECT"]);
            // The popup is as wide as the wider of grid and caption and centered on screen; the
            // narrower one is then centered inside it through _Inset or _CaptionX.
            Bounds = new Rectangle((Constants.SCREEN_WIDTH - Math.Max(menuWidth, captionWidth)) / 2, (Constants.SCREEN_HEIGHT - menuHeight) / 2, Math.Max(menuWidth, captionWidth), menuHeight);
            if (captionWidth > menuWidth)
            {
                // A caption 160 wide over a grid 96 wide, for example, gives an inset of 32.
                _Inset = (captionWidth - menuWidth) / 2;
                _CaptionX = 0;
            }
            else
            {
                _Inset = 0;
                _CaptionX = (menuWidth - captionWidth) / 2;
            }

            BuildWarpOptions(actualDestinations, makeBitmapFunction, _HorzWarps);
            PrepareSelectorBitmap();
        }

        /// <summary>
        /// Builds a 48×48 outline, 2 pixels thick, with one color on the top and left edges,
        /// another on the bottom and right, and a third on the two 2×2 corners where they meet; the
        /// inside stays cleared to 0.
        /// </summary>
        private void PrepareSelectorBitmap()
        {
            _Selector.Clear(0);
            //draw a square surrounded by a 2-pixel wide outline
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    // The corner test comes first so the bottom-left and top-right 2×2 squares
                    // take the corner color instead of either edge color.
                    if (x < 2 && y >= 46 || x >= 46 && y < 2)
                        _Selector[x, y] = SELECTOR_CORNER_COLOR;
                    //upper left part (of selector) outline
                    else if (x < 2 || y < 2)
                        _Selector[x, y] = SELECTOR_TOPLEFT_COLOR;
                    //lower right part (of selector) outline
                    else if (x >= 46 || y >= 46)
                        _Selector[x, y] = SELECTOR_BOTTOMRIGHT_COLOR;
                    //what's left in the middle is the transparent selector
                }
            }
        }

        /// <summary>
        /// Options fill the first row left to right, 48 pixels apart, below the caption; after the
        /// last column the layout wraps once to the second row.
        /// </summary>
        private void BuildWarpOptions(List<GaldelioLocation> destinations, Func<GaldelioLocation, TQBmp> makeBitmapFunction, int horzWarpsCount)
        {
            int xOrigin = _Inset + 4; //the plus 4 is to have some spacing from borders
            int yOrigin = 8 + TQFont.CHARACTER_HEIGHT;
            int x = xOrigin;
            int y = yOrigin;
            for (int i = 0; i < destinations.Count; i++)
            {
                _Options.Add(new WarpOption
                {
                    PreviewImage = makeBitmapFunction.Invoke(destinations[i]),
                    MenuLocation = new Point(x, y),
                    Target = destinations[i]
                });
                // With an odd count the second row holds one fewer option, so it is shifted half a
                // cell: 5 destinations put options 3 and 4 at xOrigin + 24 and xOrigin + 72,
                // centered under the first row's three.
                if (i == horzWarpsCount - 1)
                {
                    x = xOrigin;
                    y += 48;
                    //slightly offset the last icon for menus with odd number of warps 
                    if (destinations.Count % 2 == 1) x += 24;
                }
                else
                    x += 48;
            }
        }

        /// <summary>
        /// Resetting FrameCount restarts the blink so the selector shows right after a move, and
        /// Invalidate forces the new position to be drawn.
        /// </summary>
        private void RegisterSelectionChange()
        {
            FrameCount = 0;
            TQAudio.PlaySound(CHANGE_OPTION_SOUND);
            Invalidate();
        }

        /// <summary>
        /// Invalidating every 15 frames matches the half period of the selector blink in
        /// RenderContents, since the cached frame is otherwise reused.
        /// </summary>
        protected override void DoUpdate()
        {
            if (FrameCount % 15 == 0)
                Invalidate();
            
            base.DoUpdate();
            
            // Cancel returns to the parent without calling the warp action.
            if (TQInput.State[GameKey.MenuCancel] == GameKeyState.Press)
            {
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
                NewScreen = Parent;
                return;
            }
            
            if (TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press)
            {
                _OnSelect.Invoke(_Options[_Selection].Target);
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
                NewScreen = Parent;
                return;
            }
            // Left wraps within each row: with 5 options and 3 columns, 0 goes to 2 and 3 goes to
            // 4; Math.Min keeps a single short row in range, so one option stays at 0.
            if (TQInput.State[GameKey.Left] == GameKeyState.Press)
            {
                if (_Selection == 0)
                    _Selection = Math.Min(_HorzWarps, _Options.Count) - 1;
                else if (_Selection == _HorzWarps)
                    _Selection = _Options.Count - 1;
                else
                    _Selection--;
                RegisterSelectionChange();
            }
            // Right wraps the same way: 2 goes to 0, and the last option 4 goes back to 3, the
            // start of the second row; with a single option Math.Min keeps it at 0.
            if (TQInput.State[GameKey.Right] == GameKeyState.Press)
            {
                if (_Selection == _HorzWarps - 1)
                    _Selection = 0;
                else if (_Selection == _Options.Count - 1)
                    _Selection = Math.Min(_HorzWarps, _Options.Count - 1);
                else
                    _Selection++;
                RegisterSelectionChange();
            }
            // Up and Down do the same thing, switching rows, and only when a second row exists;
            // moving down is clamped to the last option, so with 5 options 2 goes to 4.
            if (_HorzWarps < _Options.Count)
            {
                if (TQInput.State[GameKey.Up] == GameKeyState.Press || TQInput.State[GameKey.Down] == GameKeyState.Press)
                {
                    if (_Selection >= _HorzWarps)
                        _Selection -= _HorzWarps;
                    else
                        _Selection = Math.Min(_Selection + _HorzWarps, _Options.Count - 1);
                    RegisterSelectionChange();
                }
            }
            
            if (TQInput.State[GameKey.Touch] == GameKeyState.Press)
            {
                // Subtracting Bounds.Location turns the screen touch point into popup-canvas
                // coordinates, the space MenuLocation uses; each hit box is 48×48, starting 2
                // pixels up and left of the option's position.
                var lastTouchRelative = TQInput.LastTouchPoint - Bounds.Location;
                int matchIndex = -1;
                for (int i = 0; i < _Options.Count; i++)
                {
                    if (new Rectangle(_Options[i].MenuLocation.X - 2, _Options[i].MenuLocation.Y - 2, 48, 48).Contains(lastTouchRelative))
                    {
                        matchIndex = i;
                        break;
                    }
                }

                // A miss leaves matchIndex at -1, which never equals _Selection, so it changes
                // nothing.
                if (matchIndex == _Selection) //selection was touched again - execute warp
                {
                    _OnSelect.Invoke(_Options[_Selection].Target);
                    TQAudio.PlaySound(SELECT_OPTION_SOUND);
                    NewScreen = Parent;
                }
                else if (matchIndex >= 0) //change selection to touched option
                {
                    _Selection = matchIndex;
                    RegisterSelectionChange();
                }
            }
        }

        protected override void RenderContents()
        {
            // The caption takes the top text row; BuildWarpOptions starts the options at y 8 +
            // CHARACTER_HEIGHT, below it.
            TQFont.DrawText(Texts["WARP_SELECT"], PopupCanvas, new Point(_CaptionX, 0), 58);
            // The selector is placed 4 pixels up and left of its option and drawn before the
            // previews, so the previews are drawn over its middle.
            if (FrameCount % 30 < 15) _Selector.DrawTo(PopupCanvas, _Options[_Selection].MenuLocation.X - 4, _Options[_Selection].MenuLocation.Y - 4);
            foreach (var option in _Options)
            {
                option.PreviewImage.DrawTo(PopupCanvas, option.MenuLocation.X, option.MenuLocation.Y);
            }
        }
    }
}
