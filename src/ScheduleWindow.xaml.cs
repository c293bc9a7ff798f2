/*
 * Builds one scheduled block from the form and adds it to the event collection the window was
 * given. The user picks audio files and, for Show blocks, commercial spots. Add_Click checks
 * files, time, recurrence, kind, interval and weekdays in that order and stops at the first
 * problem with a status message. Adds and removals change the collection itself, but in-grid edits
 * do not, so those are saved here after each cell edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BroadcasterPro.Services;
using Microsoft.Win32;

namespace BroadcasterPro
{
    public partial class ScheduleWindow : Window
    {
        private readonly ObservableCollection<ScheduleEvent> _events;
        /// <summary>
        /// Paths from the last Choose dialog, in selection order; cleared after each successful
        /// add.
        /// </summary>
        private List<string> _selectedPaths = new();
        private List<string> _commercialPaths = new();

        public ScheduleWindow(ObservableCollection<ScheduleEvent> events)
        {
            InitializeComponent();
            _events = events;
            ScheduleGrid.ItemsSource = _events;
            DatePick.SelectedDate = DateTime.Today;
            // Both handlers are called once with null args to set the initial panel visibility;
            // neither handler reads its args.
            Recurrence_Changed(this, null!);
            Kind_Changed(this,null!);
        }

        private void Recurrence_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Returns without changes until the controls exist and the selected item carries a
            // string Tag.
            if (WeeklyDays is null || RecurrenceBox.SelectedItem is not ComboBoxItem item || item.Tag is not string name) return;
            WeeklyDays.Visibility = name == "Weekly" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Kind_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CommercialSettings is null) return;
            // Commercial options show only for the Show kind, matched on the item's Tag.
            CommercialSettings.Visibility = KindBox.SelectedItem is ComboBoxItem k && (string)k.Tag == nameof(ScheduleBlockKind.Show)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose scheduled audio or playlist tracks",
                Filter = "Audio files|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.aiff;*.aif|All files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // Files that no longer exist are dropped, so the count can be lower than the number
            // picked.
            _selectedPaths = dialog.FileNames.Where(File.Exists).ToList();
            // A single file shows its full path; zero or several files show a count.
            FileLabel.Text = _selectedPaths.Count == 1
                ? _selectedPaths[0]
                : $"{_selectedPaths.Count} tracks selected · files will play in selection order";
        }

        private void ChooseCommercials_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose commercial spots for this show",
                Filter = "Audio files|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.aiff;*.aif|All files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // Choosing again replaces the earlier spot list instead of adding to it.
            _commercialPaths = dialog.FileNames.Where(File.Exists).ToList();
            CommercialLabel.Text = _commercialPaths.Count == 0
                ? "No commercial spots selected"
                : $"{_commercialPaths.Count} spot(s) · rotation order";
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Every selected path must pass LibraryService.IsAudio, so one unsupported file
            // rejects the whole selection.
            if (_selectedPaths.Count == 0 || _selectedPaths.Any(path => !LibraryService.IsAudio(path)))
            {
                StatusText.Text = "Choose one or more supported audio files first.";
                return;
            }
            // Requires an exact two-digit hh:mm in the invariant culture: 07:30 and 19:05 pass,
            // while 7:30 and 24:00 fail.
            if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var timeOfDay))
            {
                StatusText.Text = "Enter a valid 24-hour time, such as 07:30.";
                return;
            }
            var date = DatePick.SelectedDate ?? DateTime.Today;
            // With no date picked, today is used; a time of 07:30 gives the chosen date at 07:30.
            var at = date.Date + timeOfDay;

            // Recurrence and kind come from the selected item's Tag string, parsed as the enum
            // member name.
            if (RecurrenceBox.SelectedItem is not ComboBoxItem recurrenceItem ||
                recurrenceItem.Tag is not string recurrenceName ||
                !Enum.TryParse(recurrenceName, out ScheduleRecurrence recurrence))
            {
                StatusText.Text = "Choose a valid recurrence.";
                return;
            }

            if (KindBox.SelectedItem is not ComboBoxItem kindItem ||
                kindItem.Tag is not string kindName || !Enum.TryParse(kindName, out ScheduleBlockKind kind))
            {
                StatusText.Text = "Choose a valid schedule type.";
                return;
            }

            // The interval stays 0 unless the block is a Show with spots, which is the only case
            // where the box is read and must be at least 1.
            int commercialInterval = 0;
            if (kind == ScheduleBlockKind.Show && _commercialPaths.Count > 0)
            {
                if (!int.TryParse(CommercialIntervalBox.Text.Trim(), out commercialInterval) || commercialInterval < 1)
                {
                    StatusText.Text = "Set a commercial interval of at least one minute.";
                    return;
                }
            }

            // Each checkbox Tag must hold a DayOfWeek name. Checked days are collected for every
            // recurrence but are required only for Weekly.
            var days = new[] { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun }
                .Where(check => check.IsChecked == true)
                .Select(check => Enum.Parse<DayOfWeek>(check.Tag!.ToString()!))
                .ToList();
            if (recurrence == ScheduleRecurrence.Weekly && days.Count == 0)
            {
                StatusText.Text = "Choose at least one day for a weekly schedule.";
                return;
            }
            // Only one-time events must lie in the future; repeating events may start in the past.
            if (recurrence == ScheduleRecurrence.Once && at <= DateTime.Now)
            {
                StatusText.Text = "Choose a future time for a one-time event.";
                return;
            }

            string label = kind switch
            {
                ScheduleBlockKind.Show => "Show",
                ScheduleBlockKind.CommercialBreak => "Commercial break",
                _ => "Playlist"
            };
            // ToList copies the selections, so clearing the fields below leaves the stored event's
            // lists intact. TrackPath keeps the first file.
            _events.Add(new ScheduleEvent
            {
                Title = _selectedPaths.Count == 1
                    ? $"{label}: {Path.GetFileNameWithoutExtension(_selectedPaths[0])}"
                    : $"{label} ({_selectedPaths.Count} tracks)",
                TrackPath = _selectedPaths[0],
                TrackPaths = _selectedPaths.ToList(),
                CommercialTrackPaths = (kind == ScheduleBlockKind.Show) ? _commercialPaths.ToList() : new(),
                CommercialIntervalMinutes = commercialInterval,
                At = at,
                Recurrence = recurrence,
                DaysOfWeek = days,
                Kind = kind,
                Enabled = true
            });
            StatusText.Text = $"{label} scheduled. Its tracks will run in selection order.";
            _selectedPaths.Clear();
            _commercialPaths.Clear();
            CommercialLabel.Text = "No commercial spots selected";
            FileLabel.Text = "No audio selected";
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Removing changes the collection and raises CollectionChanged; nothing is saved here
            // directly.
            if (ScheduleGrid.SelectedItem is ScheduleEvent evt) _events.Remove(evt);
        }

        private void ScheduleGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is committed, so the save is queued at
            // Background priority to run after the commit.
            Dispatcher.BeginInvoke(new Action(() => Storage.Save("schedule", _events.ToList())), DispatcherPriority.Background);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
