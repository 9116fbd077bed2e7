/*
 * Shows the filter preferences (a master on/off switch, a list-type choice and a multi-select of
 * music climates) and saves every change straight to the application settings. The constructor
 * loads the climates through the database adapter, binds them to the list box, then calls UpdateUI
 * to copy the stored settings into the controls. Selected climates are stored as one integer
 * bitmask in which the climate with Id n owns bit n-1. ScheduleChanged lets other threads ask for
 * that refresh.
 */
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Views
{
    /// <summary>
    /// Interaction logic for FilterView.xaml
    /// </summary>
    public partial class FilterView : UserControl
    {
        private List<MusicClimateEntity> musicClimates;

        public FilterView()
        {
            InitializeComponent();

            musicClimates = DbAdapter.GetMusicClimates();
            climateListBox.ItemsSource = musicClimates;

            UpdateUI();
        }

        public void UpdateUI()
        {
            filterSwitch.IsChecked = Settings.Default.PrefFilter;
            typeSwitch.IsChecked = Settings.Default.PrefFilterTypeCheck;
            climateSwitch.IsChecked = Settings.Default.PrefFilterClimateCheck;

            // Running the handlers directly applies the enabled rules for the values just loaded.
            // The master switch goes last because the two sub-switch handlers ignore it, so its
            // handler must have the final say.
            typeSwitch_IsCheckedChanged(null, null);
            climateSwitch_IsCheckedChanged(null, null);
            filterSwitch_IsCheckedChanged(null, null);

            // Filter List Type
            typeComboBox.SelectedIndex = Settings.Default.PrefFilterTypeList;

            // Filter Climates
            climateListBox.SelectionChanged -= new SelectionChangedEventHandler(climateListBox_SelectionChanged);
            // The handler is detached first; otherwise clearing and refilling the selection would
            // fire it and save a partial mask over the stored one.
            climateListBox.SelectedItems.Clear();
            // Walks the mask one bit at a time, pairing bit value i with Id. For example, a mask
            // of 5 selects Ids 1 (i=1) and 3 (i=4), then stops once i=8 exceeds 5.
            for (int i = 1, id = 1; i <= Settings.Default.PrefFilterClimateMultiList; i *= 2, id++)
                if ((Settings.Default.PrefFilterClimateMultiList & i) != 0)
                {
                    MusicClimateEntity mce = musicClimates.FirstOrDefault(x => x.Id == id);
                    climateListBox.SelectedItems.Add(mce);
                }
            climateListBox.SelectionChanged += new SelectionChangedEventHandler(climateListBox_SelectionChanged);
        }

        public void ScheduleChanged()
        {
            // Invoke runs the refresh on the UI thread and blocks the caller until it finishes.
            this.Dispatcher.Invoke(() => UpdateUI());
        }


        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Settings.Default.PrefFilterTypeList = typeComboBox.SelectedIndex;
            Settings.Default.Save();
        }

        private void climateListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int mask = 0;
            foreach (MusicClimateEntity mce in climateListBox.SelectedItems)
            {
                // Example: Id 3 gives 1 << 2 = 4.
                int bit = 1 << ((int)mce.Id - 1);
                mask += bit;
            }
            Settings.Default.PrefFilterClimateMultiList = mask;
            Settings.Default.Save();
        }


        private void filterSwitch_IsCheckedChanged(object sender, EventArgs e)
        {
            Settings.Default.PrefFilter = filterSwitch.IsChecked.Value;
            Settings.Default.Save();

            // Type
            typeTextBlock.IsEnabled = filterSwitch.IsChecked.Value;
            typeSwitch.IsEnabled = filterSwitch.IsChecked.Value;
            typeComboBox.IsEnabled = filterSwitch.IsChecked.Value && typeSwitch.IsChecked.Value;

            // Climate
            climateTextBlock.IsEnabled = filterSwitch.IsChecked.Value;
            climateSwitch.IsEnabled = filterSwitch.IsChecked.Value;
            climateListBox.IsEnabled = filterSwitch.IsChecked.Value && climateSwitch.IsChecked.Value;
        }

        private void typeSwitch_IsCheckedChanged(object sender, EventArgs e)
        {
            Settings.Default.PrefFilterTypeCheck = typeSwitch.IsChecked.Value;
            Settings.Default.Save();

            // Only this switch is considered here; UpdateUI and filterSwitch_IsCheckedChanged
            // combine it with the master switch.
            typeComboBox.IsEnabled = typeSwitch.IsChecked.Value;
        }

        private void climateSwitch_IsCheckedChanged(object sender, EventArgs e)
        {
            Settings.Default.PrefFilterClimateCheck = climateSwitch.IsChecked.Value;
            Settings.Default.Save();

            climateListBox.IsEnabled = climateSwitch.IsChecked.Value;
        }
    }
}
