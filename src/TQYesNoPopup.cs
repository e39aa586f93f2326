/*
 * Shows a message popup with a yes and a no choice below the text and reports the choice through a
 * callback. The constructor enlarges the base message bounds for the option row, places both
 * labels 30 pixels either side of center, and builds touch boxes in screen coordinates. DoUpdate
 * handles at most one input per frame, and confirming or cancelling closes the popup;
 * RenderContents adds the labels, blinking the selected one.
 */
using Microsoft.Xna.Framework;
using System;

namespace renbezo
{
    internal class TQYesNoPopup : TQMessagePopup
    {
        /// <summary>
        /// Each label's center sits this far left (yes) or right (no) of the popup center, 60
        /// pixels apart in total.
        /// </summary>
        private const int OPTION_OFFSET_FROM_CENTER = 30;

        private readonly Action<bool> _OnComplete;
        
        /// <summary>
        /// _State is true while yes is selected.
        /// </summary>
        private bool _State;
        private readonly Rectangle _YesRect;
        private readonly Rectangle _NoRect;
        private readonly int _YesPos;
        private readonly int _NoPos;
        private readonly string _YesText = "";
        private readonly string _NoText = "";

        public TQYesNoPopup(TQScreen parent, string lines, Action<bool> onComplete, bool initialValue = true, int color = DEFAULT_TEXT_COLOR, int shadowColor = -1) : base(parent, lines, color, shadowColor)
        {
            _OnComplete = onComplete;
            _State = initialValue;
            _YesText = Texts["GENERAL_YES"];
            _NoText = Texts["GENERAL_NO"];
            int yesTextWidth = TQFont.GetTextWidth(_YesText);
            int noTextWidth = TQFont.GetTextWidth(_NoText);
            int optionWidth = Math.Max(yesTextWidth, noTextWidth);
            // A popup 100 wide with an 18-pixel yes and a 12-pixel no, for example, puts yes at x
            // 11 and no at x 74 on the popup canvas.
            _YesPos = (Bounds.Width - yesTextWidth) / 2 - OPTION_OFFSET_FROM_CENTER;
            _NoPos = (Bounds.Width - noTextWidth) / 2 + OPTION_OFFSET_FROM_CENTER;
            // Touch boxes take the wider label's width plus 1 pixel each side, sit on the last
            // text row of PopupCanvas, and add Bounds.X and Bounds.Y so they compare with raw
            // screen touch points; they use Bounds as it is before the reassignment below.
            _YesRect = new Rectangle(Bounds.X + (Bounds.Width - optionWidth) / 2 - OPTION_OFFSET_FROM_CENTER - 1, Bounds.Y + PopupCanvas.Height - TQFont.CHARACTER_HEIGHT - 1, optionWidth + 2, TQFont.CHARACTER_HEIGHT + 2);
            _NoRect = new Rectangle(Bounds.X + (Bounds.Width - optionWidth) / 2 + OPTION_OFFSET_FROM_CENTER - 1, Bounds.Y + PopupCanvas.Height - TQFont.CHARACTER_HEIGHT - 1, optionWidth + 2, TQFont.CHARACTER_HEIGHT + 2);
            // Assigning through the Bounds setter recenters the popup and replaces PopupCanvas
            // when its size changes.
            Bounds = CalculateBoundsForText();
        }

        protected override Rectangle CalculateBoundsForText()
        {
            var r = base.CalculateBoundsForText();
            int optionWidth = Math.Max(TQFont.GetTextWidth(Texts["GENERAL_YES"]), TQFont.GetTextWidth(Texts["GENERAL_NO"])); // the base constructor calls this before _YesText and _NoText are set
            // At least 60 plus the widest label keeps both labels, offset 30 each way from the
            // center, inside the popup.
            r.Width = Math.Max(r.Width, 60 + optionWidth); 
            // Room for two more text rows, each with 2 pixels of spacing, below the message.
            r.Height += (TQFont.CHARACTER_HEIGHT + 2) * 2;
            r.X = (Constants.SCREEN_WIDTH - r.Width) / 2;
            r.Y = (Constants.SCREEN_HEIGHT - r.Height) / 2;
            return r;
        }

        protected override void DoUpdate()
        {
            // The else-if chain handles one input per frame, with touch checked first.
            if (TQInput.State[GameKey.Touch] == GameKeyState.Press)
            {
                var touchPoint = TQInput.LastTouchPoint;
                if (_YesRect.Contains(touchPoint) || _NoRect.Contains(touchPoint))
                {
                    // This is true when the touched box is the selected option (yes while yes is
                    // selected, or no while no is selected), which confirms; touching the other
                    // box only moves the selection.
                    if (_YesRect.Contains(touchPoint) == _State)
                    {
                        _OnComplete(_State);
                        TQAudio.PlaySound(SELECT_OPTION_SOUND);
                        Close();
                    }
                    else
                    {
                        _State = !_State;
                        FrameCount = 0;
                        TQAudio.PlaySound(CHANGE_OPTION_SOUND);
                    }
                }
            }
            else if (TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press)
            {
                _OnComplete(_State);
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
                Close();
            }
            else if (TQInput.State[GameKey.MenuCancel] == GameKeyState.Press)
            {
                // Cancel always reports false, whatever is selected.
                _OnComplete(false);
                TQAudio.PlaySound(SELECT_OPTION_SOUND);
                Close();
            }
            else if (TQInput.State[GameKey.Left] == GameKeyState.Press && !_State)
            {
                // Left only acts while no is selected, and Right below only while yes is, so
                // pressing toward the selected side does nothing.
                _State = true;
                FrameCount = 0;
                TQAudio.PlaySound(CHANGE_OPTION_SOUND);
            }
            else if (TQInput.State[GameKey.Right] == GameKeyState.Press && _State)
            {
                _State = false;
                FrameCount = 0;
                TQAudio.PlaySound(CHANGE_OPTION_SOUND);
            }

            // After a change FrameCount is 0, so this also forces a redraw in the same frame;
            // otherwise the popup is redrawn every 20 frames for the blink.
            if (FrameCount % 20 == 0) Invalidate();
        }

        protected override void RenderContents()
        {
            base.RenderContents();
            // Labels go on the canvas's last text row, the space CalculateBoundsForText added.
            int y = PopupCanvas.Height - TQFont.CHARACTER_HEIGHT;
            // The selected label alternates every 20 frames between MENU_SELECTED_COLOR and the
            // color one below it, 73 and 72; the other label uses MENU_TEXT_COLOR.
            int colorA = MENU_SELECTED_COLOR - (FrameCount % 40 < 20 ? 0 : 1);
            int colorB = MENU_TEXT_COLOR;

            TQFont.DrawText(_YesText, PopupCanvas, new Point(_YesPos, y), _State ? colorA : colorB);
            TQFont.DrawText(_NoText, PopupCanvas, new Point(_NoPos, y), _State ? colorB : colorA);
        }
    }
}
