/*
 * A control that lists the database playlists, with a localized Favourite entry at index 0 (Id 0),
 * and preselects the saved default. Picking a row stores its Id as DefaultPlaylistId, resets the
 * preference filters and saves Settings. When the Id actually changed, it also stamps
 * PlaylistEditDate, tells the player and filter views to rebuild, and posts the choice to the
 * server on a background task. ScheduleChanged reloads the list on the UI thread.
 */
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using log4net;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Velverix.MediaSync.WpfClient40.Properties;
using WpfClientDB.Entities;
using System.Collections.Generic;

namespace Velverix.MediaSync.WpfClient40.Views
{
    /// <summary>
    /// Interakční logika pro PlaylistView.xaml
    /// </summary>
    public partial class PlaylistView : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This is the same list used as ItemsSource, so listView.SelectedIndex indexes straight
        /// into it.
        /// </summary>
        private List<PlaylistEntity> listItems;


        public PlaylistView()
        {
            // Any failure while loading playlists is logged, and the list can be left empty.
            try
            {
                InitializeComponent();
                UpdatePlaylists();
            }
            catch (System.Exception e)
            {
                Log.Error("Loading playlists failed", e);
            }
        }


        private void UpdatePlaylists()
        {
            // The handler is detached so that clearing and preselecting rows during a reload are
            // not saved as a user choice.
            listView.SelectionChanged -= listView_SelectionChanged;

            listItems = DbAdapter.GetAllPlaylists();
            // The Favourite entry has Id 0, which is also the fallback Id the selection handler
            // stores.
            listItems.Insert(0, new PlaylistEntity { Id = 0, Name = Localization.Favourite });
            listView.UnselectAll();
            listView.ItemsSource = listItems;
            // The default is preselected only if its entry is a normal playlist. The index
            // lookup then matches on Id alone, so a duplicate Id picks the first one.
            PlaylistEntity defaultPlaylist = listItems.Find(x => x.Id == Settings.Default.DefaultPlaylistId && x.Properties == PlaylistJSON.NORMAL);

            if(defaultPlaylist != null)
            {
                listView.SelectedIndex = listItems.FindIndex(x => x.Id == Settings.Default.DefaultPlaylistId);
            }

            listView.SelectionChanged += listView_SelectionChanged;
        }


        void listView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A cleared selection (-1) changes nothing.
            if (listView.SelectedIndex != -1)
            {
                Log.Debug("Selected " + listView.SelectedIndex);
                long oldId = Settings.Default.DefaultPlaylistId;
                // An index past the list end falls back to Id 0, the Favourite entry.
                PlaylistEntity selectedPlaylist = listItems.Count > listView.SelectedIndex ? listItems[listView.SelectedIndex] : null;
                if (selectedPlaylist != null)
                {
                    Settings.Default.DefaultPlaylistId = selectedPlaylist.Id;
                }
                else
                {
                    Log.Debug("Selected playlist is null");
                    Settings.Default.DefaultPlaylistId = 0;
                }
                // The filters are reset and saved on every selection, even when the same playlist
                // is picked again.
                Settings.Default.PrefFilter = false;
                Settings.Default.PrefFilterClimateCheck = false;
                Settings.Default.PrefFilterTypeCheck = false;
                
                Settings.Default.Save();


                if (oldId != Settings.Default.DefaultPlaylistId) // testovani jestli doslo ke zmene playlistId 
                {
                    Settings.Default.PlaylistEditDate = System.DateTime.Now;
                    Settings.Default.Save();
                    Log.Debug("Posting playlsit...");
                    
                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                    // Only the main window and playerView are checked for null before both views
                    // are notified.
                    if (mainWindow != null && mainWindow.playerView != null)
                    { 
                        mainWindow.playerView.ScheduleChanged();
                        mainWindow.filterView.ScheduleChanged();
                    }
                    
                    Log.Debug("Task...");
                    // The lambda reads DefaultPlaylistId when the task runs, not when it is
                    // created.
                    Task switchToPlaylistTask = new Task(() => UpdateManager.PostDevicePlaylist(Settings.Default.DefaultPlaylistId));
                    Log.Debug("Task start...");
                    switchToPlaylistTask.Start();

                }
            }
        }

        public void ScheduleChanged()
        {
            // Invoke blocks the caller until the list is rebuilt on the UI thread, so any thread
            // may call this.
            this.Dispatcher.Invoke(() => UpdatePlaylists());
        }
    }
}
