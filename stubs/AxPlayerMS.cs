// Stand-in for the native ActiveX video player control (AxPlayerMSLib.AxPlayerMS), which can't be
// had here: a plain WinForms control with the members that PlayerLib.Player calls. It plays a
// stand-in MediaSource on the clock and draws a dark picture with the position as text; it has no
// decoder and no sound device. Its events are never raised inside the call that causes them: its
// timer delivers them on its next tick, in order, or its Dispose delivers them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using FMMediaFormatsLib;
using FMMediaSourceLib;

namespace AxPlayerMSLib
{
    public class AxPlayerMS : Control, ISupportInitialize
    {
        #region Declarations

        // The numbers of PlayerLib's StateType, LoadState, PlayState and ErrState members.
        private const int TypeLoadState = 0, TypePlayState = 1, TypeErrorState = 2, TypeSeekStepState = 3;
        private const int LoadClosed = 0, LoadLoading = 1, LoadLoaded = 2;
        private const int StatePlay = 0, StatePause = 1, StateStop = 2;
        private const int ErrInvalidArgument = 14, ErrSeekFail = 15, ErrStepBackwardFail = 16, ErrSceneFail = 17;

        private const int VideoTrack = 16;

        /// <summary>
        /// How many times faster than playback a scene search moves.
        /// </summary>
        private const int SearchSpeed = 8;

        public event _DPlayerMSEvents_CurrentTimeEventHandler CurrentTime;
        public event _DPlayerMSEvents_StatusChangeEventHandler StatusChange;
        public event _DPlayerMSEvents_ButtonDblLEventHandler ButtonDblL;

        private readonly Timer m_Timer = new Timer();
        private readonly Stopwatch m_Clock = new Stopwatch();
        private List<Action> m_Pending = new List<Action>();

        private MediaSource m_Source;
        private long m_CTime;
        private int m_LoadState = LoadClosed;
        private int m_PlayState = StateStop;
        private bool m_Searching;
        private byte m_AudioIndex;
        private Size m_PictureSize;

        #endregion

        public AxPlayerMS()
        {
            Volume = 100;
            m_Timer.Interval = 20;
            m_Timer.Tick += Timer_Tick;
            m_Timer.Start();
        }

        public AxHost.State OcxState { get; set; }

        public byte Volume { get; set; }

        public bool Mute { get; set; }

        public long CTime
        {
            get { return m_CTime; }
        }

        public int LoadState
        {
            get { return m_LoadState; }
        }

