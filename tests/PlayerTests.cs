using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FMMediaFormatsLib;
using FMMediaSourceLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerLib.Tests
{
    /// <summary>
    /// Drives Player as a host does, on the stand-in native player, pumping the message loop until
    /// the awaited event.
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// One second in player units, which are microseconds.
        /// </summary>
        private const long Second = 1000000;

        /// <summary>
        /// A frame rate of zero or less gives no video format, so the source's GetTrackCodecFormat
        /// returns null; the default 25 frames per second gives 40,000-unit frames.
        /// </summary>
        private static MediaSource Source(long duration, double framesPerSecond = 25)
        {
            return new MediaSource(duration, framesPerSecond > 0 ? new FormatCodecVideo(framesPerSecond) : null);
        }

        /// <summary>
        /// Fails the test unless Open returns true and Loaded arrives within Until's time limit.
        /// </summary>
        private static Player Opened(MediaSource source, long time = 0)
        {
            Player player = new Player(new TraceSwitch("Player", "tests"));
            bool loaded = false;
            player.Loaded += () => loaded = true;
            Assert.True(player.Open(source, time));
            Assert.True(Until(() => loaded));
            return player;
        }

        private static bool Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(2);
            }
            return condition();
        }

        /// <summary>
        /// One unit is 10 ticks of 100 ns: for example, 40,000 units become 400,000 ticks, which is
        /// 40 ms.
        /// </summary>
        private static TimeSpan Units(long units)
        {
            return TimeSpan.FromTicks(units * 10);
        }

        private static void SeekAndWait(Player player, long units)
        {
            player.SeekTo(Units(units));
            Assert.True(Until(() => !player.IsSeeking));
        }

        #region Jobs

        [Fact]
        public void OpenLoadsTheSourceAtTheStartTimeAndAnEmptySourceFails()
        {
            Player player = Opened(Source(10 * Second), 2 * Second);
            Assert.Equal(Units(10 * Second), player.SourceDuration);
            Assert.Equal(Units(40001), player.FrameDur);
            Assert.Equal(Units(2 * Second), player.CurrentTime);

            // With no video track, FrameDur is expected to be 40,000 units.
            Assert.Equal(Units(40000), Opened(Source(10 * Second, 0)).FrameDur);

            string error = null;
            player.Error += text => error = text;
            Assert.False(player.Open(Source(0)));
            Assert.True(Until(() => error != null));

            // With no Error subscriber, the error is only traced and what follows it still arrives.
            Player unheard = new Player(new TraceSwitch("Player", "tests"));
            bool loaded = false;
            unheard.Loaded += () => loaded = true;
            Assert.False(unheard.Open(Source(0)));
            // A failed Open is expected not to block a later Open on the same Player.
            Assert.True(unheard.Open(Source(10 * Second)));
            Assert.True(Until(() => loaded));
        }

        [Fact]
        public void PlayPauseAndStop()
        {
            Player player = Opened(Source(10 * Second));
            int stoped = 0, timeChanges = 0;
            List<string> changed = new List<string>();
            player.Stoped += () => stoped++;
            player.CurrentTimeChange += () => timeChanges++;
            player.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // PlayState changes within the call, before the native control reports anything.
            Assert.True(player.Play());
            Assert.Equal(PlayState.Play, player.PlayState);
            Assert.True(Until(() => player.CurrentTime > TimeSpan.FromMilliseconds(100)));
            Assert.True(timeChanges > 0);
            Assert.Contains("CurrentTime", changed);

            player.Pause();
            Assert.Equal(PlayState.Pause, player.PlayState);
            player.Stop();
            Assert.Equal(PlayState.Stop, player.PlayState);
            Assert.True(Until(() => stoped == 3));
            Assert.Equal(TimeSpan.Zero, player.CurrentTime);
        }

        [Fact]
        public void SeekByTimeByPercentAndPlayFromATime()
        {
            Player player = Opened(Source(10 * Second));
            int seekEnds = 0;
            player.SeekStatusChange += begin => { if (!begin) seekEnds++; };

            player.SeekTo(Units(3 * Second));
            Assert.True(Until(() => seekEnds == 1));
            Assert.Equal(Units(3 * Second), player.CurrentTime);

            // Fifty percent of 10 s is 5,000,000 units.
            player.CurrentTimeInPercent = 50;
            Assert.True(Until(() => seekEnds == 2));
            Assert.Equal(Units(5 * Second), player.CurrentTime);

            // Play with a time seeks there first and then plays, so the position is read somewhere
            // after 1 s and before 2 s.
            Assert.True(player.Play(Units(Second)));
            Assert.True(Until(() => seekEnds == 3));
            Assert.Equal(PlayState.Play, player.PlayState);
            Assert.InRange(player.CurrentTime, Units(Second), Units(2 * Second));
        }

        [Fact]
        public void StepsMoveOneFrame()
        {
            Player player = Opened(Source(10 * Second), Second);
            player.Step(1);
            Assert.True(Until(() => !player.IsSeeking));
            // Forward from 1 s lands on the next frame's start, 1,040,000 units. Back from there
            // lands one unit before that start, 1,039,999.
            Assert.Equal(Units(Second + 40000), player.CurrentTime);
            player.Step(0);
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(Units(Second + 39999), player.CurrentTime);

            // Without a video track, a step is expected to move by FrameDur alone.
            Player noVideo = Opened(Source(10 * Second, 0), Second);
            noVideo.Step(1);
            Assert.True(Until(() => !noVideo.IsSeeking));
            Assert.Equal(Units(Second) + noVideo.FrameDur, noVideo.CurrentTime);
        }

        [Fact]
        public void SceneSearchStartsAndStops()
        {
            Player player = Opened(Source(10 * Second));
            List<bool> searching = new List<bool>();
            player.SceneSearchingCnange += isSearching => searching.Add(isSearching);

            Assert.True(player.SceneSearchStart());
            Assert.True(player.IsSearching);
            Assert.Equal(new[] { true }, searching);
            Assert.True(Until(() => player.CurrentTime > TimeSpan.Zero));

            Assert.True(player.SceneSearchStop());
            Assert.True(Until(() => !player.IsSearching));
            Assert.False(searching[searching.Count - 1]);
        }

        [Fact]
        public void SoundSettingsReachThePlayer()
        {
            Player player = new Player(new TraceSwitch("Player", "tests"));
            Assert.False(player.SetAudio(1));
            player.Volume = 40;
            player.Mute = true;
            // Volume and Mute are expected to reach the native control before any source is
            // opened, while SetAudio refuses until one is loaded.
            Assert.Equal(40, player.player.Volume);
            Assert.True(player.player.Mute);

            player = Opened(Source(10 * Second));
            Assert.True(player.SetAudio(1));
        }

        [Fact]
        public void CloseAndDisposeWaitForASeekInFlight()
        {
            Player player = Opened(Source(10 * Second));
            bool closed = false;
            player.Closed += () => closed = true;
            player.Close();
            Assert.True(Until(() => closed));
            // Once Closed has arrived, the native control is expected to be gone from Player's
            // Controls.
            Assert.False(player.Controls.Contains(player.player));
            player.Dispose();
            Assert.True(player.IsDisposed);
            Assert.True(player.player.IsDisposed);

            player = Opened(Source(10 * Second));
            closed = false;
            player.Closed += () => closed = true;
            player.SeekTo(Units(3 * Second));
            // Disposing during a seek is expected to keep the native control until the seek ends,
            // then close it; the position still reads the 3 s target.
            player.Dispose();
            Assert.True(player.Controls.Contains(player.player));
            Assert.True(Until(() => closed));
            Assert.Equal(Units(3 * Second), player.CurrentTime);
            Assert.False(player.Controls.Contains(player.player));
            Assert.True(player.IsDisposed);
            Assert.True(player.player.IsDisposed);
        }

        [Fact]
        public void DoubleClickOnThePictureAsksToMaximize()
        {
            Player player = new Player(new TraceSwitch("Player", "tests"));
            bool maximized = false;
            player.Maximized += () => maximized = true;
            typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(player.player, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0) });
            Assert.True(maximized);
        }

        [Fact]
        public void TimeIsReportedAsTextAndPercent()
        {
            Player player = new Player(new TraceSwitch("Player", "tests"));
            Assert.Equal(0.0, player.CurrentTimeInPercent);
            List<string> changed = new List<string>();
            player.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            bool loaded = false;
            player.Loaded += () => loaded = true;

            // 65,500,000 units is 65.5 s: the text is expected to drop the fraction ("00:01:05"),
            // and the percent is 65.5 of 100 s.
            Assert.True(player.Open(Source(100 * Second), 65500000));
            Assert.True(Until(() => loaded));
            Assert.Contains("SourceDuration", changed);
            Assert.Equal("00:01:05", player.CurrentTimeString);
            Assert.Equal(65.5, player.CurrentTimeInPercent, 6);
        }

        #endregion

        #region Rules

        [Fact]
        public void SeeksAreClampedToTheSource()
        {
            Player player = Opened(Source(10 * Second), 3 * Second);
            // A target of -1 s is expected to land at zero, and 9,990,000 units, 10,000 before the
            // end, on the end itself.
            SeekAndWait(player, -Second);
            Assert.Equal(TimeSpan.Zero, player.CurrentTime);
            SeekAndWait(player, 9990000);
            Assert.Equal(Units(10 * Second), player.CurrentTime);
        }

        [Fact]
        public void WhileSeekingOnlyTheLastRequestIsKept()
        {
            Player player = Opened(Source(10 * Second));
            List<TimeSpan> positions = new List<TimeSpan>();
            player.CurrentTimeChange += () => positions.Add(player.CurrentTime);
            // The 1 s seek starts at once. The 2 s request is replaced by 3 s while the first seek
            // runs, so CurrentTimeChange sees only 1 s and 3 s.
            player.SeekTo(Units(Second));
            player.SeekTo(Units(2 * Second));
            player.SeekTo(Units(3 * Second));
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(new[] { Units(Second), Units(3 * Second) }, positions);

            player.SeekTo(Units(4 * Second));
            player.SeekTo(Units(5 * Second));
            // StopSeek drops the waiting 5 s request. Play during the 4 s seek returns true but
            // leaves Pause until that seek ends. The upper bound shows the 5 s seek never ran.
            player.StopSeek();
            Assert.True(player.Play());
            Assert.Equal(PlayState.Pause, player.PlayState);
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(PlayState.Play, player.PlayState);
            Assert.InRange(player.CurrentTime, Units(4 * Second), Units(5 * Second - 1));
        }

        [Fact]
        public void StepsWhileBusyAreOneSeek()
        {
            Player player = Opened(Source(10 * Second));
            player.SeekTo(Units(Second));
            // Steps made during the 1 s seek are expected to merge into one move: 1,000,000 + 3 ×
            // 40,001 = 1,120,003 units.
            player.Step(1);
            player.Step(1);
            player.Step(1);
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(Units(Second + 3 * 40001), player.CurrentTime);
        }

        [Fact]
        public void StepsStopAtTheEdges()
        {
            Player player = Opened(Source(10 * Second));
            // At zero a step back starts no seek; at the end a step forward starts none.
            player.Step(0);
            Assert.False(player.IsSeeking);
            SeekAndWait(player, 10 * Second);
            player.Step(1);
            Assert.False(player.IsSeeking);

            // 20,000 units lies inside the first frame (0 to 40,000), so a step back is expected
            // to leave the position where it is.
            player = Opened(Source(10 * Second), 20000);
            player.Step(0);
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(Units(20000), player.CurrentTime);
        }

        [Fact]
        public void CommandsDuringASceneSearchRunWhenItEnds()
        {
            Player player = Opened(Source(10 * Second));
            player.SceneSearchStart();
            Assert.True(Until(() => player.CurrentTime > TimeSpan.Zero));
            // Stop during a search is deferred: PlayState changes only when the search ends, and
            // the position then returns to zero.
            player.Stop();
            Assert.NotEqual(PlayState.Stop, player.PlayState);
            Assert.True(Until(() => !player.IsSearching));
            Assert.Equal(PlayState.Stop, player.PlayState);
            Assert.Equal(TimeSpan.Zero, player.CurrentTime);

            player.SceneSearchStart();
            // Play during a search returns false, and no playback follows when the search ends.
            Assert.False(player.Play());
            Assert.True(Until(() => !player.IsSearching));
            Assert.NotEqual(PlayState.Play, player.PlayState);

            int seekEnds = 0;
            player.SeekStatusChange += begin => { if (!begin) seekEnds++; };
            player.SceneSearchStart();
            // SeekTo during a search ends the search and then seeks, with exactly one seek end
            // reported.
            player.SeekTo(Units(2 * Second));
            Assert.True(Until(() => !player.IsSearching && !player.IsSeeking));
            Assert.Equal(Units(2 * Second), player.CurrentTime);
            Assert.Equal(1, seekEnds);

            player.SceneSearchStart();
            Assert.True(Until(() => player.CurrentTime > Units(2 * Second)));
            // A step during a search is expected to land on a frame start, a multiple of 40,000
            // units.
            player.Step(1);
            Assert.True(Until(() => !player.IsSearching && !player.IsSeeking));
            Assert.Equal(0, player.CurrentTime.Ticks / 10 % 40000);

            player.SceneSearchStart();
            Assert.True(Until(() => !player.IsSearching));
            Assert.Equal(Units(10 * Second), player.CurrentTime);
        }

        [Fact]
        public void PauseWhileSeekingKeepsThePlayerPaused()
        {
            Player player = Opened(Source(10 * Second));
            // A Pause made while a seek runs, after Play, is expected to leave the player paused
            // once the seek ends.
            player.Play();
            player.SeekTo(Units(2 * Second));
            player.Pause();
            Assert.True(Until(() => !player.IsSeeking));
            Assert.Equal(PlayState.Pause, player.PlayState);
        }

        #endregion
    }
}
