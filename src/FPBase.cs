namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Common base class of the library's objects.
    /// </summary>
    public abstract class FPBase
    {
    }
}
