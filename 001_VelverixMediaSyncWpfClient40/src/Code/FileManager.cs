using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using WpfClientDB.Entities;
using Velverix.MediaSync.WpfClient40.ViewModels;
using log4net;
using Velverix.MediaSync.WpfClient40.Properties;
using Velverix.MediaSync.WpfClient40.Version;
using System.Reflection;
using System.Net;

namespace Velverix.MediaSync.WpfClient40.Code
{
	internal class FileManager
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const int FILE_STATS_INTERVAL = 5;

		public static string MediaPath
		{
			get
			{
				// The folder is created on every read, so callers get a path that exists.
				string pathString = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AprMedia\\media");
				if (!Directory.Exists(pathString))
				{
					Directory.CreateDirectory(pathString);
				}
				return pathString;
			}
		}

		/// <summary>
		/// Both limits are in megabytes, compared with GetTotalFreeSpace, which also returns MB.
		/// </summary>
		private readonly long FREE_SPACE_LIMIT = 200; // Mb

		private readonly long AVERAGE_FILE_SIZE = 25; // Mb

		private SimpleCipher cipher; 

		private UpdateManager updateManager;

		public FileManager(UpdateManager updateManager)
		{
			this.updateManager = updateManager;
			cipher = new SimpleCipher(); 
		}

		private bool DownloadMedia(MediaEntity media)
		{
			updateManager.FileDownloading();
			Log.Debug("Downloading " + media.FileName);
			if (!IsEnoughSpace())
			{
				return false;
			}
			string token = Settings.Default.Token;

			var url = VersionInfo.HostUrl + "/update?token=" + token + "&filename=" + media.FileName;

			using WebClient webClient = new WebClient();

			if(!string.IsNullOrEmpty(Settings.Default.ProxyServer) && !string.IsNullOrEmpty(Settings.Default.ProxyPort))
            {
                WebProxy proxy = new WebProxy(Settings.Default.ProxyServer + ":" + Settings.Default.ProxyPort);
                  webClient.Proxy = proxy;
            }

            // The whole file is held in memory so its hash can be checked before anything is
            // written.
            byte[] file = webClient.DownloadData(url);
            Log.Debug("Finished downloading");

			var md5hash = file.GetMd5Hash();

			// A hash mismatch writes nothing, so the file stays missing and is downloaded again on
			// the next update.
			if (media.Hash.Equals(md5hash))
			{				
				// Video and image files are stored as they arrive, named with the original
				// extension; all other media is encrypted and stored without one.
				if (media.MediaType == MediaType.VIDEO || media.MediaType == MediaType.IMAGE)
				{					
					string filePath = MediaPath + "\\" + media.FileName + Path.GetExtension(media.OriginalName);
					// Rejects names that resolve outside the media folder, such as ones containing
					// "..\".
					if (!IsInsideMediaPath(filePath))
					{
						Log.Warn("Wrong file name: " + media.FileName);
						return false;
					}
					File.WriteAllBytes(filePath, file);
					return true;
				}
				else
				{
					string filePath = MediaPath + "\\" + media.FileName;
					if (!IsInsideMediaPath(filePath))
					{
						Log.Warn("Wrong file name: " + media.FileName);
						return false;
					}
					byte[] encrypted = cipher.Encrypt(file); 
					File.WriteAllBytes(filePath, encrypted);
					return true;
				}
			}
			else
			{
				Log.Warn("Wrong hash!");
				return false;
			}
		}

