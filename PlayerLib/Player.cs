/*
 * Holds the Player's events, bindable properties and the handlers for the native control's time
 * and status notifications. Times are kept in microseconds and become TimeSpan ticks by
 * multiplying by 10, and property changes are announced through INotifyPropertyChanged for data
 * binding. fmplayer_CurrentTime refreshes the position. fmplayer_StatusChange turns load, play,
 * error and seek-step status codes into events, ends scene searches and calls CheckNextSeek when a
 * seek completes or fails. CheckNextSeek reopens the seek gate, sends any parked seek or pending
 * frame steps, then restores playback and tells listeners the seek is over.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace PlayerLib
{
    public partial class Player : UserControl, INotifyPropertyChanged
    {

        #region Declarations

        public delegate void StateChangeHandler();
        public delegate void ErrorEventHandler(String errorText);
        public delegate void SeekStatusChangeHandler(Boolean begin);
        public delegate void SceneSearchingChangedHandler(Boolean IsSearching);

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the property name so bindings read the value again; nothing
        /// happens when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        public event ErrorEventHandler Error;
        public event StateChangeHandler Loaded;
        public event StateChangeHandler Stoped;
        public event StateChangeHandler Closed;
        public event StateChangeHandler Maximized;
        public event StateChangeHandler CloseFormQuery;
        /// <summary>
        /// Raised when a seek settles or is rejected, and once on the next time report after
        /// mustSet is armed.
        /// </summary>
        public event StateChangeHandler MustSetSliderBinding; 
        public event StateChangeHandler CurrentTimeChange;
        /// <summary>
        /// In this code it is only raised with false, at the end of CheckNextSeek.
        /// </summary>
        public event SeekStatusChangeHandler SeekStatusChange;
        public event SceneSearchingChangedHandler SceneSearchingCnange;


        /// <summary>
        /// Set by the constructor and read by every trace call.
        /// </summary>
        TraceSwitch ATraceSwitch;
        #endregion

        /// <summary>
        /// Setting it replaces only the field; the event handlers and the Controls entry stay with
        /// the old control.
        /// </summary>
        public AxPlayerMSLib.AxPlayerMS player
        {
            get { return fmplayerUC; }
            set { fmplayerUC = value; }
        }

        #region Current time

        /// <summary>
        /// Set by Open and null until then. The CurrentTimeInPercent getter and SourceDuration
        /// return 0 while it is null.
        /// </summary>
        FMMediaSourceLib.MediaSource Source = null;


        /// <summary>
        /// Direct access to the parked seek target in microseconds; -1 means none, and
        /// CheckNextSeek sends any other value.
        /// </summary>
        public long SeekTime
        {
            get { return m_SeekTime; }
            set { m_SeekTime = value; }
        }

        /// <summary>
        /// Includes the rounding increment from SetFrameDur, so at 25 fps this is 40,001
        /// microseconds.
        /// </summary>
        public TimeSpan FrameDur
        {
            get { return TimeSpan.FromTicks(m_FrameDur * 10); }
        }
        

        public TimeSpan CurrentTime
        {
            // Microseconds times 10 gives TimeSpan ticks. Setting the property seeks through
            // SeekTo and keeps the play or pause mode.
            get { return TimeSpan.FromTicks(m_CurrentTime * 10); }

            set
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "CurrentTime set property", "Player");
                SeekTo(value.Ticks / 10);
            }
        }

        public string CurrentTimeString
        {
            get { 
                // TimeSpan.ToString starts with hh:mm:ss, so the first 8 characters drop the
                // fraction: 65.5 seconds gives 00:01:05.5000000 and shows 00:01:05.
                return TimeSpan.FromTicks(m_CurrentTime * 10).ToString().Substring(0, 8); }
        }

        public double CurrentTimeInPercent
        {
            get
            {
                // For example, 30 s into a 120 s source gives 25.0.
                if (Source != null)
                    return 100.0 * m_CurrentTime / Source.Duration;
                else return 0.0;
            }
            set
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "CurrentTimeInPercent set property", "Player");
                // Works as the inverse of the getter: 25 on a 120 s source seeks to 30,000,000
                // microseconds, and negative values clamp to 0. Unlike the getter, it reads Source
                // without a null check.
                SeekTo(Math.Max((long)(value / 100.0 * Source.Duration) , 0));               
            }
        }

        public void CurrentTimeStartEndFrame(out TimeSpan startFrame, out TimeSpan stopFrame)
        {
            // Asks the control for the current frame's start and end in microseconds and returns
            // them as TimeSpans. On failure both are TimeSpan.FromTicks(-1), the value the step
            // code compares against.
            Int64 start = -1, stop = -1, now = -1;
            if (this.player.GetCurrentTimeFrame(ref start, ref stop, ref now))
            {
                startFrame = TimeSpan.FromTicks(start * 10);
                stopFrame = TimeSpan.FromTicks(stop * 10);
            }
            else
            {
                startFrame = TimeSpan.FromTicks(-1);
                stopFrame = TimeSpan.FromTicks(-1);
            }
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "CurrentTimeStartFrame = " + start + " stop = " + stop + " now = " + now, "Player");
        }

        private void tmPlay_Tick(object sender, EventArgs e)
        {
            // Polls the control's CTime and raises the same notifications as a time report, plus
            // CurrentTimeChange.
            m_CurrentTime = fmplayerUC.CTime;
            OnPropertyChanged("CurrentTime");
            OnPropertyChanged("CurrentTimeInPercent");
            OnPropertyChanged("CurrentTimeString");
            if (CurrentTimeChange != null)
                CurrentTimeChange();
        }

        #endregion

        public PlayState PlayState
        {
            get
            {
                // Reads the control's actual state, which does not show a play or pause requested
                // during a seek; the playState field holds that.
                return ((PlayState)fmplayerUC.PlayState);
            }
        }

        public LoadState LoadState
        {
            get
            {
                return ((LoadState)fmplayerUC.LoadState);
            }
        }

        /// <summary>
        /// Mode to apply once the seek in flight settles. Play, Pause and SeekTo write it, and
        /// CheckNextSeek uses it to decide whether to start playback.
        /// </summary>
        PlayState playState = PlayState.Pause;

        public void Update()
        {
            // Brings the requested mode back in line with the control's actual state before
            // repainting.
            playState = this.PlayState;
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "before player repaint", "Player");
            fmplayerUC.Repaint();
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "after player repaint", "Player");
        }

        public void Flush()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "player flush begin", "Player");
            fmplayerUC.Flush();
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "player flush end", "Player");
        }

        public TimeSpan SourceDuration
        {
            get
            {
                // Returns zero before Open. Bindings learn of changes through UpdateDuration or
                // the Loaded status.
                if (Source != null)
                    return TimeSpan.FromTicks(Source.Duration * 10);
                else return TimeSpan.Zero;
            }
        }

        public void UpdateDuration()
        {
            OnPropertyChanged("SourceDuration");
        }

        public bool Mute
        {
            get
            {
                // Without a control, Mute reads false and Volume reads 100, and writes are
                // dropped.
                if (fmplayerUC == null) return false; else return fmplayerUC.Mute;
            }
            set
            {
                if (fmplayerUC != null) fmplayerUC.Mute = value;
            }
        }

        public byte Volume
        {
            get
            {
                if (fmplayerUC == null) return 100; else return fmplayerUC.Volume;
            }
            set
            {
                if (fmplayerUC != null) fmplayerUC.Volume = value;
            }
        }

        #region Player Events Handlers

        private void fmplayer_CurrentTime(object sender, AxPlayerMSLib._DPlayerMSEvents_CurrentTimeEvent e)
        {            
            // rtNow uses the same microsecond units as every other time here.
            m_CurrentTime = e.rtNow;
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Now: " + DateTime.Now.ToString() + "    Player CurrentTime: " + TimeSpan.FromTicks(m_CurrentTime * 10), "Player");


            OnPropertyChanged("CurrentTime");
            OnPropertyChanged("CurrentTimeInPercent");
            OnPropertyChanged("CurrentTimeString");

            // mustSet raises the binding event once and is then cleared; while
            // MustSetSliderBinding has no handlers it stays armed.
            if (mustSet && MustSetSliderBinding != null)
            {
                mustSet = false;
                MustSetSliderBinding();
            }                      

            if (CurrentTimeChange != null)
                CurrentTimeChange();

            // This is only traced; the parked seek is sent by CheckNextSeek, not here.
            if (m_SeekTime != -1)
            {
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Next seek will be " + m_SeekTime, "Player");
            }
            
        }

        private void fmplayer_StatusChange(object sender, AxPlayerMSLib._DPlayerMSEvents_StatusChangeEvent e)
        {
            // The first switch only builds readable text for the trace; the second one acts.
            string type = ((StateType)e.lNum).ToString();
            string val = "";

            switch ((StateType)e.lNum)
            {
                case StateType.LoadState:
                    val = ((LoadState)e.lValue).ToString();
                    break;

                case StateType.PlayState:
                    val = ((PlayState)e.lValue).ToString();
                    break;

                case StateType.ErrorState:
                    val = ((ErrState)e.lValue).ToString();
                    break;

                default:
                    val = (e.lValue).ToString();
                    break;

            }
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Status changed: Type " + type + "        Value: " + val, "Player");

            switch ((StateType)e.lNum)
            {
                case StateType.LoadState:
                    switch ((LoadState)e.lValue)
                    {
                        case PlayerLib.LoadState.Loading:
                            break;


                        case PlayerLib.LoadState.Loaded:
                            // The SourceDuration notification is only raised when Loaded has
                            // subscribers.
                            if (Loaded != null)
                            {
                                OnPropertyChanged("SourceDuration");
                                Loaded();
                            }
                            break;

                        case PlayerLib.LoadState.Closed:
                            if (Closed != null)
                            {
                                Closed();
                            }
                            break;
                    }
                    break;

                case StateType.PlayState:
                    // Raised for every play-state change, whatever the new state.
                    if (Stoped != null)
                    {
                        Stoped();
                    }
                    break;

                case StateType.ErrorState:
                    // Each real failure raises Error with the same generic text, and the specific
                    // code reaches only the trace. NoErr, CanNotReadMS and Unused are ignored.
                    switch ((ErrState)e.lValue)
                    {
                        case ErrState.NoErr:
                            break;

                        case ErrState.Abort:
                            if (Error != null)
                                Error("Player Error");
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_ABORT player error", "Player");
                            break;

                        case ErrState.CanNotReadMS:
                            break;

                        case ErrState.Fail:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_FAIL player error", "Player");
                            break;

                        case ErrState.InvalidFileName:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_INVALID_FILE_NAME player error", "Player");
                            break;

                        case ErrState.OutOfMemory:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_OUTOFMEMORY player error", "Player");
                            break;

                        case ErrState.CannotConnect:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_CANNOT_CONNECT player error", "Player");
                            break;

                        case ErrState.CannotLoadSourceFilter:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_CANNOT_LOAD_SOURCE_FILTER player error", "Player");
                            break;

                        case ErrState.CannotRender:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_CANNOT_RENDER player error", "Player");
                            break;

                        case ErrState.InvalidFileFormat:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_INVALID_FILE_FORMAT player error", "Player");
                            break;

                        case ErrState.NotFound:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_NOT_FOUND player error", "Player");
                            break;

                        case ErrState.Unused:
                            break;

                        case ErrState.UnknownFileType:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_UNKNOWN_FILE_TYPE player error", "Player");
                            break;

                        case ErrState.UnsupportedStream:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_UNSUPPORTED_STREAM player error", "Player");
                            break;

                        case ErrState.InvalidArgument:
                            if (Error != null)
                                Error("Player Error"); 
                            Trace.WriteLineIf(ATraceSwitch.TraceWarning, "ES_INVALID_ARGUMENT player error", "Player");
                            break;

                        case ErrState.SeekFail:
                        case ErrState.StepBackwardFail:
                            // A failed seek or step back is handled like a finished one, so the
                            // gate reopens and parked work continues.
                            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Seek/Step back fail", "Player");
                            CheckNextSeek();
                            break;

                        case ErrState.SceneFail:
                            // A failed scene search ends the search the same way as SeekStepState
                            // value 2.
                            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "SceneSearch Stop", "Player");
                            if (SceneSearchingCnange != null)
                                SceneSearchingCnange(false);
                            IsSearching = false;
                            CheckNextAction();
                            break;
                    }
                    break;

                case StateType.SeekStepState:
                    // Value 0 is handled as a finished seek or step, 1 is ignored, and 2 ends the
                    // scene search and replays any deferred command.
                    switch (e.lValue)
                    {
                        case 0:
                            CheckNextSeek();
                            break;
                        
                        case 1:
                            break;
                        
                        case 2:
                            if (SceneSearchingCnange != null)
                                SceneSearchingCnange(false);
                            IsSearching = false;
                            CheckNextAction();
                            break;
                    }
                    break;
            }
        }

        private void CheckNextAction()
        {
            // Replays the command deferred while a scene search ran, resetting _actionAfterSeek
            // before the command runs. StepBack and StepForward are just cleared, since the step
            // was already added to m_CountSteps when it was requested. Close falls to the default
            // and is cleared as well.
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "NextAction after screen searchin is " + _actionAfterSeek, "Player");
            switch (_actionAfterSeek)
            {
                case ActionAfterSeek.StepBack:
                    _actionAfterSeek = ActionAfterSeek.None;
                    break;

                case ActionAfterSeek.StepForward:
                    _actionAfterSeek = ActionAfterSeek.None;
                    break;

                case ActionAfterSeek.Stop:
                    _actionAfterSeek = ActionAfterSeek.None;
                    Stop();
                    break;

                case ActionAfterSeek.Pause:
                    _actionAfterSeek = ActionAfterSeek.None;
                    Pause();
                    break;

                case ActionAfterSeek.Play:
                    _actionAfterSeek = ActionAfterSeek.None;
                    Play();
                    break;

                default:
                    _actionAfterSeek = ActionAfterSeek.None;
                    break;
            }

        }

        /// <summary>
        /// Runs when a seek or step completes or fails. The order matters: a Close deferred by
        /// Dispose comes first and disposes the control, then the seek lock is released, then a
        /// queued seek, then pending steps, then resumed playback.
        /// </summary>
        void CheckNextSeek()
        {
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "CheckNextSeek", "Player");
            Trace.WriteLineIf(ATraceSwitch.TraceInfo, "CheckNextSeek, ActionAfterSeek = "+_actionAfterSeek, "Player");

            // A deferred Close ends the work here: the control is closed and the Player disposed,
            // and the gate stays closed so nothing else is sent.
            if (_actionAfterSeek == ActionAfterSeek.Close)
            {
                _actionAfterSeek = ActionAfterSeek.None;
                Close();
                base.Dispose();
                return;
            }
            
            // The gate must reopen before the parked seek below, because SeekTo sends only when
            // the gate is 1.
            m_CanSeek = 1;


            if (m_SeekTime != -1)
            {
                // When steps are pending and CurrentTimeChange has no handler, mustSet makes the
                // next time report raise MustSetSliderBinding.
                if (CurrentTimeChange == null)
                {
                    if (m_CountSteps != 0)
                        mustSet = true;
                }
                else
                {
                    if (m_CountSteps != 0 && CurrentTimeChange.GetInvocationList().Length == 0)
                        mustSet = true;
                }
                // With a loaded control, SeekTo clears m_CountSteps whether this seek is accepted
                // or rejected, so steps counted before the parked seek are not applied afterwards.
                SeekTo(m_SeekTime, playState, false);
                return;
            }

            // A seek to the end stored Int64.MaxValue as the position. The control's real time
            // replaces it before steps are computed from it.
            if (m_CurrentTime == Int64.MaxValue)
                m_CurrentTime = player.CTime;

            
            if (m_CountSteps != 0)
            {
                // For example, 3 steps forward from 1,000,000 with m_FrameDur 40,001 gives
                // 1,120,003. Single steps use the frame bounds instead, as StepForward and
                // StepBack do.
                Int64 newTime = m_CurrentTime + m_CountSteps * m_FrameDur;
                if (MustSetSliderBinding != null)
                    MustSetSliderBinding();
                TimeSpan start, stop;
                CurrentTimeStartEndFrame(out start, out stop);
                switch (m_CountSteps)
                {
                    case 1:
                        if (stop != TimeSpan.FromTicks(-1))
                            SeekTo(stop.Ticks / 10, PlayerLib.PlayState.Pause, true);
                        else
                            SeekTo(m_CurrentTime + m_FrameDur, PlayerLib.PlayState.Pause);
                        return;

                    case -1:
                        if (start != TimeSpan.FromTicks(-1))
                            SeekTo(start.Ticks / 10 - 1, PlayerLib.PlayState.Pause, true);
                        else
                            SeekTo(m_CurrentTime - m_FrameDur + 1, PlayerLib.PlayState.Pause);
                        return;
                }
                // Multiple steps go through the normal clamping and keep the requested mode.
                SeekTo(newTime, playState);
                return;
            }
            

            // playState goes back to Pause before Play, so a later seek does not resume playback
            // unless playback is requested again.
            if (playState == PlayState.Play)
            {
                playState = PlayState.Pause;
                Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play after seek", "Player");
                if (!fmplayerUC.Play())
                {
                    Trace.WriteLineIf(ATraceSwitch.TraceInfo, "Play returned false", "Player");
                }
            }

            // Listeners learn that the seek is over only on this path; the branches above return
            // early and reach it when their own seek completes.
            if (MustSetSliderBinding != null)
                MustSetSliderBinding();
            
            if (SeekStatusChange != null)
            {
                SeekStatusChange(false);
            }            
        }

        #endregion 
    }
}
