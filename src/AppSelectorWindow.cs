/*
 * Builds a code-only WPF dialog for choosing which programs the app-selection mode covers. The
 * constructor lays out the window, then fills _rows from running processes, App Paths registry
 * keys, the given disk paths and earlier selections, in that order. Later sources only add new
 * names or move existing rows out of the system group. Rows are created detached and placed into
 * _listPanel once, sorted; a program picked from disk later is inserted at the top. Filters and
 * search only toggle visibility, so hidden rows keep their check state, are counted and are saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace MyVpnWindows
{
    /// <summary>
    /// Dialog for the "only selected apps" mode: one check-box row per exe name, gathered from
    /// running processes, the registry's App Paths, exe files added from disk and earlier
    /// selections. Save gives SelectedExeNames and CustomAppPaths; texts are the sel_* keys.
    /// </summary>
    public sealed class AppSelectorWindow : Window
    {
        /// <summary>
        /// Its subkeys are named after exe files; only those names are read, never their values.
        /// </summary>
        private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";

        /// <summary>
        /// The brushes are static, so all rows and all dialog instances share them.
        /// </summary>
        private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        private static readonly Brush PanelBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        private static readonly Brush SecondaryBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
        private static readonly Brush SecondaryBorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        private static readonly Brush PrimaryBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly Brush PrimaryBorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
        private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113));

        /// <summary>One list row; ExeName is unique, compared ignoring case.</summary>
        private sealed class AppRow
        {
            /// <summary>
            /// Key in _rows and the text shown next to the check box.
            /// </summary>
            public string ExeName = "";
            /// <summary>
            /// True for a running process with no main window; such rows are hidden under the
            /// Programs filter. It is cleared when any source shows the name as a real program.
            /// </summary>
            public bool IsSystem;
            /// <summary>
            /// Box, StateText and View are assigned by AddRow right after construction, hence the
            /// null-forgiving initializers.
            /// </summary>
            public CheckBox Box = null!;
            public TextBlock StateText = null!;
            /// <summary>
            /// The view carries the row in its Tag, which Save uses to map panel children back to
            /// rows.
            /// </summary>
            public Grid View = null!;
        }

        /// <summary>
        /// Holds every row by exe name. AddRow assigns by key, so callers check ContainsKey first
        /// to keep one row per name.
        /// </summary>
        private readonly Dictionary<string, AppRow> _rows = new Dictionary<string, AppRow>(StringComparer.OrdinalIgnoreCase);
        // Full paths added from disk (given in or picked now), without duplicates.
        private readonly List<string> _customPaths = new List<string>();
        /// <summary>
        /// Holds row views in display order; a row is in _rows before its view is added here.
        /// </summary>
        private readonly StackPanel _listPanel = new StackPanel();
        private readonly TextBox _searchBox;
        private readonly TextBlock _countText;
        private readonly Button _programsButton;
        private readonly Button _allButton;
        /// <summary>
        /// False shows only non-system rows. It is set only through SetShowAll, which keeps the
        /// button styles in step.
        /// </summary>
        private bool _showAll;

        /// <summary>
        /// Both results keep their empty defaults unless Save runs; callers read them after a true
        /// dialog result.
        /// </summary>
        public List<string> SelectedExeNames { get; private set; } = new List<string>();
        public List<string> CustomAppPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Either argument may be null and is then treated as empty.
        /// </summary>
        public AppSelectorWindow(List<string> selectedApps, List<string> customAppPaths)
        {
            Title = LocalizationManager.T("sel_title");
            Width = 560;
            Height = 620;
            MinWidth = 420;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            Foreground = TextBrush;
            FlowDirection = LocalizationManager.GetFlowDirection(LocalizationManager.CurrentLanguage);

            // Earlier selections are matched by exe file name, ignoring case.
            HashSet<string> previous = new HashSet<string>(
                (selectedApps ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(ToExeName).Where(n => n != ".exe"),
                StringComparer.OrdinalIgnoreCase);

            Grid root = new Grid { Margin = new Thickness(16) };
            // Seven rows are sized to their content except row 5, the app list, which takes the
            // remaining height so it alone scrolls when the window is resized.
            for (int i = 0; i < 7; i++)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = i == 5 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            }

            AddToGrid(root, 0, new TextBlock
            {
                Text = LocalizationManager.T("sel_title"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            AddToGrid(root, 1, new TextBlock
            {
                Text = LocalizationManager.T("sel_hint"),
                Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Filter buttons on the left, "+ Add .exe" on the right.
            Grid toolbar = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel filters = new StackPanel { Orientation = Orientation.Horizontal };
            // Both filter buttons start in the secondary style; SetShowAll at the end of
            // construction marks the active one.
            _programsButton = MakeButton(LocalizationManager.T("sel_programs"), false);
            _allButton = MakeButton(LocalizationManager.T("sel_all"), false);
            _programsButton.Click += (s, e) => SetShowAll(false);
            _allButton.Click += (s, e) => SetShowAll(true);
            filters.Children.Add(_programsButton);
            filters.Children.Add(_allButton);
            toolbar.Children.Add(filters);
            Button addButton = MakeButton(LocalizationManager.T("sel_add_exe"), false);
            addButton.Margin = new Thickness(0);
            addButton.Click += (s, e) => AddExeFromDisk();
            Grid.SetColumn(addButton, 1);
            toolbar.Children.Add(addButton);
            AddToGrid(root, 2, toolbar);

            Grid searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("sel_search"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            _searchBox = new TextBox
            {
                Background = PanelBrush,
                Foreground = TextBrush,
                BorderBrush = SecondaryBorderBrush,
                CaretBrush = TextBrush,
                Padding = new Thickness(4, 3, 4, 3)
            };
            // Filtering runs on every keystroke. It only flips visibility, so typing never loses
            // check states.
            _searchBox.TextChanged += (s, e) => ApplyFilter();
            Grid.SetColumn(_searchBox, 1);
            searchRow.Children.Add(_searchBox);
            AddToGrid(root, 3, searchRow);

            // Stays collapsed unless a source fails to load after the layout is built.
            TextBlock errorText = new TextBlock
            {
                Text = LocalizationManager.T("sel_load_error"),
                Foreground = ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            AddToGrid(root, 4, errorText);

            AddToGrid(root, 5, new Border
            {
                Background = PanelBrush,
                BorderBrush = SecondaryBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = _listPanel
                }
            });

            // Bottom line: counter on the left, Clear / Cancel / Save on the right.
            Grid bottom = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _countText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = MutedBrush };
            bottom.Children.Add(_countText);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Button clearButton = MakeButton(LocalizationManager.T("sel_clear"), false);
            Button cancelButton = MakeButton(LocalizationManager.T("sel_cancel"), false);
            Button saveButton = MakeButton(LocalizationManager.T("sel_save"), true);
            // The last button drops the 8-pixel right margin that MakeButton gives every button.
            saveButton.Margin = new Thickness(0);
            // IsCancel makes Esc close the dialog with DialogResult false.
            cancelButton.IsCancel = true;
            clearButton.Click += (s, e) => ClearAll();
            // Setting DialogResult closes a window shown with ShowDialog, leaving the result
            // properties untouched.
            cancelButton.Click += (s, e) => { DialogResult = false; };
            saveButton.Click += (s, e) => Save();
            buttons.Children.Add(clearButton);
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(saveButton);
            Grid.SetColumn(buttons, 1);
            bottom.Children.Add(buttons);
            AddToGrid(root, 6, bottom);

            Content = root;

            // Non-short-circuit |, so the registry is read even when the process list failed.
            bool loadFailed = !LoadRunningProcesses() | !LoadAppPaths();
            // Shown when either source failed; rows read from the other source are still listed.
            errorText.Visibility = loadFailed ? Visibility.Visible : Visibility.Collapsed;
            // Disk paths are added after both loaders so AddCustomPath can move an existing system
            // row into the Programs group.
            foreach (string path in customAppPaths ?? new List<string>())
            {
                AddCustomPath(path);
            }
            // Earlier selections that no source holds still get a row, so they survive a save.
            foreach (string name in previous)
            {
                if (!_rows.ContainsKey(name))
                {
                    // Such rows are never marked system, so they stay visible under the Programs
                    // filter.
                    AddRow(name, LocalizationManager.T("sel_prev_selected"), false);
                }
            }
            foreach (AppRow row in _rows.Values)
            {
                // Assigning IsChecked raises Checked, which updates the counter per row. The final
                // UpdateCount also covers the case where nothing ends up checked.
                row.Box.IsChecked = previous.Contains(row.ExeName);
            }

            // Checked rows first, then ordinary programs, then system processes, each by name.
            foreach (AppRow row in _rows.Values
                .OrderByDescending(r => r.Box.IsChecked == true)
                .ThenBy(r => r.IsSystem)
                .ThenBy(r => r.ExeName, StringComparer.OrdinalIgnoreCase))
            {
                // For example, a checked system row a.exe, an unchecked program b.exe and an
                // unchecked system row c.exe are listed a, b, c. The order is set once here, and
                // checking a row later does not move it.
                _listPanel.Children.Add(row.View);
            }
            // Starts in Programs mode; this also styles the filter buttons and applies the
            // still-empty search.
            SetShowAll(false);
            UpdateCount();
        }

        /// <summary>Running processes; false if the process list could not be read.</summary>
        private bool LoadRunningProcesses()
        {
            try
            {
                // If GetProcesses itself fails, the outer catch returns false. A failure on a
                // single process is caught inside the loop and only that process is skipped.
                foreach (Process process in Process.GetProcesses())
                {
                    // Each Process object is disposed after use, including skipped ones.
                    using (process)
                    {
                        try
                        {
                            // ProcessName has no extension, so ".exe" is added to match App Paths
                            // names and stored selections. Several instances of one program share
                            // a single row.
                            string name = process.ProcessName + ".exe";
                            // Reading MainWindowHandle can throw for a process that has exited or
                            // denies access; the inner catch handles that.
                            bool hasWindow = process.MainWindowHandle != IntPtr.Zero;
                            if (_rows.TryGetValue(name, out AppRow existing))
                            {
                                // One windowed instance makes the whole name an active program.
                                if (hasWindow && existing.IsSystem)
                                {
                                    existing.IsSystem = false;
                                    existing.StateText.Text = LocalizationManager.T("sel_active");
                                }
                            }
                            else
                            {
                                // A windowless process is marked system and hidden under Programs.
                                // The first instance seen decides, unless a later instance with a
                                // window promotes the row.
                                AddRow(name, LocalizationManager.T(hasWindow ? "sel_active" : "sel_sys"), !hasWindow);
                            }
                        }
                        catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                        {
                            // The process exited or denied access while being read; skip it.
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Programs under App Paths in HKLM and HKCU; false if the registry could not be read.</summary>
        private bool LoadAppPaths()
        {
            try
            {
                // Reads four places: each hive in both views. A name found in several places gets
                // only the first row, and a name already listed from a running process keeps that
                // process's label.
                foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    // Both views, so 32-bit and 64-bit registrations are listed alike.
                    foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = baseKey.OpenSubKey(AppPathsKey))
                        {
                            // A missing App Paths key in one hive or view is skipped and is not an
                            // error.
                            if (key == null)
                            {
                                continue;
                            }
                            foreach (string name in key.GetSubKeyNames())
                            {
                                // Subkey names that do not end in .exe are ignored.
                                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !_rows.ContainsKey(name))
                                {
                                    AddRow(name, LocalizationManager.T("sel_installed"), false);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // An exception stops the remaining hives and views, but rows added before it stay
                // in the list.
                return false;
            }
        }

        /// <summary>
        /// Keeps a full path from disk and makes sure its exe has a row; returns that row, or null
        /// for a path without a file name.
        /// </summary>
        private AppRow AddCustomPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            string fullPath = path.Trim();
            // ToExeName gives ".exe" for an empty file name, as with "C:\Tools\".
            string name = ToExeName(fullPath);
            if (name == ".exe")
            {
                // A folder path without a file name names no program.
                return null;
            }
            // Each path is kept once, ignoring case, in the order it was first added.
            if (!_customPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
            {
                _customPaths.Add(fullPath);
            }
            // An existing row is reused, so picking the same exe twice, or one that is already
            // running, never creates a second row.
            if (_rows.TryGetValue(name, out AppRow row))
            {
                // A program that has a path on disk stays visible under the Programs filter.
                if (row.IsSystem)
                {
                    row.IsSystem = false;
                    row.StateText.Text = LocalizationManager.T("sel_active");
                }
                return row;
            }
            // A new row is labeled by whether the file exists now; the path is kept in
            // _customPaths either way.
            string state = LocalizationManager.T(SafeFileExists(fullPath) ? "sel_installed" : "sel_notfound");
            // The new row is not yet in _listPanel. The constructor adds all rows when it sorts,
            // and AddExeFromDisk inserts its own.
            return AddRow(name, state, false);
        }

        private AppRow AddRow(string exeName, string state, bool isSystem)
        {
            AppRow row = new AppRow { ExeName = exeName, IsSystem = isSystem };
            row.Box = new CheckBox
            {
                Content = exeName,
                Foreground = TextBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Every change of check state refreshes the counter, including changes made by
            // ClearAll, by the constructor and by AddExeFromDisk.
            row.Box.Checked += (s, e) => UpdateCount();
            row.Box.Unchecked += (s, e) => UpdateCount();
            row.StateText = new TextBlock
            {
                Text = state,
                Foreground = MutedBrush,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // Tag links the view back to its row for Save.
            row.View = new Grid { Margin = new Thickness(0, 3, 0, 3), Tag = row };
            row.View.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.View.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.View.Children.Add(row.Box);
            Grid.SetColumn(row.StateText, 1);
            row.View.Children.Add(row.StateText);
            _rows[exeName] = row;
            return row;
        }

        private void AddExeFromDisk()
        {
            // CheckFileExists makes the dialog accept only existing files, so a row added from
            // here normally gets the installed label.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = LocalizationManager.T("sel_dialog_title"),
                Filter = LocalizationManager.T("sel_dialog_filter"),
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            // Must be computed before AddCustomPath, which adds the name to _rows. It decides
            // whether the view still has to be put into the panel or is already there.
            bool isNew = !_rows.ContainsKey(ToExeName(dialog.FileName));
            AppRow row = AddCustomPath(dialog.FileName);
            if (row == null)
            {
                return;
            }
            if (isNew)
            {
                // New rows go to the top, outside the sort order used at start.
                _listPanel.Children.Insert(0, row.View);
            }
            // The picked program is checked even when its existing row was not.
            row.Box.IsChecked = true;
            // Clearing the search makes sure the row is visible, and AddCustomPath has already
            // taken it out of the system group, so Programs mode shows it too. ApplyFilter is
            // called explicitly because TextChanged does not fire when the box was already empty.
            _searchBox.Text = "";
            ApplyFilter();
            // Scrolls the list to the row, wherever it sits.
            row.View.BringIntoView();
        }

        private void SetShowAll(bool showAll)
        {
            _showAll = showAll;
            // The active filter gets the primary style and the other gets the secondary one.
            StyleButton(_programsButton, !showAll);
            StyleButton(_allButton, showAll);
            ApplyFilter();
        }

        /// <summary>Programs mode hides system processes; the search box matches part of the name.</summary>
        private void ApplyFilter()
        {
            // For example, searching "chro" in Programs mode shows chrome.exe only if it is not a
            // system row; in All mode every name containing "chro", ignoring case, is shown.
            string search = _searchBox.Text.Trim();
            foreach (AppRow row in _rows.Values)
            {
                bool visible = (_showAll || !row.IsSystem)
                    && (search.Length == 0 || row.ExeName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
                row.View.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ClearAll()
        {
            // Also unchecks hidden rows. Paths added from disk stay in _customPaths.
            foreach (AppRow row in _rows.Values)
            {
                row.Box.IsChecked = false;
            }
        }

        /// <summary>Counts all checked rows, hidden ones included.</summary>
        private void UpdateCount()
        {
            _countText.Text = string.Format(LocalizationManager.T("sel_selected"), _rows.Values.Count(r => r.Box.IsChecked == true));
        }

        private void Save()
        {
            // Reads the panel rather than _rows so the result follows display order. Hidden rows
            // are included because visibility is not checked. Every row is in the panel by now:
            // the constructor added them all and later picks are inserted on the spot.
            SelectedExeNames = _listPanel.Children.OfType<Grid>()
                .Select(v => (AppRow)v.Tag)
                .Where(r => r.Box.IsChecked == true)
                .Select(r => r.ExeName)
                .ToList();
            // Added paths are kept whether their row is checked or not (rows are never removed),
            // so an unchecked program from disk is still listed next time.
            CustomAppPaths = new List<string>(_customPaths);
            // Closes the dialog with a true result; Cancel and Esc leave both properties as they
            // were.
            DialogResult = true;
        }

        private static string ToExeName(string value)
        {
            // Split by hand: Path.GetFileName throws on invalid path characters in a stored value.
            string trimmed = value.Trim().Replace('/', '\\');
            // For example, "C:/Apps/Tool" becomes "C:\Apps\Tool", then "Tool", then "Tool.exe".
            // "Game.EXE" is kept as it is. With no backslash, LastIndexOf gives -1 and the whole
            // string is taken; "C:\Apps\" gives ".exe", which callers reject.
            string name = trimmed.Substring(trimmed.LastIndexOf('\\') + 1);
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
        }

        /// <summary>
        /// Any exception counts as a missing file, so a malformed stored path only changes the
        /// row's label.
        /// </summary>
        private static bool SafeFileExists(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void AddToGrid(Grid grid, int row, UIElement element)
        {
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Every button gets an 8-pixel right margin that spaces out a row of buttons; primary
        /// picks the highlighted style.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            Button button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = Brushes.White
            };
            StyleButton(button, primary);
            return button;
        }

        /// <summary>
        /// Also used by SetShowAll to highlight the active filter button.
        /// </summary>
        private static void StyleButton(Button button, bool primary)
        {
            button.Background = primary ? PrimaryBrush : SecondaryBrush;
            button.BorderBrush = primary ? PrimaryBorderBrush : SecondaryBorderBrush;
        }
    }
}
