/*
 * Wraps a LibVLC engine and media player behind a COM-visible interface, so a host can load a
 * local video file, draw it into a native window and control playback. Calls made before
 * Initialize do not fail: the window handle, video path and volume are kept in fields and applied
 * once Initialize has created the engine. Most commands and setters go through TryRun, which runs
 * them on a thread-pool task and stores any exception in LastExceptionMessage instead of throwing,
 * so they return before the engine has acted. Read-only properties query the player directly and
 * fall back to -1, 0 or defaults when no player exists.
 */
using LibVLCSharp.Shared;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VlcPlayerLib
{
    [Guid("8b2c295a-8d07-47b9-bc49-0e7fa2b0d2ad")]
    [ComVisible(true)]
    public interface IVlcPlayer : System.IDisposable
    {
        bool IsInitialized { get; }

        bool IsDisposed { get; }

        bool IsPlaying { get; }

        bool IsSeekable { get; }

        bool IsEnded { get; }

        float VideoLengthTotalMilliseconds { get; }

        float VideoLengthTotalSeconds { get; }

        float VideoLengthRemainingMilliseconds { get; }

        float VideoLengthRemainingSeconds { get; }

        float VideoCurrentTimeMilliseconds { get; set; }

        float VideoCurrentTimeSeconds { get; set; }

        float VideoCurrentTimePercentage { get; set; }

        int AudioVolumePercentage { get; set; }

        nint CurrentOutputWindowPointer { get; }

        float VideoPlaySpeed { get; set; }

        string LastExceptionMessage { get; }

        string? CurrentVideoPath { get; set; }

        float FrameRate { get; }

        int VideoHeight { get; }

        int VideoWidth { get; }

        void Initialize();

        void PassWindowPointer(nint hWnd);

        void Play();

        void Pause();

        void Stop();

        void StepForward();

        void StepBackward();
    }

    public class VlcPlayer : IVlcPlayer
    {
        private LibVLC? _libVLC;
        private MediaPlayer? _mediaPlayer;

        public bool IsInitialized { get; private set; } = false;

        public bool IsDisposed { get; private set; } = false;

        public string LastExceptionMessage { get; private set; } = string.Empty;

        private string _currentVideoPath = string.Empty;
        /// <summary>
        /// int.MinValue marks "no volume waiting"; the volume setter ignores it, so replaying it in
        /// Initialize does nothing.
        /// </summary>
        private int _attemptedVolumeSetting = int.MinValue;
        /// <summary>
        /// Zero marks "no window waiting"; PassWindowPointer ignores it.
        /// </summary>
        private nint _attemptedNewWindowPointer = IntPtr.Zero;
        private string _attemptedNewVideoPath = string.Empty;
        /// <summary>
        /// Held by each TryRun task while its action runs and by Dispose, so the engine and player
        /// are never released under a running action.
        /// </summary>
        private readonly object _runLock = new object();

        public VlcPlayer()
        {
        }

        public void PassWindowPointer(nint hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return;

            // Before Initialize (or after Dispose) the handle is only stored; Initialize passes it
            // on later.
            if (!CanProceed)
            {
                _attemptedNewWindowPointer = hWnd;
                return;
            }

            // Calls the native function with the player's native handle, bypassing the wrapper.
            libvlc_media_player_set_hwnd(_mediaPlayer.NativeReference, hWnd);
        }

        public void Dispose()
        {
            // Waits for a running TryRun action. Flags are cleared first so CanProceed turns false
            // and later TryRun calls do nothing. Initialize also refuses to run again once
            // IsDisposed is set.
            lock (_runLock)
            {
                IsInitialized = false;
                IsDisposed = true;

                // The player is released before the LibVLC instance it was created from.
                _mediaPlayer?.Dispose();
                _mediaPlayer = null;

                _libVLC?.Dispose();
                _libVLC = null;
            }
        }

        [DllImport("libvlc", CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_set_hwnd(nint mp, nint drawable);

        public nint CurrentOutputWindowPointer => _mediaPlayer?.Hwnd ?? IntPtr.Zero;

        public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;

        public bool IsSeekable => _mediaPlayer?.IsSeekable ?? false;

        public bool IsEnded => _mediaPlayer?.State == VLCState.Ended;

        public float VideoCurrentTimePercentage
        {
            // Position runs from 0 to 1, so 0.25 reads as 25; with no player the result is -1.
            get => _mediaPlayer?.Position * 100 ?? -1;
            set
            {
                // Converts percent to a 0..1 fraction and clamps it: 50 gives 0.5, 250 gives 1,
                // -10 gives 0.
                var toSet = Math.Min(Math.Max(0f, value / 100f), 1f);
                TryRun(() => _mediaPlayer!.Position = toSet);
            }
        }

        public float VideoLengthTotalMilliseconds => _mediaPlayer?.Media?.Duration ?? -1;

        public float VideoLengthTotalSeconds => VideoLengthTotalMilliseconds / 1000;

        public float VideoLengthRemainingMilliseconds => VideoLengthTotalMilliseconds - VideoCurrentTimeMilliseconds;

        public float VideoLengthRemainingSeconds => VideoLengthRemainingMilliseconds / 1000;

        public float VideoCurrentTimeMilliseconds
        {
            get
            {
                // Once the media has ended, the full length is reported, so the remaining time
                // works out to 0.
                if (_mediaPlayer?.Media?.State == VLCState.Ended)
                {
                    return VideoLengthTotalMilliseconds;
                }
                return _mediaPlayer?.Time ?? -1;
            }
            set
            {
                // With no media the total length is -1, so every value fails this check and
                // nothing is set.
                if (value < 0 || value > VideoLengthTotalMilliseconds) return;

                TryRun(() =>
                {
                    if (_mediaPlayer!.IsPlaying)
                    {
                        // The cast drops the fraction: 1500.7 ms seeks to 1500 ms.
                        _mediaPlayer.Time = (long)value;
                    }
                    else
                    {
                        _mediaPlayer.Time = (long)value;
                    }
                });
            }
        }

        public float VideoCurrentTimeSeconds
        {
            get => VideoCurrentTimeMilliseconds / 1000;
            set => VideoCurrentTimeMilliseconds = value * 1000;
        }

        public int AudioVolumePercentage
        {
            get => _mediaPlayer?.Volume ?? 100;
            set
            {
                // int.MinValue is the sentinel for "nothing waiting" and is ignored rather than
                // clamped to 0.
                if (value == int.MinValue)
                    return;

                if (!CanProceed)
                {
                    // The raw value is kept; clamping happens when Initialize replays it.
                    _attemptedVolumeSetting = value;
                    return;
                }

                // Clamps to 0..100: 150 becomes 100 and -5 becomes 0.
                var toSet = Math.Min(Math.Max(0, value), 100);
                // The check is skipped because CanProceed was tested just above.
                TryRun(
                () =>
                {
                    _mediaPlayer!.Volume = toSet;

                },
                true);
            }
        }

        public float VideoPlaySpeed
        {
            get => _mediaPlayer?.Rate ?? 1;
            set => TryRun(() => _mediaPlayer!.SetRate(value));
        }

        public string? CurrentVideoPath
        {
            get => _currentVideoPath;
            set => SetVideoPath(value);
        }

        public float FrameRate => _mediaPlayer?.Fps ?? -1;

        public int VideoHeight
        {
            get
            {
                uint w = 0;
                uint h = 0;
                // Asks for the size of video track 0; with no player, w and h stay 0.
                _mediaPlayer?.Size(0, ref w, ref h);
                // Size gives unsigned values, so they are capped at int.MaxValue before the cast.
                return (int)Math.Min(h, int.MaxValue);
            }
        }

        public int VideoWidth
        {
            get
            {
                uint w = 0;
                uint h = 0;
                _mediaPlayer?.Size(0, ref w, ref h);
                return (int)Math.Min(w, int.MaxValue);
            }
        }

        private bool CanProceed => IsInitialized && !IsDisposed;

        public void Initialize()
        {
            // Runs without the CanProceed check, since IsInitialized is still false at this point.
            TryRun(() =>
            {
                if (_libVLC != null || IsDisposed)
                    return;

                Core.Initialize();
                // Options ask for any hardware decoder, 300 ms of file caching, no title overlay,
                // and no skipped frames or IDCT steps.
                _libVLC = new LibVLC(new[] { "--avcodec-hw=any", "--file-caching=300", "--no-video-title-show", "--avcodec-skip-frame=0", "--avcodec-skip-idct=0" });
                _mediaPlayer = new MediaPlayer(_libVLC);

                // Set before replaying the stored settings so their CanProceed checks pass and
                // they are applied, not stored again.
                IsInitialized = true;
                PassWindowPointer(_attemptedNewWindowPointer);
                CurrentVideoPath = _attemptedNewVideoPath;
                AudioVolumePercentage = _attemptedVolumeSetting;
            },
            true);
        }

        public void Play()
        {
            // Plays only when initialized, not yet playing and not disposed. It calls the player
            // directly instead of through TryRun.
            if (!(!IsPlaying && IsInitialized) || IsDisposed)
                return;
            _mediaPlayer!.Play();
        }

        public void Pause()
        {
            if (!(IsPlaying && IsInitialized) || IsDisposed)
                return;

            _mediaPlayer!.SetPause(true);
        }

        public void Stop()
        {
            TryRun(() =>
            {
                _mediaPlayer!.Media.ParseStop();
                _mediaPlayer!.Stop();
            });
        }

        public void StepForward()
        {
            TryRun(() =>
            {
                // One frame lasts 1000 / Fps ms; at 25 fps that is 40 ms, so from 1000 ms it seeks
                // to 1040 ms. Pausing afterwards keeps that frame on screen.
                var timeToSet = System.TimeSpan.FromMilliseconds(VideoCurrentTimeMilliseconds + 1000f / _mediaPlayer!.Fps);
                _mediaPlayer.SeekTo(timeToSet);
                _mediaPlayer.SetPause(true);
            });
        }

        public void StepBackward()
        {
            TryRun(() =>
            {
                // Same frame length as StepForward, subtracted: at 25 fps, from 1000 ms it seeks
                // to 960 ms.
                var timeToSet = System.TimeSpan.FromMilliseconds(VideoCurrentTimeMilliseconds - 1000f / _mediaPlayer!.Fps);
                _mediaPlayer.SeekTo(timeToSet);
                _mediaPlayer.SetPause(true);
            });
        }

        private void SetVideoPath(string fullVideoPath)
        {
            // The same path or a file that does not exist leaves the current media unchanged.
            if (fullVideoPath == CurrentVideoPath || !System.IO.File.Exists(fullVideoPath))
                return;

            if (!CanProceed)
            {
                // Kept until Initialize replays it through CurrentVideoPath.
                _attemptedNewVideoPath = fullVideoPath;
                return;
            }

            TryRun(
            () =>
            {
                var newMedia = new Media(_libVLC!, new System.Uri(fullVideoPath));
                // Set inside the task, so CurrentVideoPath keeps its old value until the task
                // runs.
                _currentVideoPath = fullVideoPath;
                // Blocks the worker thread until the local parse finishes, then attaches the media
                // to the player.
                newMedia.Parse(MediaParseOptions.ParseLocal).Wait();
                _mediaPlayer!.Media = newMedia;
                // The player holds the media by a reference of its own, which it releases when the
                // next media replaces it or when the player is disposed.
                newMedia.Dispose();
            },
            true);
        }

        /// <summary>
        /// The action runs without waiting on a thread-pool task, and is skipped there once Dispose
        /// has run. A failure only updates LastExceptionMessage, and methodName takes the calling
        /// member's name automatically.
        /// </summary>
        private void TryRun(System.Action action, bool canSkipProceedCheck = false, [CallerMemberName] string? methodName = null)
        {
            if (!canSkipProceedCheck && !CanProceed)
                return;

            Task.Run(() =>
            {
                lock (_runLock)
                {
                    if (IsDisposed)
                        return;

                    try
                    {
                        action.Invoke();
                    }
                    catch (System.Exception ex) { LastExceptionMessage = GetExceptionMessage(ex, methodName); }
                }
            });
        }

        private string GetExceptionMessage(System.Exception ex, string methodName)
        {
            // Builds the method name, an @ sign, a local timestamp in day.month.year form with
            // ten-thousandths of a second, then the exception text.
            return $"{methodName}@{System.DateTime.Now:d.M.yyyy HH:mm:ss.ffff}: {ex.Message}";
        }
    }
}
