namespace DRAVEVIO.Robotics.Dcl.Internal
{
    /// <summary>
    /// Callback invoked for a controller event notification.
    /// </summary>
    public delegate void EventServerHandler(EventServerMsg msg);
}
