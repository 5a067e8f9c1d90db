namespace DRAVEVIO.Robotics.Dcl.Internal
{
    /// <summary>
    /// Selects the queue an event notification is dispatched on.
    /// </summary>
    public enum EventPriority
    {
        /// <summary>
        /// Values are array indexes into the job queues and must stay contiguous from 0.
        /// </summary>
        High = 0,
        Normal = 1,
        Low = 2,
        EventLog = 3,
        Tpx = 4,
        Mastership = 5,
        ControllerConnection = 6,
    }
}
