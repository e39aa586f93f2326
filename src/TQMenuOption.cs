using System;

namespace renbezo
{
    class TQMenuOption
    {
        // defines a menu option

        public readonly string ManualText = "";
        public readonly bool ManualEnabled = true;

        public int OptionIndex;
        public readonly int OptionMinimum;
        public readonly int OptionMaximum;

        public readonly Func<int, string> DetermineText;
        public readonly Func<int, bool> DetermineEnabled;
        public readonly Action<int> OnSelect;
        public readonly TQMenuOptionAftermath Aftermath;

        public TQMenuOption(string caption, bool defaultClose = true)
        {
            // text-only constructor; basically not to be used for anything but the last menu item
            ManualText = caption;
            // With defaultClose false this option gets NoClose and no OnSelect, so Enabled reports
            // false.
            Aftermath = defaultClose ? TQMenuOptionAftermath.DefaultClose : TQMenuOptionAftermath.NoClose;
        }

        public TQMenuOption(string caption, Action onSelect, TQMenuOptionAftermath aftermath = TQMenuOptionAftermath.None)
        {
            // simplest menu item, simply renders and selects
            ManualText = caption;
            // Wraps the parameterless action so every option is invoked the same way, with the
            // index ignored.
            OnSelect = (_x) => onSelect();
            Aftermath = aftermath;
        }

        public TQMenuOption(Func<string> determineText, Action onSelect, TQMenuOptionAftermath aftermath = TQMenuOptionAftermath.None)
        {
            // simplest menu item, but text is calculated dynamically. gotta watch it
            DetermineText = (_x) => determineText();
            OnSelect = (_x) => onSelect();
            Aftermath = aftermath;
        }

        public TQMenuOption(string caption, Action onSelect, Func<bool> determineEnabled, TQMenuOptionAftermath aftermath = TQMenuOptionAftermath.None)
        {
            // simplest menu item, but grayed out if determineEnabled returns false
            ManualText = caption;
            OnSelect = (_x) => onSelect();
            DetermineEnabled = (_x) => determineEnabled();
            Aftermath = aftermath;
        }

        public TQMenuOption(Func<int, string> determineText, Action<int> onSelect, int minIndex, int maxIndex, TQMenuOptionAftermath aftermath = TQMenuOptionAftermath.None)
        {
            // hardest menu item, integral number value that you can select! with Left and Right
            // must be defined so that the index will change what the value is. good for options
            DetermineText = determineText;
            OnSelect = onSelect;
            OptionMinimum = minIndex;
            OptionMaximum = maxIndex;
            // Starts at 0 when 0 lies in range, else at the nearest bound: min 3, max 7 gives 3;
            // min -2, max 5 gives 0. Math.Clamp throws if minIndex exceeds maxIndex.
            OptionIndex = Math.Clamp(0, minIndex, maxIndex);
            Aftermath = aftermath;
        }

        /// <summary>
        /// The non-ranged constructors leave both bounds at 0, so this is false for them.
        /// </summary>
        public bool CanChangeOptionIndex => OptionMinimum != OptionMaximum;
        
        public string Text =>
            DetermineText != null ? DetermineText(OptionIndex) : ManualText;

        /// <summary>
        /// &amp;&amp; binds tighter than ||. Without OnSelect, an option is enabled only with a
        /// Close or DefaultClose aftermath. With OnSelect, DetermineEnabled decides, falling back
        /// to ManualEnabled, which is always true.
        /// </summary>
        public bool Enabled => (Aftermath == TQMenuOptionAftermath.Close || Aftermath == TQMenuOptionAftermath.DefaultClose) && OnSelect == null
                               || OnSelect != null
                               && (DetermineEnabled != null ? DetermineEnabled(OptionIndex) : ManualEnabled);
    }
}
