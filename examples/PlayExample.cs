using System;
using System.Threading;
using DaldaRa;

namespace Examples
{
    /// <summary>
    /// Plays the WAV file given as argument through DirectSoundPlayer (or, with a second argument
    /// "waveout" or "asio", through WMPlayer or AsioPlayer on the first ASIO driver) to its end, printing each status change, and the position and
    /// left/right meter RMS every half second.
    /// </summary>
    static class PlayExample
    {
        public static void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Examples.exe play <file.wav> [waveout|asio]");
                return;
            }
            string device = args.Length > 1 ? args[1] : "directsound";
            if (device == "asio")
                AsioAudioManager.InitializeAudioDriver(AsioAudioManager.GetDriverNames()[0]);
            Player player = device == "waveout" ? new WMPlayer(32768, 48)
                : device == "asio" ? new AsioPlayer(32768, 48, 0, 1)
                : (Player)new DirectSoundPlayer(32768, 48);
            player.StatusChanged += (s, e) => Console.WriteLine("status: " + e.PreviousStatus + " -> " + e.CurrentStatus);
            if (!player.Load(new PlayItem(new MediaUri(args[0]))))
            {
                Console.WriteLine("cannot load " + args[0]);
                return;
            }
            Console.WriteLine("loaded " + args[0] + ", duration " + player.MediaDuration);
            player.Play();
            while (player.Status == AudioUnitStatus.Playing)
            {
                Thread.Sleep(500);
                Console.WriteLine("position {0}  meters L {1} R {2}", player.GetPositionDuration(), player.LeftMeter.GetRmsValue(), player.RightMeter.GetRmsValue());
            }
            player.Dispose();
            if (device == "asio")
                AsioAudioManager.CloseAudioDriver();
        }
    }
}
