// Command-line start of the MediaSync stand-in (see MediaSyncStandIn.cs): serves the files of one
// folder as music to a client for manual tries.
using System;
using System.IO;
using System.Linq;

namespace MediaSyncServer
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/MediaSyncServer -- &lt;port&gt; &lt;folder&gt; [login] [password] [pin]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: MediaSyncServer <port> <folder> [login] [password] [pin]");
                return 1;
            }

            var state = new StandInState
            {
                Login = args.Length > 2 ? args[2] : "demo",
                Password = args.Length > 3 ? args[3] : "demo",
                Pin = args.Length > 4 ? args[4] : "1234"
            };
            long fileId = 1;
            foreach (string path in Directory.GetFiles(args[1]).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                state.Music.Add(new MediaFile { FileId = fileId++, FileName = name, OriginalName = Path.GetFileName(path), Title = name, Content = File.ReadAllBytes(path) });
            }
            state.Playlists.Add(new Playlist { Id = 1, Name = "All files", FileIds = state.Music.Select(m => m.FileId).ToList() });
            state.Schedule.DefaultPlaylist = 1;

            using (var server = new MediaSyncStandIn(port, state))
            {
                Console.WriteLine("MediaSync stand-in (not the real server) serving " + state.Music.Count + " files from " + args[1]);
                Console.WriteLine("CustomServerUrl: " + server.BaseUrl);
                Console.WriteLine("Account: login \"" + state.Login + "\", password \"" + state.Password + "\", pin \"" + state.Pin + "\"");
                Console.WriteLine("Devices registered here stay INACTIVE: only code calling ActivateDevices");
                Console.WriteLine("can activate them, so the client will report the device as not active.");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
