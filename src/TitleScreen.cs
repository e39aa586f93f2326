/*
 * Shows the title picture and runs its menus, each a TQMenuPopup put in NewScreen with this screen
 * as parent: the main menu and the tutorial and help submenus, which are rebuilt each time they
 * open. The last item of a submenu rebuilds the main menu with the cursor on the item that opened
 * it: 2 for Tutorial, 3 for Help. A help page gets this screen and its menu index, so through
 * IHelpBacklink it can reopen the help menu on the same item.
 */
using System.Collections.Generic;

namespace renbezo
{
    // The title picture with its menu: new game, continue, tutorials, help and quit
    class TQTitleScreen : TQScreen, IHelpBacklink
    {
        /// <summary>
        /// Tutorials are numbered 1 to 3, both in the text keys TITLE_TUTORIAL_1 to _3 and in the
        /// index given to TQGameScreen.
        /// </summary>
        private const int TUTORIAL_COUNT = 3;

        private static readonly TQBmp _Image = new TQBmp("title");

        /// <summary>
        /// A tutorialSelection of 0 or more opens the tutorial menu on that item. A negative one
        /// opens the main menu.
        /// </summary>
        public TQTitleScreen(int tutorialSelection)
        {
            Canvas.CloneFrom(_Image);

            if (tutorialSelection >= 0)
                ShowTutorialMenu(tutorialSelection);
            else
                MakeTitleMenu();
        }

        private void MakeTitleMenu(int selection = 0)
        {
            // The order of this list sets the selection numbers that the submenus come back with.
            // Continue is enabled only while a save file exists.
            List<TQMenuOption> options = new List<TQMenuOption>()
            {
                new TQMenuOption(Texts["TITLE_NEW_GAME"], () => NewScreen = new TQSplashScreen(false), TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["TITLE_CONTINUE"], () => NewScreen = new TQGameScreen(true), () => TQGameData.HasSaveFile, TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["TITLE_TUTORIAL"], () => ShowTutorialMenu(), TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["TITLE_HELP"], () => ShowHelpMenu(), TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["TITLE_QUIT"], () => TerminateGame = true, TQMenuOptionAftermath.Close)
            };

            NewScreen = new TQMenuPopup(this, options, selection);
        }

        private void ShowTutorialMenu(int selection = 0)
        {
            List<TQMenuOption> options = new List<TQMenuOption>();

            for (int i = 1; i <= TUTORIAL_COUNT; i++)
            {
                // Each option needs its own copy, because a lambda that captured i would see 4,
                // the value i has after the loop.
                int tutorialIndex = i;
                options.Add(new TQMenuOption(Texts["TITLE_TUTORIAL_" + i], () => NewScreen = new TQGameScreen(false, tutorialIndex), TQMenuOptionAftermath.Close));
            }

            options.Add(new TQMenuOption(Texts["TITLE_EXIT_TUTORIAL"], () => MakeTitleMenu(2), TQMenuOptionAftermath.DefaultClose));
            NewScreen = new TQMenuPopup(this, options, selection);
        }

        public void ShowHelpMenu(int selection = 0)
        {
            List<TQMenuOption> options = new List<TQMenuOption>();

            for (var i = 0; i < TQHelpPages.MenuPages.Count; i++)
            {
                TQHelpMenuOption entry = TQHelpPages.MenuPages[i];
                // Copied for the same reason as tutorialIndex. entry is already declared anew on
                // each pass.
                int localI = i;
                options.Add(new TQMenuOption(entry.Name, () => NewScreen = new TQHelpScreen(entry.PageIndex, this, localI), TQMenuOptionAftermath.Close));
            }

            options.Add(new TQMenuOption(Texts["TITLE_EXIT_HELP"], () => MakeTitleMenu(3), TQMenuOptionAftermath.DefaultClose));
            NewScreen = new TQMenuPopup(this, options, selection);
        }

        protected override void DoUpdate()
        {
            // the title is only ever updated with no menu open, as when the main menu was cancelled
            MakeTitleMenu();
        }

        protected override void DoRender()
        {
            Canvas.CloneFrom(_Image);
        }
    }
}