		/// <summary>
		/// Returns how many files in the list are present afterwards: those already on disk plus
		/// those downloaded now.
		/// </summary>
		public int UpdateMediaFiles(List<MediaEntity> list, MainWindow mainWindow)
		{
			int filesPresent = 0;
			if(list != null)
			{
				if(!Directory.Exists(MediaPath))
				{
					Directory.CreateDirectory(MediaPath);
				}
				HashSet<string> files = new HashSet<string>();
				String[] currentlyLoaded = Directory.GetFiles(MediaPath);
				foreach (String f in currentlyLoaded)
				{
					// Only file names are kept, matching how FileName is stored, with extensions
					// added for video and image.
					files.Add(f.Split('\\').Last());
				}

				foreach (MediaEntity media in list)
				{
					String fileName = media.FileName;
					if (media.MediaType == MediaType.VIDEO || media.MediaType == MediaType.IMAGE)
					{
						fileName += Path.GetExtension(media.OriginalName); 
					}
					if (files.Contains(fileName))
					{
						filesPresent++;
					}
				}

				// alreadyPresent holds the count already on disk, so the progress message counts
				// only downloads: with 10 listed and 4 present it shows 1 of 6 up to 6 of 6.
				int alreadyPresent = filesPresent;
				foreach (MediaEntity media in list)
				{
					String fileName = media.FileName;
					if (media.MediaType == MediaType.VIDEO || media.MediaType == MediaType.IMAGE)
					{
						fileName += Path.GetExtension(media.OriginalName); 
					}

					if (!files.Contains(fileName))
					{
						mainWindow.playerView.Message = String.Format(Localization.FileDownloadingProgress, filesPresent - alreadyPresent + 1, list.Count - alreadyPresent);
						if (DownloadMedia(media))
						{

							filesPresent++;

							// Stats are posted every fifth file present, counting the ones that
							// were already on disk.
							if (filesPresent % FILE_STATS_INTERVAL == 0)
							{
								UpdateManager.PostFileStats(filesPresent);
							}
							UpdateManager.FileDownloaded();
						}
					}
				}
			}
			return filesPresent;
		}

		/// <summary>
		/// Deletes every file in the media folder not named by any of the lists, but never the file
		/// being played.
		/// </summary>
		public void CleanFiles(List<MediaEntity> media, List<MediaEntity> message, List<MediaEntity> videos, List<MediaEntity> images)
		{
			HashSet<string> files = new HashSet<string>();
			String[] currentlyLoaded = Directory.GetFiles(MediaPath);
			foreach (String f in currentlyLoaded)
			{
				files.Add(f.Split('\\').Last());
			}
			foreach (MediaEntity entity in media)
			{
				files.Remove(entity.FileName);
			}
			foreach (MediaEntity entity in message)
			{
				files.Remove(entity.FileName);
			}
			foreach (MediaEntity video in videos)
			{
				var extension = Path.GetExtension(video.OriginalName);
				files.Remove(video.FileName + extension); 
			}
			foreach (MediaEntity image in images)
			{
				var extension = Path.GetExtension(image.OriginalName);
				files.Remove(image.FileName + extension);
			}
			foreach (String fileName in files)
			{
				String filePath = MediaPath + "\\" + fileName;
				if (MediaPlayerViewModel.CurrentPlayingFilePath != filePath)
				{
					File.Delete(filePath);
				}
			}
		}
		public bool IsEnoughSpace()
		{
			// Free space is measured on the drive holding MediaPath, where the files are written.
			long available = GetTotalFreeSpace(MediaPath);

			// Needs at least 225 MB free: the 200 MB reserve plus one average 25 MB file. An
			// unmatched drive returns -1 and fails this check.
			return available >= (FREE_SPACE_LIMIT + AVERAGE_FILE_SIZE);
		}

		private static bool IsInsideMediaPath(string filePath)
		{
			// The trailing separator stops a sibling folder like "media2" from matching the
			// "media" prefix.
			string basePath = Path.GetFullPath(MediaPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private long GetTotalFreeSpace(string path)
		{
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (drive.IsReady && path.StartsWith(drive.Name))
				{
					// Converts bytes to whole megabytes (1048576 = 1024 * 1024).
					return drive.AvailableFreeSpace / 1048576;
				}
			}
			return -1;

		}
	}
}
