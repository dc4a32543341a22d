namespace AxPlayerMSLib
{
    /// <summary>
    /// The event-argument objects of the player's events, one for each delegate in PlayerMSAx.cs.
    /// </summary>
    public class _DPlayerMSEvents_ButtonDblLEvent
    {
    }

    public class _DPlayerMSEvents_ButtonDblREvent
    {
    }

    public class _DPlayerMSEvents_ButtonDownLEvent
    {
    }

    public class _DPlayerMSEvents_ButtonDownREvent
    {
    }

    public class _DPlayerMSEvents_ButtonUpLEvent
    {
    }

    public class _DPlayerMSEvents_ButtonUpREvent
    {
    }

    public class _DPlayerMSEvents_MouseMoveEvent
    {
    }

    /// <summary>
    /// The playback position, in player units (one unit is one microsecond).
    /// </summary>
    public class _DPlayerMSEvents_CurrentTimeEvent
    {
        public long rtNow;

        public _DPlayerMSEvents_CurrentTimeEvent(long rtNow)
        {
            this.rtNow = rtNow;
        }
    }

    /// <summary>
    /// lNum is the kind of state that changed (PlayerLib.StateType) and lValue its new value.
    /// </summary>
    public class _DPlayerMSEvents_StatusChangeEvent
    {
        public int lNum;
        public int lValue;

        public _DPlayerMSEvents_StatusChangeEvent(int lNum, int lValue)
        {
            this.lNum = lNum;
            this.lValue = lValue;
        }
    }
}
