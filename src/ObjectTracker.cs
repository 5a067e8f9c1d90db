using System;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Keeps a weak reference to each object added, so they can be tracked without keeping them
    /// alive.
    /// </summary>
    internal static class ObjectTracker
    {
        private static readonly List<WeakReference> _objects = new List<WeakReference>();

        public static void Add(object obj)
        {
            lock (_objects)
            {
                _objects.Add(new WeakReference(obj));
            }
        }
    }
}
