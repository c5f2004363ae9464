/*
 * Start of the video player library: does a host's part through VlcPlayer. The path and volume are
 * set before Initialize, then it plays the file named on the command line and walks through pause,
 * frame steps, a percentage seek, the play speed, stop and dispose, printing the player's state
 * after each. The player acts on tasks of its own, so each step waits a moment before printing.
 */
using System;
using System.IO;
using System.Threading;
using VlcPlayerLib;

namespace VlcPlayerExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VlcPlayerExample <video file>");
                return 2;
            }

            var player = new VlcPlayer { CurrentVideoPath = Path.GetFullPath(args[0]), AudioVolumePercentage = 50 };
            player.Initialize();
            for (var i = 0; i < 50 && player.VideoLengthTotalMilliseconds <= 0; i++) Thread.Sleep(100);

            player.Play();
            Step("Play", player, 1000);
            Console.WriteLine($"IsPlaying: {player.IsPlaying}, length: {player.VideoLengthTotalMilliseconds} ms, frame rate: {player.FrameRate}, size: {player.VideoWidth}x{player.VideoHeight}, volume: {player.AudioVolumePercentage}");
            player.Pause();
            Step("Pause", player);
            player.StepForward();
            Step("StepForward", player);
            player.StepBackward();
            Step("StepBackward", player);
            player.VideoCurrentTimePercentage = 50;
            Step("VideoCurrentTimePercentage = 50", player);
            player.VideoPlaySpeed = 2;
            player.Play();
            Step("VideoPlaySpeed = 2, Play", player);
            player.Stop();
            Step("Stop", player);
            player.Dispose();
            Step("Dispose", player);
            return 0;
        }

        private static void Step(string name, VlcPlayer player, int waitMilliseconds = 500)
        {
            Thread.Sleep(waitMilliseconds);
            Console.WriteLine($"{name}: time {player.VideoCurrentTimeMilliseconds} ms ({player.VideoCurrentTimePercentage:F1} %), speed {player.VideoPlaySpeed}, IsPlaying {player.IsPlaying}, IsEnded {player.IsEnded}, LastExceptionMessage \"{player.LastExceptionMessage}\"");
        }
    }
}
