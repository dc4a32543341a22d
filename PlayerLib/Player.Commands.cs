/*
 * Drives a native player control for a MediaSource: opening, play, pause, stop, seeking, frame
 * stepping and scene search, with all times in microseconds. Seeks go through the m_CanSeek gate.
 * While a seek is in flight, a new target is parked in m_SeekTime, frame steps add up in
 * m_CountSteps, and play or pause requests are only recorded in playState. When the control
 * reports that a seek finished or failed, the status handler in the other part of the class calls
 * CheckNextSeek, which reopens the gate and sends whatever was parked. Stop and step commands that
 * arrive during a scene search stop the search and record the command in _actionAfterSeek for
 * CheckNextAction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using AxPlayerMSLib;
using System.Windows.Forms;
using FMMediaSourceLib;
using FMMediaFormatsLib;

namespace PlayerLib
{
    public partial class Player : UserControl, INotifyPropertyChanged, IDisposable
    {
        #region Declarations

        /// <summary>
        /// Command to replay once the current scene search or seek ends. CheckNextSeek handles
        /// Close and CheckNextAction handles the rest, and each resets it to None.
        /// </summary>
        public ActionAfterSeek _actionAfterSeek = ActionAfterSeek.None;

        /// <summary>
        /// Seek target in microseconds, parked while another seek is in flight; -1 means nothing is
        /// pending. CheckNextSeek sends it, and a seek sent by SeekTo clears it.
        /// </summary>
        public Int64 m_SeekTime = -1;

        /// <summary>
        /// Duration of a frame
        /// </summary>
        private Int64 m_FrameDur;

        /// <summary>
        /// Last known position in microseconds. It is set from the control's time reports and to
        /// the requested target when a seek is sent or parked. After a seek to the end it holds
        /// Int64.MaxValue until CheckNextSeek replaces it with the control's CTime.
        /// </summary>
        private Int64 m_CurrentTime;

        /// <summary>
        /// One-shot flag armed by CheckNextSeek; the next time report from the control raises
        /// MustSetSliderBinding and clears it.
        /// </summary>
        private bool mustSet;

        /// <summary>
        /// Seek gate: 1 means a new seek may be sent to the control, 0 means one is in flight. It
        /// reopens in CheckNextSeek or when the control rejects a seek.
        /// </summary>
        private volatile int m_CanSeek = 1;
        /// <summary>
        /// Net count of frame steps requested: +1 for each forward step and -1 for each back step.
        /// CheckNextSeek turns it into a seek, and SeekTo resets it to 0 once the control has
        /// answered.
        /// </summary>
        public Int64 m_CountSteps = 0;
        public bool IsSeeking { get { return m_CanSeek == 0; } }

        /// <summary>
        /// Set only after the control accepts SceneSearchStart, and cleared by the status handler
        /// when the search ends or fails, not by SceneSearchStop.
        /// </summary>
        public bool IsSearching = false;

        #endregion

        /// <summary>
        /// Every trace call reads traceSwitch, so passing null makes the first method that traces
        /// throw a NullReferenceException.
        /// </summary>
        public Player(TraceSwitch traceSwitch)
        {
            InitializeComponent();
            this.ATraceSwitch = traceSwitch;
        }

        /// <summary>
        /// Closes the player and releases the control. With a seek in flight, both are deferred,
        /// and CheckNextSeek does them when that seek completes.
        /// </summary>
        public void Dispose()
        {            
            if (m_CanSeek == 1)
            {
                Close();
                base.Dispose();
            }
            else
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Set mustClose to player", "Player");
                _actionAfterSeek = ActionAfterSeek.Close;
            }
        }

        /// <summary>
        /// Derives the frame duration in microseconds from the video codec's frame rate and rounds
        /// the truncated quotient up by one: at 29.97 fps, 1000000 / 29.97 = 33366.7, truncated to
        /// 33366 and stored as 33367. Without a codec format it falls back to 40000, one frame at
        /// 25 fps. Callers subtract the extra 1 where they need the plain frame length.
        /// </summary>
        private void SetFrameDur()
        {
            const int videoTrack = 16;
            // The cast throws InvalidCastException if the returned format is not a
            // FormatCodecVideo; a null result passes the cast and takes the fallback branch.
            FormatCodecVideo codec =
                (FormatCodecVideo)Source.GetTrackCodecFormat(videoTrack, 0);

            if (codec != null)
            {
                m_FrameDur = (Int64)(1000000.0 / codec.FrameRate);
                m_FrameDur++;
            }
            else
            {
                m_FrameDur = 40000;
            }
        }

        #region API functions
        

        /// <summary>
        /// Opening of the source
        /// </summary>
        /// <param name="source">Source</param>
        public Boolean Open(MediaSource source, Int64 time)
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Open function begin", "Player");
            
            // Source is assigned before the control opens it, because SetFrameDur reads it. It
            // stays assigned even when the open below fails.
            Source = source;
            
            SetFrameDur();

            Trace.WriteLineIf(ATraceSwitch.TraceInfo, Source.Duration);

            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "fmplayer.Open()", "Player");

            if (!fmplayerUC.Open(source, time))
            {
                Trace.WriteLineIf(ATraceSwitch.TraceWarning, "Open function end: not opened", "Player");
                return false;
            }

            // Bindings are refreshed only after a successful open. time is the start position in
            // microseconds, for example 5,000,000 for five seconds.
            m_CurrentTime = time;

            OnPropertyChanged("CurrentTimeInPercent");
            OnPropertyChanged("CurrentTime");
            OnPropertyChanged("CurrentTimeString");
            if (CurrentTimeChange != null)
                CurrentTimeChange();
            
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Open function end: opened", "Player");

            return true;
        }

        public Boolean Open(MediaSource source)
        {
            return Open(source, 0);
        }

        public bool Play()
        {
            // Returns false when nothing is loaded. A running scene search is stopped instead of
            // starting playback, and the call returns false. While a seek is in flight, playback
            // is only recorded in playState and CheckNextSeek starts it when the seek completes,
            // so true here does not mean playback has begun.
            if (fmplayerUC.LoadState == (int)LoadState.Loaded)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Try play", "Player");
                if (IsSearching)
                {

                    SceneSearchStop();
                    return false;
                }
                else if (m_CanSeek == 1)
                {
                    Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play", "Player");
                    if (fmplayerUC.Play())
                        return true;
                    Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play returns false", "Player");
                    return false;
                }
                else
                {
                    playState = PlayerLib.PlayState.Play;
                    return true;
                }
            }
            return false;
        }

        public bool Play(TimeSpan time)
        {
            // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds: 2 seconds is
            // 20,000,000 ticks and seeks to 2,000,000. True only means the seek with playback
            // afterwards was requested.
            if (fmplayerUC.LoadState == (int)LoadState.Loaded)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play (seek to "+time.ToString()+")", "Player");
                SeekTo(time.Ticks / 10, PlayerLib.PlayState.Play);
                return true;
            }
            return false;
        }

        public void Pause()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Pause "+ fmplayerUC.LoadState, "Player");
            // Follows the same pattern as Play: a scene search is stopped instead of pausing, and
            // during a seek the request is only recorded, so CheckNextSeek leaves playback paused.
            if (fmplayerUC.LoadState == (int)LoadState.Loaded)
            {
                if (IsSearching == true)
                    SceneSearchStop();
                else if (m_CanSeek == 1)
                    fmplayerUC.Pause();
                else
                    playState = PlayerLib.PlayState.Pause;
            }
        }        

        public void Stop()
        {
            if (fmplayerUC.LoadState == (int)LoadState.Loaded)
            {
                // Acts only in the play, stop or pause states. During a scene search the stop is
                // deferred, and CheckNextAction calls Stop again once the control reports that the
                // search ended.
                if (fmplayerUC.PlayState == (Int32)PlayState.Play
                    || fmplayerUC.PlayState == (Int32)PlayState.Stop
                    || fmplayerUC.PlayState == (Int32)PlayState.Pause)
                {
                    Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Stop", "Player");
                    if (IsSearching)
                    {
                        _actionAfterSeek = ActionAfterSeek.Stop;
                        SceneSearchStop();
                    }
                    else
                    {
                        fmplayerUC.Stop();

                        // The position is set here rather than read back from the control, so
                        // bindings show 0 at once.
                        m_CurrentTime = 0;

                            OnPropertyChanged("CurrentTime");
                            OnPropertyChanged("CurrentTimeInPercent");
                            if (CurrentTimeChange != null)
                                CurrentTimeChange();
                    }
                }
            }
        }

        public void Close()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Close", "Player");
            fmplayerUC.Close();
            this.Controls.Remove(fmplayerUC);
        }

        public void SeekTo(TimeSpan time)
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "SeekTo(TimeSpan time) function", "Player");
            // Converts 100 ns ticks to microseconds, as in Play(TimeSpan).
            SeekTo(time.Ticks / 10);
        }

        private void SeekTo(Int64 time)
        {
            // Keeps the current mode: a seek made while playing resumes playback, and in any other
            // state it ends paused.
            PlayState playAfter = PlayState.Pause;
            if (fmplayerUC.PlayState == (Int32)PlayState.Play)
                playAfter = PlayState.Play;
            SeekTo(time, playAfter);
        }

        private void SeekTo(Int64 time, PlayState play, Boolean exact = false)
        {
            // Sends one seek to the control or, if one is already in flight, parks it. exact skips
            // the clamping so that frame boundaries reported by the control are used as given.
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Seek to function enter: SeekTime = " + TimeSpan.FromTicks(time * 10) + " playState = " + play, "Player");
            
            
            // Stopping the search closes the gate, so this request falls through to the parking
            // branch below instead of being sent now.
            if (IsSearching)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Seek to function enter: player is searching, stop it", "Player");
                SceneSearchStop();
                m_CanSeek = 0;
            }



            if (m_CanSeek == 1)
            {
                // The gate closes first, so any seek that arrives before the control reports
                // completion gets parked.
                m_CanSeek = 0;

                if (fmplayerUC.LoadState == (int)LoadState.Loaded)
                {
                    Int64 timeFixed;
                    playState = play;

                    if (exact)
                        timeFixed = time;
                    else
                    {
                        // Clamps the target to [0, Duration]. A target inside the last frame,
                        // above Duration - m_FrameDur + 1, becomes Int64.MaxValue to seek to the
                        // end: with Duration 10,000,000 and m_FrameDur 40,001, any target above
                        // 9,960,000 does so.
                        timeFixed = Math.Min(time, Source.Duration);
                        timeFixed = Math.Max(timeFixed, 0);
                        if (timeFixed > Source.Duration - m_FrameDur + 1)
                        {
                            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Seek to end", "Player");
                            timeFixed = Int64.MaxValue;
                        }
                    }
                    Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Seek to " + timeFixed, "Player");
                    // On acceptance the parked target and step count are cleared and the target
                    // becomes the shown position. The gate stays closed until the control reports
                    // that the seek finished.
                    if (fmplayerUC.SeekTo(timeFixed))
                    {
                        m_SeekTime = -1;
                        m_CountSteps = 0;
                        m_CurrentTime = timeFixed;
                        Trace.WriteLineIf(ATraceSwitch.TraceInfo, "SeekTo returns true", "Player");
                    }
                    else
                    {
                        Trace.WriteLineIf(ATraceSwitch.TraceInfo, "SeekTo returns false", "Player");
                        
                        m_SeekTime = -1;
                        m_CountSteps = 0;

                        // A rejected seek never reports completion, so the gate is reopened here
                        // and the requested playback resumed, as the tail of CheckNextSeek does.
                        m_CanSeek = 1;
                        if (playState == PlayState.Play)
                        {
                            playState = PlayState.Pause;
                            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play after invalid seek", "Player");
                            if (!fmplayerUC.Play())
                            {
                                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play returned false", "Player");
                            }
                        }

                        if (MustSetSliderBinding != null)
                        {
                            MustSetSliderBinding();
                        }
                    }
                }
            }
            else
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "SeekTo m_CanSeek!=1", "Player");
                if (fmplayerUC.LoadState == (int)LoadState.Loaded)
                {
                    // The latest request wins: only the newest target and mode are kept, and
                    // m_CurrentTime shows the target at once.
                    playState = play;
                    m_SeekTime = time;
                    m_CurrentTime = time;
                }                
            }
            
        }

        public void Step(byte forward)
        {

            // forward == 1 steps forward and any other value steps back. Steps are skipped when
            // the position is already at 100 or 0 percent.
            if (fmplayerUC.LoadState == (int)LoadState.Loaded)
            {
                if (forward == 1)
                {
                    if (CurrentTimeInPercent < 100.0)
                    {
                        StepForward();
                    }
                }
                else
                {
                    if (CurrentTimeInPercent > 0.0)
                    {
                        StepBack();
                    }
                }

            }
        }
        private void StepBack()
        {
            // newTime only goes to the trace; the seek target comes from the frame bounds below.
            Int64 newTime = (m_SeekTime != -1 ? m_SeekTime : m_CurrentTime) - (m_FrameDur - 1);
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step back to " + newTime + " m_SeekTime = " + m_SeekTime + " m_CurrentTime = " + m_CurrentTime + " m_FrameDur = " + m_FrameDur, "Player");
            // The step is counted before the gate check, so a step requested during a seek is kept
            // and applied by CheckNextSeek.
            m_CountSteps--;
            if (IsSearching == true)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step back, Stop screen searching", "Player");
                _actionAfterSeek = ActionAfterSeek.StepBack;
                SceneSearchStop();
            }
            else if (m_CanSeek == 1)
            {
                TimeSpan start, stop;
                CurrentTimeStartEndFrame(out start, out stop);
                // Seeking 1 microsecond before the current frame's start lands in the previous
                // frame and is sent exact. Without frame bounds it goes back one frame length,
                // which is m_FrameDur minus the extra 1 added in SetFrameDur.
                if (start != TimeSpan.FromTicks(-1))
                    SeekTo(start.Ticks / 10 - 1, PlayerLib.PlayState.Pause, true);
                else
                    SeekTo(m_CurrentTime - m_FrameDur + 1, PlayerLib.PlayState.Pause);
            }
        }
        private void StepForward()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step forward - begin function", "Player");
            // As in StepBack, the step is counted first, so a step made during a seek survives in
            // m_CountSteps.
            m_CountSteps++;
            if (IsSearching)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step forward - Stop screen searching", "Player");
                _actionAfterSeek = ActionAfterSeek.StepForward;
                SceneSearchStop();
            }
            else if (m_CanSeek == 1)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step forward, can seek", "Player");
                TimeSpan start, stop;
                CurrentTimeStartEndFrame(out start, out stop);
                // The current frame's end is where the next frame starts. Without frame bounds,
                // one m_FrameDur is added instead.
                if (stop != TimeSpan.FromTicks(-1))
                    SeekTo(stop.Ticks / 10, PlayerLib.PlayState.Pause, true);
                else
                    SeekTo(m_CurrentTime + m_FrameDur, PlayerLib.PlayState.Pause);
            }
            else
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Step forward, can not seek", "Player");
            }
        }
        public void StopSeek()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Stop seek", "Player");            
            // Drops only the parked target; pending steps and the seek in flight are unaffected.
            m_SeekTime = -1;
        }

        #endregion

    public void Refresh()
    {
        // Declared without override, so it hides Control.Refresh and runs only when called through
        // a Player reference.
        fmplayerUC.Refresh();
    }

        #region Painting

        /// <param name="width"> width </param>
        /// <param name="height"> height </param>
        public void SetSize(int width, int height)
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "fmplayer.SetSize", "Player");
            // Width and height are passed to the control as 16-bit values.
            this.fmplayerUC.SetSize((short)width, (short)height);
        }

        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            this.fmplayerUC.Visible = visible;
        }
        #endregion

        #region Audio
        /// <param name="audioIndex"></param>
        /// <returns></returns>
        public bool SetAudio(byte audioIndex)
        {
            return fmplayerUC.SetAudio(audioIndex);
        }
        #endregion

        private void fmplayer_ButtonDblL(object sender, _DPlayerMSEvents_ButtonDblLEvent e)
        {
            // A left double-click on the video raises Maximized.
            if (Maximized != null)
                Maximized();
        }

        public bool SceneSearchStart()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "ScreenSearch", "Player");

            
            // Playback is paused before the search starts, so the player stays paused if the
            // control then refuses the search.
            if (fmplayerUC.PlayState == (Int32)PlayerLib.PlayState.Play)
                Pause();
            if (fmplayerUC.SceneSearchStart())
            {
                IsSearching = true;
                if (SceneSearchingCnange != null)
                    SceneSearchingCnange(true);
                return true;
            }
            return false;
        }

        public bool SceneSearchStop()
        {
            // Only asks the control to stop and notifies listeners. IsSearching stays true until
            // the control's status report arrives, which is also when CheckNextAction replays any
            // deferred command.
            if (fmplayerUC.SceneSearchStop())
            {
                if (SceneSearchingCnange != null)
                    SceneSearchingCnange(false);
                return true;
            }
            return false;
        }
    }
}
