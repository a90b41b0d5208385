/*
 * Drives a game picker with two views: a main view holding a Select Game button and a label, and
 * an overlay list of game check boxes that act as a single-choice group. Select Game swaps in the
 * overlay and sends false through the static ToggleWindowButtons event. Done reads process names
 * from the checked box's Tag, shows that game's label, raises GamesSelected and swaps back. The
 * isUpdatingCheckBoxes flag lets code change many boxes at once without the Checked handler
 * re-entering. A request sub-panel inside the overlay posts a typed game name as JSON through one
 * shared HttpClient and raises RequestGameSubmitted when the post succeeds.
 */
using System; 
using System.Net.Http;
using System.Text.Json;
using System.Text; 
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace dravira.Controls
{
    public partial class GameModeContentControl : UserControl
    {
        /// <summary>
        /// Set to true while code changes many boxes at once, so CheckBox_Checked ignores the
        /// Checked events those changes raise; without it, SetSingleGameSelection would call itself
        /// again when it re-checks the chosen box.
        /// </summary>
        private bool isUpdatingCheckBoxes = false;
        /// <summary>
        /// Endpoint that receives the JSON game requests; only SubmitGameRequestButton_Click uses
        /// it.
        /// </summary>
        private const string GameRequestApiUrl = "https://dravira.example/request_game.php";
        /// <summary>
        /// Static, so every panel instance and every submission share one client and its
        /// connections instead of creating a client per click.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Carries the process names gathered by DoneButton_Click; a Tag split on commas adds
        /// several entries for one game, and the list may be empty. Static, so handlers attach to
        /// the type and hear every instance.
        /// </summary>
        public static event Action<List<string>> GamesSelected;
        /// <summary>
        /// Carries false when the overlay or the request panel is opened and true when the main
        /// view comes back.
        /// </summary>
        public static event Action<bool> ToggleWindowButtons;
        /// <summary>
        /// Raised with the trimmed game name, and only after the endpoint answers with a success
        /// status.
        /// </summary>
        public static event Action<string> RequestGameSubmitted;

        public GameModeContentControl()
        {
            // Must run before SetupCheckBoxEvents, because the named box fields stay null until
            // the XAML is loaded here.
            InitializeComponent();
            SetupCheckBoxEvents();
        }

        /// <summary>
        /// Attaches the same pair of handlers to every game box; a box left out here would still
        /// toggle but would not clear the others. The same 27 boxes are listed again in
        /// IsAnyGameSelected, SetSingleGameSelection, ShowMainMode, ClearSelections and
        /// DoneButton_Click, so a new game must be added to each of these lists.
        /// </summary>
        private void SetupCheckBoxEvents()
        {
            DeltaForceCheckBox.Checked += CheckBox_Checked;
            DeltaForceCheckBox.Unchecked += CheckBox_Unchecked;
            CSGOCheckBox.Checked += CheckBox_Checked;
            CSGOCheckBox.Unchecked += CheckBox_Unchecked;
            ValorantCheckBox.Checked += CheckBox_Checked;
            ValorantCheckBox.Unchecked += CheckBox_Unchecked;
            LeagueCheckBox.Checked += CheckBox_Checked;
            LeagueCheckBox.Unchecked += CheckBox_Unchecked;
            FortniteCheckBox.Checked += CheckBox_Checked;
            FortniteCheckBox.Unchecked += CheckBox_Unchecked;
            PUBGCheckBox.Checked += CheckBox_Checked;
            PUBGCheckBox.Unchecked += CheckBox_Unchecked;
            ApexCheckBox.Checked += CheckBox_Checked;
            ApexCheckBox.Unchecked += CheckBox_Unchecked;
            OverwatchCheckBox.Checked += CheckBox_Checked;
            OverwatchCheckBox.Unchecked += CheckBox_Unchecked;
            MinecraftCheckBox.Checked += CheckBox_Checked;
            MinecraftCheckBox.Unchecked += CheckBox_Unchecked;
            GTACheckBox.Checked += CheckBox_Checked;
            GTACheckBox.Unchecked += CheckBox_Unchecked;
            WarzoneCheckBox.Checked += CheckBox_Checked;
            WarzoneCheckBox.Unchecked += CheckBox_Unchecked;
            HuntCheckBox.Checked += CheckBox_Checked;
            HuntCheckBox.Unchecked += CheckBox_Unchecked;
            SeaOfThievesCheckBox.Checked += CheckBox_Checked;
            SeaOfThievesCheckBox.Unchecked += CheckBox_Unchecked;
            RustCheckBox.Checked += CheckBox_Checked;
            RustCheckBox.Unchecked += CheckBox_Unchecked;
            FC25CheckBox.Checked += CheckBox_Checked;
            FC25CheckBox.Unchecked += CheckBox_Unchecked;
            FC24CheckBox.Checked += CheckBox_Checked;
            FC24CheckBox.Unchecked += CheckBox_Unchecked;
            EFootballCheckBox.Checked += CheckBox_Checked;
            EFootballCheckBox.Unchecked += CheckBox_Unchecked;
            BF6CheckBox.Checked += CheckBox_Checked;
            BF6CheckBox.Unchecked += CheckBox_Unchecked;
            R6CheckBox.Checked += CheckBox_Checked;
            R6CheckBox.Unchecked += CheckBox_Unchecked;
            NewWorldCheckBox.Checked += CheckBox_Checked;
            NewWorldCheckBox.Unchecked += CheckBox_Unchecked;
            DRGCheckBox.Checked += CheckBox_Checked;
            DRGCheckBox.Unchecked += CheckBox_Unchecked;
            WoWCheckBox.Checked += CheckBox_Checked;
            WoWCheckBox.Unchecked += CheckBox_Unchecked;
            FC26CheckBox.Checked += CheckBox_Checked;
            FC26CheckBox.Unchecked += CheckBox_Unchecked;
            Dota2CheckBox.Checked += CheckBox_Checked;
            Dota2CheckBox.Unchecked += CheckBox_Unchecked;
            ARCRaidersCheckBox.Checked += CheckBox_Checked;
            ARCRaidersCheckBox.Unchecked += CheckBox_Unchecked;
            RaftCheckBox.Checked += CheckBox_Checked;
            RaftCheckBox.Unchecked += CheckBox_Unchecked;
            TheFinalsCheckBox.Checked += CheckBox_Checked;
            TheFinalsCheckBox.Unchecked += CheckBox_Unchecked;
        }

        /// <summary>
        /// Makes the boxes behave like radio buttons: any check made by the user is handed to
        /// SetSingleGameSelection.
        /// </summary>
        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checks that SetSingleGameSelection makes itself arrive here while the flag is set
            // and stop at this line, which ends the recursion.
            if (isUpdatingCheckBoxes) return;

            if (sender is CheckBox checkBox)
            {
                SetSingleGameSelection(checkBox);
            }
        }

        /// <summary>
        /// Unchecked events raised by the bulk clears in SetSingleGameSelection, ShowMainMode and
        /// ClearSelections land here and change nothing.
        /// </summary>
        private void CheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private bool IsAnyGameSelected()
        {
            // IsChecked is a nullable bool, so comparing it to true treats both false and the
            // indeterminate null as not selected.
            return DeltaForceCheckBox.IsChecked == true || 
                   CSGOCheckBox.IsChecked == true || 
                   ValorantCheckBox.IsChecked == true || 
                   LeagueCheckBox.IsChecked == true || 
                   FortniteCheckBox.IsChecked == true || 
                   PUBGCheckBox.IsChecked == true || 
                   ApexCheckBox.IsChecked == true || 
                   OverwatchCheckBox.IsChecked == true || 
                   MinecraftCheckBox.IsChecked == true || 
                   GTACheckBox.IsChecked == true || 
                   WarzoneCheckBox.IsChecked == true || 
                   HuntCheckBox.IsChecked == true || 
                   SeaOfThievesCheckBox.IsChecked == true || 
                   RustCheckBox.IsChecked == true || 
                   FC25CheckBox.IsChecked == true || 
                   FC24CheckBox.IsChecked == true || 
                   EFootballCheckBox.IsChecked == true || 
                   BF6CheckBox.IsChecked == true || 
                   R6CheckBox.IsChecked == true || 
                   NewWorldCheckBox.IsChecked == true || 
                   DRGCheckBox.IsChecked == true || 
                   WoWCheckBox.IsChecked == true || 
                   FC26CheckBox.IsChecked == true || 
                   Dota2CheckBox.IsChecked == true || 
                   ARCRaidersCheckBox.IsChecked == true ||
                   RaftCheckBox.IsChecked == true ||
                   TheFinalsCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Trace: the user checks Valorant, and its Checked event calls this method. The flag goes
        /// up and every box, Valorant included, is set to false; those Unchecked events do nothing.
        /// Valorant is then set to true, which raises Checked again, but CheckBox_Checked returns
        /// on the flag. The flag drops, and only Valorant stays checked.
        /// </summary>
        private void SetSingleGameSelection(CheckBox selectedCheckBox)
        {
            isUpdatingCheckBoxes = true;

            DeltaForceCheckBox.IsChecked = false;
            CSGOCheckBox.IsChecked = false;
            ValorantCheckBox.IsChecked = false;
            LeagueCheckBox.IsChecked = false;
            FortniteCheckBox.IsChecked = false;
            PUBGCheckBox.IsChecked = false;
            ApexCheckBox.IsChecked = false;
            OverwatchCheckBox.IsChecked = false;
            MinecraftCheckBox.IsChecked = false;
            GTACheckBox.IsChecked = false;
            WarzoneCheckBox.IsChecked = false;
            HuntCheckBox.IsChecked = false;
            SeaOfThievesCheckBox.IsChecked = false;
            RustCheckBox.IsChecked = false;
            FC25CheckBox.IsChecked = false;
            FC24CheckBox.IsChecked = false;
            EFootballCheckBox.IsChecked = false;
            BF6CheckBox.IsChecked = false;
            R6CheckBox.IsChecked = false;
            NewWorldCheckBox.IsChecked = false;
            DRGCheckBox.IsChecked = false;
            WoWCheckBox.IsChecked = false;
            FC26CheckBox.IsChecked = false;
            Dota2CheckBox.IsChecked = false;
            ARCRaidersCheckBox.IsChecked = false;
            RaftCheckBox.IsChecked = false;
            TheFinalsCheckBox.IsChecked = false;

            // Needed because the clearing pass above also unchecked the chosen box.
            selectedCheckBox.IsChecked = true;

            // Lowered only after the final re-check, so that the Checked event from that line is
            // still ignored.
            isUpdatingCheckBoxes = false;
        }

        /// <summary>
        /// Returns to the main view and unchecks every box without raising the flag. This causes no
        /// re-entry, because setting a box to false raises only Unchecked. It leaves
        /// SelectedGamesText as it was and, like BackButton_Click and DoneButton_Click, raises
        /// ToggleWindowButtons with true.
        /// </summary>
        private void ShowMainMode()
        {
            MainPanel.Visibility = System.Windows.Visibility.Visible;
            GameSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
            SelectedGamesBorder.Visibility = System.Windows.Visibility.Visible;
            
            DeltaForceCheckBox.IsChecked = false;
            CSGOCheckBox.IsChecked = false;
            ValorantCheckBox.IsChecked = false;
            LeagueCheckBox.IsChecked = false;
            FortniteCheckBox.IsChecked = false;
            PUBGCheckBox.IsChecked = false;
            ApexCheckBox.IsChecked = false;
            OverwatchCheckBox.IsChecked = false;
            MinecraftCheckBox.IsChecked = false;
            GTACheckBox.IsChecked = false;
            WarzoneCheckBox.IsChecked = false;
            HuntCheckBox.IsChecked = false;
            SeaOfThievesCheckBox.IsChecked = false;
            RustCheckBox.IsChecked = false;
            FC25CheckBox.IsChecked = false;
            FC24CheckBox.IsChecked = false;
            EFootballCheckBox.IsChecked = false;
            BF6CheckBox.IsChecked = false;
            R6CheckBox.IsChecked = false;
            NewWorldCheckBox.IsChecked = false;
            DRGCheckBox.IsChecked = false;
            WoWCheckBox.IsChecked = false;
            FC26CheckBox.IsChecked = false;
            Dota2CheckBox.IsChecked = false;
            ARCRaidersCheckBox.IsChecked = false;
            RaftCheckBox.IsChecked = false;
            TheFinalsCheckBox.IsChecked = false;
            ToggleWindowButtons?.Invoke(true);
        }

        /// <summary>
        /// Public way to force the main view; pending check marks are dropped along with the
        /// overlay.
        /// </summary>
        public void ResetToMainMode()
        {
            ShowMainMode();
        }

        /// <summary>
        /// Unchecks every box and resets the label to its default, without changing which view is
        /// visible and without raising GamesSelected. Any exception is swallowed, so the caller
        /// gets no signal of failure.
        /// </summary>
        public void ClearSelections()
        {
            try
            {
                // Raised here for symmetry with SetSingleGameSelection; the assignments below only
                // uncheck, so they would not reach the selection logic anyway.
                isUpdatingCheckBoxes = true;
                DeltaForceCheckBox.IsChecked = false;
                CSGOCheckBox.IsChecked = false;
                ValorantCheckBox.IsChecked = false;
                LeagueCheckBox.IsChecked = false;
                FortniteCheckBox.IsChecked = false;
                PUBGCheckBox.IsChecked = false;
                ApexCheckBox.IsChecked = false;
                OverwatchCheckBox.IsChecked = false;
                MinecraftCheckBox.IsChecked = false;
                GTACheckBox.IsChecked = false;
                WarzoneCheckBox.IsChecked = false;
                HuntCheckBox.IsChecked = false;
                SeaOfThievesCheckBox.IsChecked = false;
                RustCheckBox.IsChecked = false;
                FC25CheckBox.IsChecked = false;
                FC24CheckBox.IsChecked = false;
                EFootballCheckBox.IsChecked = false;
                BF6CheckBox.IsChecked = false;
                R6CheckBox.IsChecked = false;
                NewWorldCheckBox.IsChecked = false;
                DRGCheckBox.IsChecked = false;
                WoWCheckBox.IsChecked = false;
                FC26CheckBox.IsChecked = false;
                Dota2CheckBox.IsChecked = false;
                ARCRaidersCheckBox.IsChecked = false;
                RaftCheckBox.IsChecked = false;
                TheFinalsCheckBox.IsChecked = false;
                isUpdatingCheckBoxes = false;

                if (SelectedGamesText != null)
                {
                    SelectedGamesText.Text = "No game selected";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The overlay ScrollViewer spans both grid rows, so hiding the label border and the main
        /// panel leaves the game list as the only visible content.
        /// </summary>
        private void SelectGameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                MainPanel.Visibility = System.Windows.Visibility.Collapsed;
                GameSelectionPanel.Visibility = System.Windows.Visibility.Visible;
                SelectedGamesBorder.Visibility = System.Windows.Visibility.Collapsed;
                // Raised last, so listeners hear false only after the views have swapped.
                ToggleWindowButtons?.Invoke(false);
            }
            catch (System.Exception)
            {
                // If any step throws, including a handler of ToggleWindowButtons, the main view is
                // restored and true is sent, so listeners see the window buttons turned back on.
                MainPanel.Visibility = System.Windows.Visibility.Visible;
                GameSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                SelectedGamesBorder.Visibility = System.Windows.Visibility.Visible;
                ToggleWindowButtons?.Invoke(true);
            }
        }

        /// <summary>
        /// Leaves the overlay without reporting anything: the checked box stays checked and
        /// GamesSelected is not raised, so the label still shows the game last confirmed with Done.
        /// </summary>
        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                MainPanel.Visibility = System.Windows.Visibility.Visible;
                GameSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                SelectedGamesBorder.Visibility = System.Windows.Visibility.Visible;
                ToggleWindowButtons?.Invoke(true);
            }
            catch (System.Exception)
            {
                MainPanel.Visibility = System.Windows.Visibility.Visible;
                GameSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                SelectedGamesBorder.Visibility = System.Windows.Visibility.Visible;
                ToggleWindowButtons?.Invoke(true);
            }
        }

        /// <summary>
        /// Builds two parallel lists. selectedGames holds process names, one or several per game,
        /// and displayNames holds one label for each game whose Tag was read. Boxes are tested in a
        /// fixed order, and the single-choice rule normally leaves at most one checked. The boxes
        /// stay checked afterwards, so reopening the overlay shows the last pick.
        /// </summary>
        private void DoneButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            List<string> selectedGames = new List<string>();
            List<string> displayNames = new List<string>();

            if (DeltaForceCheckBox.IsChecked == true)
            {
                // The process name comes from the box's Tag. When the Tag is null, the game is
                // skipped entirely and adds neither a name nor a label.
                string processName = DeltaForceCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    // The label is a literal copied from the XAML Content, so renaming a game
                    // means changing both places.
                    displayNames.Add("DeltaForce");
                }
            }

            if (CSGOCheckBox.IsChecked == true)
            {
                string processName = CSGOCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("CSGO");
                }
            }

            if (ValorantCheckBox.IsChecked == true)
            {
                string processName = ValorantCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Valorant");
                }
            }

            if (LeagueCheckBox.IsChecked == true)
            {
                string processName = LeagueCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("League of Legends");
                }
            }

            if (FortniteCheckBox.IsChecked == true)
            {
                string processName = FortniteCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Fortnite");
                }
            }

            if (PUBGCheckBox.IsChecked == true)
            {
                string processName = PUBGCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("PUBG");
                }
            }

            if (ApexCheckBox.IsChecked == true)
            {
                string processName = ApexCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Apex Legends");
                }
            }

            if (OverwatchCheckBox.IsChecked == true)
            {
                string processName = OverwatchCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Overwatch");
                }
            }

            if (MinecraftCheckBox.IsChecked == true)
            {
                string processName = MinecraftCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Minecraft");
                }
            }

            if (GTACheckBox.IsChecked == true)
            {
                string processName = GTACheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("GTA V");
                }
            }

            if (WarzoneCheckBox.IsChecked == true)
            {
                string processName = WarzoneCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Warzone");
                }
            }

            // Hunt: Showdown — support comma-separated multiple process names
            if (HuntCheckBox.IsChecked == true)
            {
                string rawTag = HuntCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    // Example: Tag "a.exe, ,b.exe" splits into "a.exe", " " and "b.exe". Trim
                    // turns the middle part into "", which the Where filter drops, leaving a.exe
                    // and b.exe.
                    var parts = rawTag.Split(new[] {','}, System.StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    // Added whenever the Tag is non-null, even if every part was dropped (for
                    // instance a Tag of ",,"), so a label can show with no process names sent.
                    displayNames.Add("Hunt: Showdown");
                }
            }

            // Sea of Thieves — support comma-separated multiple process names if needed
            if (SeaOfThievesCheckBox.IsChecked == true)
            {
                string rawTag = SeaOfThievesCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, System.StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("Sea of Thieves");
                }
            }

            // Rust — support comma-separated multiple process names
            if (RustCheckBox.IsChecked == true)
            {
                string rawTag = RustCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("Rust");
                }
            }

            // EA SPORTS FC 25
            if (FC25CheckBox.IsChecked == true)
            {
                // Single-name branches like this one add the whole Tag unsplit, so a comma in such
                // a Tag reaches listeners as part of one string.
                string processName = FC25CheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("EA SPORTS FC 25");
                }
            }

            // EA SPORTS FC 24
            if (FC24CheckBox.IsChecked == true)
            {
                string processName = FC24CheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("EA SPORTS FC 24");
                }
            }

            // eFootball
            if (EFootballCheckBox.IsChecked == true)
            {
                string processName = EFootballCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("eFootball");
                }
            }

            // Battlefield 6 (multi process tags)
            if (BF6CheckBox.IsChecked == true)
            {
                string rawTag = BF6CheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    // Same split, trim and filter pattern as Hunt: Showdown above, and the same
                    // rule that the label is added once the Tag is non-null.
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("BattleField 6 (RedSec)");
                }
            }

            // Rainbow Six Siege
            if (R6CheckBox.IsChecked == true)
            {
                string processName = R6CheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("Rainbow Six Siege");
                }
            }

            // New World
            if (NewWorldCheckBox.IsChecked == true)
            {
                string processName = NewWorldCheckBox.Tag?.ToString();
                if (processName != null)
                {
                    selectedGames.Add(processName);
                    displayNames.Add("New World");
                }
            }

            // Deep Rock Galactic (multi process tags)
            if (DRGCheckBox.IsChecked == true)
            {
                string rawTag = DRGCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("Deep Rock Galactic");
                }
            }

            // World of Warcraft (multi process tags)
            if (WoWCheckBox.IsChecked == true)
            {
                string rawTag = WoWCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("World of Warcraft");
                }
            }

            // EA SPORTS FC 26 (multi process tags)
            if (FC26CheckBox.IsChecked == true)
            {
                string rawTag = FC26CheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("EA SPORTS FC 26");
                }
            }

            // Dota 2 (fixed process name)
            if (Dota2CheckBox.IsChecked == true)
            {
                // Ignores the Tag and always adds this fixed name, so Dota 2 is the only game
                // reported whenever its box is checked.
                selectedGames.Add("dota2.exe"); 
                displayNames.Add("Dota 2");
            }

            // ARC Raiders (multi process tags)
            if (ARCRaidersCheckBox.IsChecked == true)
            {
                string rawTag = ARCRaidersCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("ARC Raiders");
                }
            }

            // Raft (multi process tags)
            if (RaftCheckBox.IsChecked == true)
            {
                string rawTag = RaftCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("Raft");
                }
            }

            // The Finals (multi process tags)
            if (TheFinalsCheckBox.IsChecked == true)
            {
                string rawTag = TheFinalsCheckBox.Tag?.ToString();
                if (rawTag != null)
                {
                    var parts = rawTag.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(p => p.Trim())
                                      .Where(p => !string.IsNullOrWhiteSpace(p));
                    foreach (var p in parts)
                    {
                        selectedGames.Add(p);
                    }
                    displayNames.Add("The Finals");
                }
            }

            // Only the first label is shown. Because boxes are tested in the order above, if two
            // were ever checked, the earlier one supplies the label while process names from both
            // are sent.
            if (displayNames.Count > 0)
            {
                SelectedGamesText.Text = displayNames[0];
            }
            else
            {
                // Done with nothing checked lands here and then still raises GamesSelected with an
                // empty list.
                SelectedGamesText.Text = "No game selected";
            }

            // Raised before the views swap back, so listeners run while the overlay is still
            // visible.
            GamesSelected?.Invoke(selectedGames);

            // Return to main mode
            MainPanel.Visibility = System.Windows.Visibility.Visible;
            // Same view swap as BackButton_Click, followed by re-enabling the window buttons.
            GameSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
            SelectedGamesBorder.Visibility = System.Windows.Visibility.Visible;
            ToggleWindowButtons?.Invoke(true);
        }

        /// <summary>
        /// Opens the request sub-panel, which sits inside the overlay, so it can only be reached
        /// while the game list is showing.
        /// </summary>
        private void RequestGameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // FindName looks the element up by name in this control's XAML namescope; a
                // renamed element gives null, and the step is skipped without an error.
                var requestPanel = this.FindName("RequestGamePanel") as System.Windows.FrameworkElement;
                var requestBox = this.FindName("RequestGameNameTextBox") as System.Windows.Controls.TextBox;
                if (requestPanel != null)
                {
                    requestPanel.Visibility = System.Windows.Visibility.Visible;
                    if (requestBox != null)
                    {
                        requestBox.Text = string.Empty; // clear any previous text
                    }
                    // Keeps the window buttons disabled while a name is typed, matching the state
                    // SelectGameButton_Click already set.
                    ToggleWindowButtons?.Invoke(false);
                    // Focus followed by SelectAll lets typing go straight into the box.
                    requestBox?.Focus();
                    requestBox?.SelectAll();
                }
            }
            catch { /* ignore */ }
        }

        private void CancelGameRequestButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Hide the panel; re-enable window buttons unless the selection panel is showing
            var requestPanel = this.FindName("RequestGamePanel") as System.Windows.FrameworkElement;
            if (requestPanel != null)
            {
                requestPanel.Visibility = System.Windows.Visibility.Collapsed;
                // Sends true only when the overlay is not visible. Example: the panel was opened
                // from the overlay, so GameSelectionPanel is Visible and false is sent; the
                // buttons stay off until Done or Back turns them on.
                ToggleWindowButtons?.Invoke(GameSelectionPanel == null || GameSelectionPanel.Visibility != System.Windows.Visibility.Visible);
            }
        }

        /// <summary>
        /// An async void event handler, so an exception escaping it would reach the dispatcher; the
        /// nested try blocks catch it first. After each await, WPF's synchronization context
        /// resumes the method on the UI thread, so the code can touch controls directly.
        /// </summary>
        private async void SubmitGameRequestButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var nameTb = this.FindName("RequestGameNameTextBox") as System.Windows.Controls.TextBox;
            string name = nameTb?.Text?.Trim() ?? string.Empty;
            // The first item of the tuple from ConfigManager.LoadCredentials, or an empty string,
            // is sent as the email field. It is read before the name check, so the load runs even
            // when validation then fails.
            string email = ConfigManager.LoadCredentials().Item1 ?? string.Empty;
            // Because of the Trim above, whitespace-only input counts as empty, and the method
            // returns before any network call.
            if (string.IsNullOrWhiteSpace(name))
            {
                System.Windows.MessageBox.Show("Please enter the game name.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            try
            {
                // Property names of the anonymous type are serialized as written. A name of Raft
                // gives {"game_name":"Raft","email":"..."}.
                string json = JsonSerializer.Serialize(new { game_name = name, email = email });
                // The using declaration disposes the request content when the method exits, on
                // every return path.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage resp;
                try
                {
                    // This inner try handles only failures to send or to get a response, such as
                    // an unreachable host or a timeout, and gives them their own message. A
                    // non-success status code does not throw and is handled below.
                    resp = await http.PostAsync(GameRequestApiUrl, content);
                }
                catch (Exception exNet)
                {
                    System.Windows.MessageBox.Show("Network error: " + exNet.Message, "Request", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                // Read for both outcomes, but only the failure branch shows it; an exception while
                // reading goes to the outer catch.
                string respText = await resp.Content.ReadAsStringAsync();
                // IsSuccessStatusCode is true for status codes 200 through 299.
                if (resp.IsSuccessStatusCode)
                {
                    // Notify parent
                    RequestGameSubmitted?.Invoke(name);

                    // Stay in request panel: show inline success message & clear text.
                    var statusText = this.FindName("RequestGameStatusText") as System.Windows.Controls.TextBlock;
                    if (statusText != null)
                    {
                        // Shown inline instead of in a message box, so the panel stays open for
                        // another request.
                        statusText.Text = "Your request will be added within 24 hours.";
                        statusText.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (nameTb != null)
                    {
                        nameTb.Text = string.Empty; // allow follow-up requests without leaving panel
                    }
                    // Returns the caret to the cleared box so the next name can be typed at once.
                    nameTb?.Focus();

                    // Auto-hide the status text after 3s
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
                    // One-shot timer: the first tick hides the status text and stops the timer, so
                    // it fires once. DispatcherTimer ticks on the UI thread, so the lambda can
                    // change Visibility.
                    timer.Tick += (s2, e2) => { if (statusText != null) statusText.Visibility = System.Windows.Visibility.Collapsed; timer.Stop(); };
                    timer.Start();
                }
                else
                {
                    // Shows the status enum name and the raw response body. The panel stays open
                    // with the typed name intact, so the user can try again.
                    System.Windows.MessageBox.Show($"Submit failed: {resp.StatusCode}\n{respText}", "Request", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception exOuter)
            {
                // Catches anything outside the network call, such as a failure while reading the
                // response body, so the async void handler never lets an exception escape.
                System.Windows.MessageBox.Show("Unexpected error: " + exOuter.Message, "Request", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps Enter to Submit and Escape to Cancel by calling the button handlers directly with a
        /// fresh RoutedEventArgs.
        /// </summary>
        private void RequestGameNameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Trigger same logic as clicking Submit button
                SubmitGameRequestButton_Click(sender, new System.Windows.RoutedEventArgs());
                // Set as soon as the submit handler reaches its first await, which is before the
                // request finishes.
                e.Handled = true; // prevent system beep / further processing
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Allow closing panel with Esc
                CancelGameRequestButton_Click(sender, new System.Windows.RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
