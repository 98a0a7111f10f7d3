/*
 * Keeps a process-wide set of live CancellationTokenSource objects so that all pending operations
 * can be cancelled at once. TakeCts creates a new source and registers it, AddCts registers one
 * made elsewhere, and ReturnCts unregisters it once the operation ends. ClearAllCts cancels every
 * registered source and then empties the set. Every access to the set is guarded by a lock on the
 * set itself.
 */
namespace Launcher.Code.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// 在Tasks异步操作时，如果操作取消，Tasks内部也会抛出TaskCanceledException异常
    /// CancellationTokenSource需要调用Dispose方法，才会释放内部抛出的一些异常
    /// </summary>
    public static class CancellationTokenSourcePool
    {
        public static void ClearAllCts()
        {
            CancellationTokenSource[] ctsEnumerable;
            lock (m_CtsSet)
            {
                // The set is copied under the lock and the sources are cancelled outside it, so
                // the lock is not held while cancellation callbacks run.
                ctsEnumerable = m_CtsSet.ToArray();
            }
            for (int i = ctsEnumerable.Length - 1; i >= 0; i--)
            {
                if (!ctsEnumerable[i].IsCancellationRequested)
                {
                    ctsEnumerable[i].Cancel();
                }
            }

            lock (m_CtsSet)
            {
                m_CtsSet.Clear();
            }
        }

        public static void AddCts(CancellationTokenSource cts)
        {
            lock (m_CtsSet)
            {
                if (!m_CtsSet.Add(cts))
                {
                    throw new Exception("添加取消令牌源异常，哈希表中已存在相同取消令牌源");
                }
            }
        }

        public static CancellationTokenSource TakeCts()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (m_CtsSet)
            {
                if (!m_CtsSet.Add(cts))
                {
                    throw new Exception("取出取消令牌源异常，哈希表中已存在相同取消令牌源");
                }
            }

            return cts;
        }

        public static void ReturnCts(CancellationTokenSource cts)
        {
            ArgumentNullException.ThrowIfNull(cts, nameof(cts));
            lock (m_CtsSet)
            {
                // Returning a source twice, or returning one after ClearAllCts has emptied the
                // set, throws.
                if (!m_CtsSet.Remove(cts))
                {
                    throw new Exception("归还取消令牌源异常，哈希表中不存在取消令牌源");
                }
            }
        }

        private static readonly HashSet<CancellationTokenSource> m_CtsSet = new HashSet<CancellationTokenSource>();
    }
}
