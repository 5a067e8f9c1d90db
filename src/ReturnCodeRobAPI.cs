namespace DRAVEVIO.Robotics.Exceptions
{
    /// <summary>
    /// A RobAPI return code: the int result of a native call, negative on failure.
    /// </summary>
    public enum ReturnCodeRobAPI
    {
    }
}