        public int PlayState
        {
            get { return m_PlayState; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        #region Commands

        /// <summary>
        /// Holds a source with a positive duration and stands paused at time; refuses any other.
        /// </summary>
        public bool Open(MediaSource source, long time)
        {
            if (source.Duration <= 0)
            {
                ReportStatus(TypeErrorState, ErrInvalidArgument);
                return false;
            }
            m_Source = source;
            m_PlayState = StatePause;
            m_CTime = time;
            m_LoadState = LoadLoaded;
            ReportStatus(TypeLoadState, LoadLoading);
            ReportStatus(TypeLoadState, LoadLoaded);
            Invalidate();
            return true;
        }

        public bool Play()
        {
            if (m_LoadState != LoadLoaded)
                return false;
            SetPlayState(StatePlay);
            return true;
        }

        public void Pause()
        {
            if (m_LoadState == LoadLoaded)
                SetPlayState(StatePause);
        }

        public void Stop()
        {
            if (m_LoadState == LoadLoaded)
            {
                SetPlayState(StateStop);
                m_CTime = 0;
                ReportTime();
                Invalidate();
            }
        }

        /// <summary>
        /// Int64.MaxValue seeks to the end. The player is left paused; a time outside the source
        /// fails and leaves the position where it was.
        /// </summary>
        public bool SeekTo(long time)
        {
            if (m_LoadState != LoadLoaded)
                return false;
            SetPlayState(StatePause);
            long target = (time == Int64.MaxValue) ? m_Source.Duration : time;
            if (target >= 0 && target <= m_Source.Duration)
                m_CTime = target;
            ReportTime();
            if (target < 0)
                ReportStatus(TypeErrorState, ErrStepBackwardFail);
            else if (target > m_Source.Duration)
                ReportStatus(TypeErrorState, ErrSeekFail);
            else
                ReportStatus(TypeSeekStepState, 0);
            Invalidate();
            return true;
        }

        /// <summary>
        /// The bounds of the video frame that holds the position: start is in it, stop is the start
        /// of the next one.
        /// </summary>
        public bool GetCurrentTimeFrame(ref long start, ref long stop, ref long now)
        {
            if (m_LoadState != LoadLoaded)
                return false;
            FormatCodecVideo video = (FormatCodecVideo)m_Source.GetTrackCodecFormat(VideoTrack, 0);
            if (video == null)
                return false;
            double frame = 1000000.0 / video.FrameRate;
            long index = (long)(m_CTime / frame);
            while (FrameStart(index + 1, frame) <= m_CTime)
                index++;
            while (FrameStart(index, frame) > m_CTime)
                index--;
            start = FrameStart(index, frame);
            stop = FrameStart(index + 1, frame);
            now = m_CTime;
            return true;
        }

        private static long FrameStart(long index, double frame)
        {
            return (long)Math.Ceiling(index * frame);
        }

        public bool SceneSearchStart()
        {
            if (m_LoadState != LoadLoaded || m_Searching)
                return false;
            m_Searching = true;
            return true;
        }

        public bool SceneSearchStop()
        {
            if (!m_Searching)
                return false;
            m_Searching = false;
            ReportStatus(TypeSeekStepState, 2);
            ReportStatus(TypeSeekStepState, 0);
            return true;
        }

        public void Close()
        {
            SetPlayState(StateStop);
            m_Searching = false;
            m_Source = null;
            m_LoadState = LoadClosed;
            ReportStatus(TypeLoadState, LoadClosed);
            Invalidate();
        }

        public bool SetAudio(byte audioIndex)
        {
            if (m_LoadState != LoadLoaded)
                return false;
            m_AudioIndex = audioIndex;
            return true;
        }

        #endregion

        #region Reports

        private void SetPlayState(int playState)
        {
            if (m_PlayState != playState)
            {
                m_PlayState = playState;
                ReportStatus(TypePlayState, playState);
            }
        }

        private void ReportStatus(int type, int value)
        {
            m_Pending.Add(() =>
            {
                if (StatusChange != null)
                    StatusChange(this, new _DPlayerMSEvents_StatusChangeEvent(type, value));
            });
        }

        private void ReportTime()
        {
            long now = m_CTime;
            m_Pending.Add(() =>
            {
                if (CurrentTime != null)
                    CurrentTime(this, new _DPlayerMSEvents_CurrentTimeEvent(now));
            });
        }

        /// <summary>
        /// Moves the position of a playing source or a scene search on by the time gone since the
        /// last tick, then delivers what is pending; what those handlers cause waits for the next
        /// tick.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            long elapsed = m_Clock.Elapsed.Ticks / 10;
            m_Clock.Restart();
            if (m_PlayState == StatePlay || m_Searching)
            {
                m_CTime = Math.Min(m_CTime + elapsed * (m_Searching ? SearchSpeed : 1), m_Source.Duration);
                ReportTime();
                if (m_CTime == m_Source.Duration)
                {
                    if (m_Searching)
                    {
                        // The end was reached without finding a scene.
                        m_Searching = false;
                        ReportStatus(TypeErrorState, ErrSceneFail);
                        ReportStatus(TypeSeekStepState, 0);
                    }
                    else
                        SetPlayState(StatePause);
                }
                Invalidate();
            }
            DeliverPending();
        }

        private void DeliverPending()
        {
            List<Action> due = m_Pending;
            m_Pending = new List<Action>();
            foreach (Action report in due)
                report();
        }

        #endregion

        #region Painting

        public void SetSize(short width, short height)
        {
            m_PictureSize = new Size(width, height);
            Invalidate();
        }

        public void Repaint()
        {
            Refresh();
        }

        public void Flush()
        {
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle picture = m_PictureSize.IsEmpty ? ClientRectangle : new Rectangle(Point.Empty, m_PictureSize);
            e.Graphics.FillRectangle(Brushes.Black, picture);
            if (m_LoadState == LoadLoaded)
                TextRenderer.DrawText(e.Graphics, TimeSpan.FromTicks(m_CTime * 10).ToString(), Font, picture, Color.White);
            base.OnPaint(e);
        }

        #endregion

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && ButtonDblL != null)
                ButtonDblL(this, new _DPlayerMSEvents_ButtonDblLEvent());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer won't tick again: what was reported before the control goes (the
                // Closed state of a Close just before, say) is delivered now.
                m_Timer.Dispose();
                DeliverPending();
            }
            base.Dispose(disposing);
        }
    }
}
