using System.Collections.Concurrent;
using System.Threading;

namespace PRIRORA.UtilsLib
{
    /// <summary>
    /// Keeps a debug name for each thread that is doing named work, by managed thread id.
    /// <see cref="Thread.Name"/> is not set, since a pool thread can be named once only.
    /// </summary>
    public static class ThreadManager
    {
        #region Fields

        private static readonly ConcurrentDictionary<int, string> s_debugNames = new ConcurrentDictionary<int, string>();

        #endregion

        #region Methods

        /// <summary>
        /// Record the calling thread's debug name.
        /// </summary>
        /// <param name="name">What the thread is doing.</param>
        public static void AddAndSetDebugName(string name)
        {
            s_debugNames[Thread.CurrentThread.ManagedThreadId] = name;
        }

        /// <summary>
        /// Forget the calling thread's debug name.
        /// </summary>
        public static void ClearDebugName()
        {
            s_debugNames.TryRemove(Thread.CurrentThread.ManagedThreadId, out _);
        }

        #endregion
    }
}
