using System;

namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Lines the library writes for the user to see.
    /// </summary>
    internal static class DclConsole
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
