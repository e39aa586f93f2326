using Microsoft.Xna.Framework;

namespace renbezo
{
    internal static class Constants
    {
        /// <summary>
        /// 320x180 is a 16:9 frame.
        /// </summary>
        public const int SCREEN_WIDTH = 320;
        public const int SCREEN_HEIGHT = 180;
    }

    /// <summary>
    /// DrawRegionToRestricted throws ArgumentException for any value outside these four. A flipped
    /// axis keeps reading the source forwards and writes the destination backwards.
    /// </summary>
    internal enum BitmapOrientation
    {
        Normal,
        FlipHorizontal,
        FlipVertical,
        FlipBoth
    }

    // The tiellets by colour, an index of TQGameData.Tiellets
    internal enum TQColor
    {
        Gray,
        Red,
        Green,
        Blue,
        Yellow
    }

    // Indices of TQGameData.Bosses
    internal enum Boss
    {
        /// <summary>
        /// Only this index is named. Other boss indices are used as plain numbers.
        /// </summary>
        Dragon = 11
    }

    internal enum MinimapOption
    {
        Behind,
        FlipAware,
        Front,
        Right
    }

    internal enum TouchInputsSetting
    {
        Disabled,
        Visible
    }

    // In order of priority
    internal enum DisplayIcon
    {
        Save,
        Bestiary
    }

    internal enum GameScreenFadeTarget
    {
        None,
        Warp
    }

    /// <summary>
    /// Selects which content the info panel shows.
    /// </summary>
    internal enum InfoPanelContent
    {
        Misc,
        Powerups
    }

    // The pause menu's items, in order
    internal enum PauseScreenSelection
    {
        Resume,
        Options,
        Help,
        Quit
    }

    /// <summary>
    /// Tells a menu what to do after an option runs.
    /// </summary>
    internal enum TQMenuOptionAftermath
    {
        None,
        Close,
        DefaultClose,
        NoClose,
        RedrawParent
    }

    // A screen that a help page returns to, opening its help menu at the given item
    internal interface IHelpBacklink
    {
        void ShowHelpMenu(int selection);
    }

    /// <summary>
    /// PageIndex selects the help page this entry opens.
    /// </summary>
    internal class TQHelpMenuOption
    {
        public string Name;
        public int PageIndex;
    }

    internal struct TQHelpImage
    {
        public Point Dst;
        public Rectangle Src;
        public int BestiaryID;
    }

    /// <summary>
    /// Alignment and the two colours are plain ints.
    /// </summary>
    internal struct TQHelpText
    {
        public Point Dst;
        public int Alignment;
        public int Color;
        public int ShadowColor;
        public int BestiaryID;
        public string Text;
    }
}
