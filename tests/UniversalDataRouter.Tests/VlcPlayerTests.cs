/*
 * The video player on the shipped sample video (4 s, 25 fps, 160x120). The player acts on tasks
 * of its own, so each check waits until the state is reached.
 */
using System;
using System.IO;
using System.Threading;
using VlcPlayerLib;
using Xunit;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose afterwards, so every test gets
    /// a player of its own.
    /// </summary>
    public class VlcPlayerTests : IDisposable
    {
        private static readonly string _SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.mp4");
        private readonly VlcPlayer _player = new VlcPlayer();

        public void Dispose() => _player.Dispose();

        /// <summary>
        /// The path has to be set before Initialize. The wait is needed because Initialize works on
        /// the player's own task, so the length becomes positive only once the media has been read.
        /// </summary>
        private void InitializeWithSample()
        {
            _player.CurrentVideoPath = _SamplePath;
            _player.Initialize();
            Assert.True(Eventually(() => _player.VideoLengthTotalMilliseconds > 0));
        }

        [Fact]
        public void Initialize_AppliesPathAndVolumeSetBefore_AndReadsTheMedia()
        {
            // The volume of 150 set before Initialize reads back as 100 once it has been applied.
            _player.AudioVolumePercentage = 150;
            Assert.False(_player.IsInitialized);
            InitializeWithSample();

            Assert.True(_player.IsInitialized);
            Assert.Equal(_SamplePath, _player.CurrentVideoPath);
            Assert.Equal(4000, _player.VideoLengthTotalMilliseconds, 0);
            Assert.True(Eventually(() => _player.AudioVolumePercentage == 100));
            _player.Play();
            // Width and height are checked only after Play has started.
            Assert.True(Eventually(() => _player.VideoWidth == 160));
            Assert.Equal(120, _player.VideoHeight);
            Assert.Equal(25, _player.FrameRate, 1);
        }

        [Fact]
        public void Play_AdvancesTime_PauseHolds_StopEnds()
        {
            InitializeWithSample();
            _player.Play();
            // A time above 300 ms shows that playback is advancing.
            Assert.True(Eventually(() => _player.IsPlaying && _player.VideoCurrentTimeMilliseconds > 300));

            _player.Pause();
            Assert.True(Eventually(() => !_player.IsPlaying));
            // While paused, the time stays unchanged across a 300 ms sleep.
            var paused = _player.VideoCurrentTimeMilliseconds;
            Thread.Sleep(300);
            Assert.Equal(paused, _player.VideoCurrentTimeMilliseconds);

            // The speed set while paused is kept. At 4x, the under 3700 ms of clip that remain
            // play in under a second.
            _player.VideoPlaySpeed = 4;
            _player.Play();
            Assert.True(Eventually(() => _player.IsEnded));
            Assert.Equal(0, _player.VideoLengthRemainingMilliseconds, 0);
            Assert.Equal(4, _player.VideoPlaySpeed, 1);
        }

        [Fact]
        public void Seeking_ByPercentageAndTime_AndFrameSteps()
        {
            InitializeWithSample();
            _player.Play();
            Assert.True(Eventually(() => _player.IsPlaying));
            _player.Pause();
            Assert.True(Eventually(() => !_player.IsPlaying));

            // Fifty percent of the 4000 ms clip gives 2000 ms.
            _player.VideoCurrentTimePercentage = 50;
            Assert.True(Eventually(() => Math.Abs(_player.VideoCurrentTimeMilliseconds - 2000) < 1));
            Assert.Equal(50, _player.VideoCurrentTimePercentage, 0);

            // At 25 fps, one frame is 40 ms, so one step forward moves from 2000 to 2040 ms, and
            // one step backward returns to 2000.
            _player.StepForward();
            Assert.True(Eventually(() => Math.Abs(_player.VideoCurrentTimeMilliseconds - 2040) < 1));
            _player.StepBackward();
            Assert.True(Eventually(() => Math.Abs(_player.VideoCurrentTimeMilliseconds - 2000) < 1));

            _player.VideoCurrentTimeSeconds = 1;
            Assert.True(Eventually(() => Math.Abs(_player.VideoCurrentTimeMilliseconds - 1000) < 1));
            // Beyond the length nothing is set.
            _player.VideoCurrentTimeMilliseconds = 5000;
            // The sleep gives the player's task time to act before the check that the time is
            // still 1000 ms.
            Thread.Sleep(200);
            Assert.Equal(1000, _player.VideoCurrentTimeMilliseconds, 0);
        }

        [Fact]
        public void MissingFile_IsIgnored_AndFailuresAreKeptInLastExceptionMessage()
        {
            _player.CurrentVideoPath = Path.Combine(Path.GetTempPath(), "no-such-video.mp4");
            _player.Initialize();
            // With a missing file, the player still ends up initialized, but the path is cleared
            // to empty and the length reads -1.
            Assert.True(Eventually(() => _player.IsInitialized));
            Assert.Equal(string.Empty, _player.CurrentVideoPath);
            Assert.Equal(-1, _player.VideoLengthTotalMilliseconds);

            // Stop without media fails on its task.
            _player.Stop();
            // A failure on the task is recorded with the method name as a prefix.
            Assert.True(Eventually(() => _player.LastExceptionMessage.StartsWith("Stop@")));
        }

        [Fact]
        public void Dispose_MakesLaterCallsDoNothing()
        {
            InitializeWithSample();
            _player.Dispose();

            Assert.True(_player.IsDisposed);
            // After Dispose, these calls change nothing and record no exception message.
            _player.Initialize();
            _player.Play();
            _player.AudioVolumePercentage = 20;
            Thread.Sleep(200);
            Assert.False(_player.IsInitialized);
            Assert.False(_player.IsPlaying);
            Assert.Equal(-1, _player.VideoLengthTotalMilliseconds);
            Assert.Equal(string.Empty, _player.LastExceptionMessage);

            // Disposed while Initialize's task makes the engine: nothing is left initialized.
            for (var round = 0; round < 20; round++)
            {
                var early = new VlcPlayer();
                early.Initialize();
                // Sleeps of 0 to 3 ms vary the point in Initialize's task at which Dispose lands,
                // and the 50 ms sleep lets that task finish before the check.
                Thread.Sleep(round % 4);
                early.Dispose();
                Thread.Sleep(50);
                Assert.False(early.IsInitialized);
            }
        }
    }
}
