using System;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils
{
    /// <summary>
    /// Runs async work to completion from synchronous code.
    /// </summary>
    public static class AsyncHelper
    {
        // The work starts on the thread pool, away from the caller's synchronization context,
        // so a continuation never waits for the thread that is blocked here.
        public static void RunSync(Func<Task> work)
        {
            Task.Run(work).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<Task<T>> work)
        {
            return Task.Run(work).GetAwaiter().GetResult();
        }
    }
}
