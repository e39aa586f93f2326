/*
 * Shows a vertical list of TQMenuOption rows in a popup, and separately a message box with
 * optional per-line colors and a face portrait. TQMenuPopup sizes itself from the widest option
 * text and reads one input action per frame in a fixed priority order. Confirm, touch and cancel
 * are routed through each option's OnSelect and Aftermath values. Because option text can be
 * computed on every call, the box is measured again on each Invalidate and every 20 frames.
 * TQMessagePopup parses its lines once in the constructor and closes on confirm, cancel or touch
 * once 30 frames have passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

namespace renbezo
{
    class TQMenuPopup : TQPopupScreen
    {
        protected readonly List<TQMenuOption> Options;        
        /// <summary>
        /// Index into Options of the highlighted row; rendering, confirm and left/right changes all
        /// read it.
        /// </summary>
        private int _SelectionIndex;

        private readonly Action _DebugAction;
        private readonly bool _DebugClose;
        
        public TQMenuPopup(TQScreen parent, List<TQMenuOption> options, int initialIndex = 0) : base(parent)
        {
            Options = options;
            Bounds = CalculateBoundsForOptions();
            _SelectionIndex = Math.Clamp(initialIndex, 0, Options.Count);
        }

        public TQMenuPopup(TQScreen parent, List<TQMenuOption> options, Action debugAction, int initialIndex = 0) : this(parent, options, initialIndex)
        {
            // A null debugAction makes the Debug or Pause key close the popup, while a non-null
            // one is run instead and leaves the popup open; with the first constructor neither is
            // set, so those keys do nothing.
            if (debugAction == null)
                _DebugClose = true;
            else
                _DebugAction = debugAction;
        }

        protected virtual Rectangle CalculateBoundsForOptions()
        {
            int boxWidth = 0;
            // Each row advances CHARACTER_HEIGHT + 2 pixels and 4 is taken off the total, so three
            // rows are 3 * (CHARACTER_HEIGHT + 2) - 4 pixels tall.
            int boxHeight = Options.Count * (TQFont.CHARACTER_HEIGHT + 2) - 4;

            foreach(TQMenuOption option in Options)
                boxWidth = Math.Max(boxWidth, TQFont.GetTextWidth(option.Text));

            // Centers the box on (160, 90): a box 100 wide and 40 tall lands at (110, 70).
            return new Rectangle(160 - boxWidth/2, 90 - boxHeight/2, boxWidth, boxHeight);
        }

        protected override void Invalidate()
        {
            base.Invalidate();
            // Option text can change after a selection or a left/right step, so the bounds are
            // measured again whenever the popup is invalidated.
            Bounds = CalculateBoundsForOptions();
        }

        protected override void DoUpdate()
        {
            base.DoUpdate();

            // Measuring again every 20 frames lets text from DetermineText that changes without
            // any input still fit the box.
            if ((FrameCount % 20) == 0)
                Invalidate();

            // Only the first matching branch runs each frame, so touch beats cancel, cancel beats
            // the debug keys, and so on down to left/right.
            if (TQInput.State[GameKey.Touch] == GameKeyState.Press)
                HandleTouchUpdate();
            else if (TQInput.State[GameKey.MenuCancel] == GameKeyState.Press)
            {
                // automatically execute when you cancel out (so dialogs default to returning false, etc)
                foreach(TQMenuOption option in Options)
                    if (option.Aftermath == TQMenuOptionAftermath.DefaultClose)
                    {
                        // Only the first DefaultClose option's handler runs, and only if it has
                        // one.
                        option.OnSelect?.Invoke(option.OptionIndex);
                        break;
                    }

                // The sound and Close happen even when no option is DefaultClose.
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
                Close();
            }
            else if ((TQInput.State[GameKey.Debug] == GameKeyState.Press || TQInput.State[GameKey.Pause] == GameKeyState.Press) && TQInput.State[GameKey.MenuConfirm] != GameKeyState.Press)
            {
                // This branch is skipped when confirm is pressed in the same frame; when a debug
                // action is set, the popup stays open after running it.
                if (_DebugAction != null)
                    _DebugAction();
                else if (_DebugClose)
                {
                    TQAudio.PlaySound(SELECT_OPTION_SOUND);
                    Close();
                }
            }
            else if (TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press && Options[_SelectionIndex].Enabled)
                ConfirmOption();
            else if (TQInput.State[GameKey.Up] == GameKeyState.Press && Options.Count > 1)
                SetSelectedOption(-1, true);
            else if (TQInput.State[GameKey.Down] == GameKeyState.Press && Options.Count > 1)
                SetSelectedOption(+1, true);
            else if (Options[_SelectionIndex].CanChangeOptionIndex)
            {
                // Reached only when no higher-priority key was pressed and the highlighted
                // option's minimum and maximum differ.
                TQMenuOption option = Options[_SelectionIndex];

                // is this what they do in switch statements now
                int leftOrRight =
                      (TQInput.State[GameKey.Left] == GameKeyState.Press ? -1
                    : (TQInput.State[GameKey.Right] == GameKeyState.Press ? 1
                    : 0));

                // Left wins when Left and Right are both pressed.
                if (leftOrRight != 0)
                {
                    option.OptionIndex += leftOrRight;

                    // Stepping past either end wraps: with a range of 0 to 3, Left at 0 gives -1
                    // and then 3, and Right at 3 gives 4 and then 0.
                    if (option.OptionIndex < option.OptionMinimum)
                        option.OptionIndex = option.OptionMaximum;
                    if (option.OptionIndex > option.OptionMaximum)
                        option.OptionIndex = option.OptionMinimum;

                    TQAudio.PlaySound(CHANGE_OPTION_SOUND);
                    // The popup is measured again because the option's text is computed from
                    // OptionIndex.
                    Invalidate();
                }
            }
        }

        private void SetSelectedOption(int index, bool relative = false)
        {
            // Relative moves arrive as -1 or +1, and negatives are raised by Options.Count, so Up
            // from row 0 of 4 gives -1 and then 3.
            if (relative) index += _SelectionIndex;
            while (index < 0) index += Options.Count;

            // The comparison comes before the modulo, so Down from the last of 4 rows gives 4,
            // which differs from 3 and then wraps to 0.
            if (index != _SelectionIndex)
            {
                _SelectionIndex = index % Options.Count;
                Invalidate();

                // sound
                TQAudio.PlaySound(CHANGE_OPTION_SOUND);
                // Resetting FrameCount restarts the blink in RenderContents on its steady phase
                // and delays the next 20-frame measurement.
                FrameCount = 0;
            }
        }

        private void ConfirmOption()
        {
            TQMenuOption option = Options[_SelectionIndex];
            bool playSound = false;

            // Caption-only options have no handler but can still close the popup through their
            // Aftermath.
            if (option.OnSelect != null)
            {
                option.OnSelect(option.OptionIndex);
                playSound = true;
            }

            // The handler runs before the popup closes or is invalidated, so the text measured
            // afterward already reflects its changes.
            if (option.Aftermath == TQMenuOptionAftermath.Close || option.Aftermath == TQMenuOptionAftermath.DefaultClose)
            {
                playSound = true;
                Close();
            }
            else
            {
                // RedrawParent sets NeedRerenderParent so the screen beneath is drawn again.
                if (option.Aftermath == TQMenuOptionAftermath.RedrawParent)
                    NeedRerenderParent = true;

                Invalidate();
            }

            // The select sound plays at most once, and not at all for an option with no handler
            // that stays open.
            if (playSound)
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
        }

        private void HandleTouchUpdate()
        {
            Point point = TQInput.LastTouchPoint;

            // Every row's hit box uses the widest option's width, the same width
            // CalculateBoundsForOptions gives the popup.
            int maxWidth = Options.Select(opt => TQFont.GetTextWidth(opt.Text)).Max();
            // The first hit box starts StartingY pixels below the popup's top edge, one pixel
            // above the text, and each row is CHARACTER_HEIGHT + 2 tall like the drawn rows.
            Rectangle itemRect = new Rectangle(Bounds.X + (Bounds.Width - maxWidth) / 2, StartingY + Bounds.Y - 1, maxWidth, TQFont.CHARACTER_HEIGHT + 2);

            for (int i = 0; i < Options.Count; i++)
            {
                if (itemRect.Contains(point))
                {
                    // A tap on the highlighted enabled row confirms it; a tap on any other row
                    // only highlights it, so a new choice takes two taps.
                    if (_SelectionIndex == i && Options[i].Enabled)
                        ConfirmOption();
                    else
                        SetSelectedOption(i);

                    break;
                }

                itemRect.Y += TQFont.CHARACTER_HEIGHT + 2;
            }
        }

        /// <summary>
        /// Subclasses return a larger value to push the rows down inside a taller box.
        /// </summary>
        protected virtual int StartingY => 0;

        protected override void RenderContents()
        {
            int pos = StartingY;

            for (int i = 0; i < Options.Count; i++)
            {
                TQMenuOption option = Options[i];
                int xp = (Bounds.Width - TQFont.GetTextWidth(option.Text)) / 2;

                int primary = i == _SelectionIndex ? MENU_SELECTED_COLOR : MENU_TEXT_COLOR;

                // A disabled row uses the next color index, and the highlighted row steps back one
                // index during frames 20 to 39 of every 40, which makes it blink.
                if (!option.Enabled)
                    primary += 1;
                if (i == _SelectionIndex && (FrameCount % 40) >= 20)
                    primary -= 1;

                // The shadow color is derived from the primary color: 6 and 7 swap, other values
                // below 8 add 2, values leaving 3 modulo 4 use 7, and the rest set the low two
                // bits, so 10 gives 11 and 12 gives 15.
                int secondary = primary == 7 || primary == 6 ? (primary ^ 1) : primary < 8 ? primary + 2 : (primary % 4 == 3) ? 7 : (primary | 3);
                TQFont.DrawText(option.Text, PopupCanvas, new Point(xp, pos), primary, secondary);
                pos += TQFont.CHARACTER_HEIGHT + 2;
            }
        }
    }

    class TQMessagePopup : TQPopupScreen
    {
        private readonly string[] _Lines;
        /// <summary>
        /// Each line's x offset inside the popup: centered when there is no face, fixed at 52 when
        /// there is one.
        /// </summary>
        private readonly int[] _LinePositions;
        private readonly int[] _LineColors;
        /// <summary>
        /// A value of -1, the default, goes straight to TQFont.DrawText as the shadow color.
        /// </summary>
        private readonly int[] _LineShadowColors;
        /// <summary>
        /// Negative means no portrait; otherwise it picks a 48 by 48 cell in the faces sheet.
        /// </summary>
        private readonly int _FaceIndex;

        private static readonly TQBmp _Faces = new TQBmp("faces");

        protected const int DEFAULT_TEXT_COLOR = 37;
        protected const int CAPTION_COLOR = 50;
        protected const int CAPTION_SHADOW_COLOR = 51;

        public TQMessagePopup(TQScreen parent, string lines, int color = DEFAULT_TEXT_COLOR, int shadowColor = -1, int faceIndex = -1) : this(parent, lines.Split('\n'), color, shadowColor, faceIndex) { }

        public TQMessagePopup(TQScreen parent, string[] lines, int color = DEFAULT_TEXT_COLOR, int shadowColor = -1, int faceIndex = -1) : base(parent)
        {
            _Lines = lines;
            _LinePositions = new int[_Lines.Length];
            _LineColors = new int[_Lines.Length];
            _LineShadowColors = new int[_Lines.Length];
            _FaceIndex = faceIndex;

            for (int i = 0; i < _Lines.Length; i++)
            {
                string line = _Lines[i];
                // Lines starting with '@' carry their own colors as "@color,shadow:text", so
                // "@12,13:Hi" draws "Hi" in 12 with shadow 13, and "@12:Hi" keeps the default
                // shadow.
                if (line.Length == 0 || line[0] != '@')
                {
                    _LineColors[i] = color;
                    _LineShadowColors[i] = shadowColor;
                    continue;
                }

                string[] parts = line.Substring(1, line.IndexOf(':') - 1).Split(',');

                _LineColors[i] = parts.Length >= 1 ? int.Parse(parts[0]) : color;
                _LineShadowColors[i] = parts.Length >= 2 ? int.Parse(parts[1]) : shadowColor;

                // The prefix is removed in place, so widths and positions are measured on the
                // visible text only.
                _Lines[i] = line[(line.IndexOf(':') + 1)..];
            }

            Bounds = CalculateBoundsForText();

            if (_FaceIndex >= 0)
            {
                // The portrait adds 52 pixels of width, 26 on each side so the box stays centered,
                // and one pixel of height.
                Bounds = new Rectangle(Bounds.X - 26, Bounds.Y - 1, Bounds.Width + 52, Bounds.Height + 1);

                // A box shorter than the 48-pixel portrait grows to 48 and moves up by half the
                // difference to stay centered.
                if (Bounds.Height < 48)
                    Bounds = new Rectangle(Bounds.X, Bounds.Y - (48 - Bounds.Height) / 2, Bounds.Width, 48);
                if (_Lines.Length > 0)
                {
                    // With a portrait the first line is a caption, and these colors override any
                    // '@' prefix it had.
                    _LineColors[0] = CAPTION_COLOR;
                    _LineShadowColors[0] = CAPTION_SHADOW_COLOR;
                }
            }

            for (int i = 0; i < _Lines.Length; i++)
            {
                if (_FaceIndex < 0)
                {
                    _LinePositions[i] = (Bounds.Width - TQFont.GetTextWidth(_Lines[i])) / 2;
                }
                else
                {
                    // With a portrait, text starts at x 52, just right of the 48-pixel face.
                    _LinePositions[i] = 52;
                }
            }
        }

        protected virtual Rectangle CalculateBoundsForText()
        {
            int boxWidth = 0;
            int boxHeight = _Lines.Length * (TQFont.CHARACTER_HEIGHT + 2) - 4;

            foreach(string line in _Lines)
                boxWidth = Math.Max(boxWidth, TQFont.GetTextWidth(line));

            return new Rectangle(160 - boxWidth/2, 90 - boxHeight/2, boxWidth, boxHeight);
        }

        protected override void DoUpdate()
        {
            base.DoUpdate();

            // Input is ignored until the popup has been open for 30 frames.
            if ((TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press ||
                TQInput.State[GameKey.MenuCancel] == GameKeyState.Press ||
                TQInput.State[GameKey.Touch] == GameKeyState.Press) && FrameCount >= 30)
                Close();
        }

        protected override void RenderContents()
        {
            int pos;

            if (_FaceIndex >= 0)
            {
                // The sheet holds three faces per row, so index 4 is column 1, row 1, with its
                // source at (48, 48).
                Rectangle faceSource = new Rectangle(48 * (_FaceIndex % 3), 48 * (_FaceIndex / 3), 48, 48);
                // The face sits at the left edge, centered vertically.
                Point destination = new Point(0, Bounds.Height/2 - 24);
                _Faces.DrawRegionTo(PopupCanvas, destination.X, destination.Y, faceSource.X, faceSource.Y, faceSource.Width, faceSource.Height);
            }

            pos = 0;

            for (int i = 0; i < _Lines.Length; i++)
            {
                if (i == 0 && _FaceIndex >= 0)
                {
                    // Underlines the caption across its full width with two rows of pixels just
                    // below the text, starting at x 52 where the caption is drawn.
                    for (int vp = TQFont.GetTextWidth(_Lines[i]), j = 0; j < vp; j++)
                    {
                        PopupCanvas[j + 52, pos + TQFont.CHARACTER_HEIGHT + 0] = CAPTION_COLOR;
                        PopupCanvas[j + 52, pos + TQFont.CHARACTER_HEIGHT + 1] = CAPTION_SHADOW_COLOR;
                    }
                }

                // Empty lines are not drawn but still advance pos, leaving a blank row.
                if (_Lines[i] != "")
                    TQFont.DrawText(_Lines[i], PopupCanvas, new Point(_LinePositions[i], pos), _LineColors[i], _LineShadowColors[i]);

                pos += TQFont.CHARACTER_HEIGHT + 2;
                // The caption row gets 2 extra pixels to make room for its underline.
                if (i == 0 && _FaceIndex >= 0)
                    pos += 2;
            }
        }
    }
}
