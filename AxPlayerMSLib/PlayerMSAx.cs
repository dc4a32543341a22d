/*
 * Declares one handler signature per player control event (button, mouse move, current time and
 * status change), each taking the sender and a matching event object.
 */
namespace AxPlayerMSLib
{
    using System.ComponentModel.Design;
    using System.Windows.Forms;

    /// <summary>
    /// Each delegate names its own event class, so a handler written for one event cannot be
    /// attached to another, though all share the same two-parameter shape.
    /// </summary>
    public delegate void _DPlayerMSEvents_ButtonDblLEventHandler(object sender, _DPlayerMSEvents_ButtonDblLEvent e);

    public delegate void _DPlayerMSEvents_ButtonDblREventHandler(object sender, _DPlayerMSEvents_ButtonDblREvent e);

    public delegate void _DPlayerMSEvents_ButtonDownLEventHandler(object sender, _DPlayerMSEvents_ButtonDownLEvent e);

    public delegate void _DPlayerMSEvents_ButtonDownREventHandler(object sender, _DPlayerMSEvents_ButtonDownREvent e);

    public delegate void _DPlayerMSEvents_ButtonUpLEventHandler(object sender, _DPlayerMSEvents_ButtonUpLEvent e);

    public delegate void _DPlayerMSEvents_ButtonUpREventHandler(object sender, _DPlayerMSEvents_ButtonUpREvent e);

    public delegate void _DPlayerMSEvents_CurrentTimeEventHandler(object sender, _DPlayerMSEvents_CurrentTimeEvent e);

    public delegate void _DPlayerMSEvents_MouseMoveEventHandler(object sender, _DPlayerMSEvents_MouseMoveEvent e);

    /// <summary>
    /// Status changes reach handlers through their own event object.
    /// </summary>
    public delegate void _DPlayerMSEvents_StatusChangeEventHandler(object sender, _DPlayerMSEvents_StatusChangeEvent e);
}
