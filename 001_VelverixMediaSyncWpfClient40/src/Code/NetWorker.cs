/*
 * Runs server update requests one at a time on a BackgroundWorker so the UI thread stays free.
 * TestConnection and DoUpdate add a request to a queue and try to start the worker; each
 * completion reports the result, then starts the next queued request, so requests run in arrival
 * order. A test request runs the update without downloading files and reports through
 * TestUpdateCompleted, while a full update shows its result in a tray balloon when no media is
 * playing. Any error is turned into an UpdateResult message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.ViewModels;
using log4net;

namespace Velverix.MediaSync.WpfClient40.Code
{
    public class NetWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Raised on the worker thread with the test update's message, so handlers that touch the
        /// UI must marshal to its dispatcher.
        /// </summary>
        public event NetWorkerEventHandler TestUpdateCompleted;

        private enum NetWorkerRequest
        {
            TEST_UPDATE,
            UPDATE
        }

        public NetWorker(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
        }

        private readonly BackgroundWorker backgroundWorker = new BackgroundWorker();

        /// <summary>
        /// Holds requests made while the worker is busy; RunWorker drains it one item per run.
        /// </summary>
        private readonly Queue<NetWorkerRequest> requestQueue = new Queue<NetWorkerRequest>();

        public void TestConnection()
        {
            requestQueue.Enqueue(NetWorkerRequest.TEST_UPDATE);
            RunWorker();
        }

        public void DoUpdate()
        {
            requestQueue.Enqueue(NetWorkerRequest.UPDATE);
            RunWorker();
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            switch ((NetWorkerRequest) e.Argument)
            {
                case NetWorkerRequest.TEST_UPDATE:
                TestUpdate();
                    // A null result makes the completion handler skip the balloon for test
                    // requests.
                    e.Result = null;
                    break;
                case NetWorkerRequest.UPDATE:
                    e.Result = Update(true);
                    break;
            }
        }

        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateResult result = (UpdateResult)e.Result;
            // Balloons and closing the first-update dialog are skipped while media is playing, so
            // playback is not interrupted.
            if (result != null && !string.IsNullOrEmpty(result.Message))
            {
                if (MediaPlayerViewModel.CurrentPlayingFilePath == null)
                {
                    string balloonTitle = result.IsError ? Properties.Localization.UpdateFailed : Properties.Localization.UpdateSuccessful;
                    mainWindow.mediaSyncNotifyIcon.ShowBalloonTip(balloonTitle, result.Message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                    mainWindow.CloseFirstUpdateDialog(result.Message);
                }
            }
            // Starts the next queued request, if any; without this, requests added during a run
            // would wait for the next call.
            RunWorker();
        }

        private void RunWorker()
        {
            // Starting only when idle keeps runs sequential; a request made during a run stays
            // queued until completion.
            if (!backgroundWorker.IsBusy)
            {
                if (requestQueue.Count > 0)
                {
                    var request = requestQueue.Dequeue();
                    backgroundWorker.RunWorkerAsync(request);
                }
            }
        }

        private void TestUpdate()
        {
           var result = Update(false);
           if (TestUpdateCompleted != null) TestUpdateCompleted(this, new NetWorkerEventArgs(result.Message));
        }

        /// <summary>
        /// Runs on the worker thread; downloadFiles is false for connection tests and true for full
        /// updates.
        /// </summary>
        private UpdateResult Update(bool downloadFiles)
        {
            var result = new UpdateResult();

            try
            {
                var updateManager = new UpdateManager(mainWindow);
                updateManager.DoWork(downloadFiles);
                result.Message = Properties.Localization.Update;
            }
            catch (UpdateException e)
            {
                Log.Debug("Caught exception: " + e);
                result.IsError = true;
                result.Message = e.Message;

                if (e.Code == UpdateExceptionCode.NOT_ACTIVE)
                {
                    // Invoke marshals onto the player's UI thread and waits until the media
                    // service has stopped.
                    mainWindow.playerView.Dispatcher.Invoke(() =>
                    {
                        mainWindow.playerView.StopMediaService();
                    });
                }
            }
            catch (Exception e)
            {
                Log.Debug("Caught exception: " + e);
                result.IsError = true;
                result.Message = e.Message;
            }
            finally
            {

                // Clears the player's status message whether the update succeeded or failed.
                mainWindow.playerView.Message = string.Empty;
            }

            return result;
        }
    }
}
