/*
 * Waits in the background for the native event layer to report sync for a client, then activates
 * the event server for that client. The constructor queues WaitForSync on the .NET system thread
 * pool, not on this namespace's ThreadPool class. Because the success flag is static, the
 * constructor skips the wait once any earlier instance has succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
    internal class Sync : FPBase
    {
        [DllImport("AdaptEvent.dll", EntryPoint = "WaitForSync")]
        private static extern int AdtWaitForSync(int client, int timeout);
        private static bool _bSync = false;

        private int _client;

        public Sync(int client)
        {
            try
            {
                _client = client;
                if (!_bSync)
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(WaitForSync));
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException("Sync.cs", "Sync", e);
            }
        }
        #region Private Methods

        private void WaitForSync(object data)
        {
            try
            {
                // A negative result leaves the flag unset, so a later Sync instance queues the
                // wait again.
                int ret = AdtWaitForSync(_client, 30000);
                if (ret >= 0)
                {
                    _bSync = true;
                    EventServer.Activate(_client);
                }
                else
                {
                    DclConsole.WriteLine("[Dcl.EventServer] WaitForSync FAILED !");
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.HandleException(this, "Sync", e);
            }
        }

        #endregion Private Methods
    }
}
