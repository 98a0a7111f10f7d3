/*
 * Runs posted callbacks one at a time on a single background thread whose synchronization context
 * is this object, so awaits started there resume on that same thread.
 */
using System.Collections.Concurrent;

namespace Launcher.Tests;
/// <summary>
/// 测试辅助：像 WPF 的界面线程那样，在同一个线程上依次执行投递来的回调。
/// 启动器在界面线程开始更新，await 之后回到界面线程，UpdateManager 也只在界面线程使用，
/// 所以测试也在这样的线程上开始更新器
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    public static UiThread Ins { get; } = new UiThread();

    /// <summary>
    /// GetConsumingEnumerable blocks the thread until a callback arrives. CompleteAdding is never
    /// called here, so the loop keeps the thread alive for the process.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback, object)> m_Queue = new BlockingCollection<(SendOrPostCallback, object)>();

    private UiThread()
    {
        Thread thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach ((SendOrPostCallback callback, object state) in m_Queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    public override void Post(SendOrPostCallback d, object state)
    {
        m_Queue.Add((d, state));
    }

    /// <summary>
    /// 在这个线程上执行并取回结果
    /// </summary>
    public Task<T> Invoke<T>(Func<T> func)
    {
        // Exceptions from func go into the task instead of escaping the loop thread.
        TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        this.Post(_ =>
        {
            try
            {
                tcs.SetResult(func());
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        }, null);
        return tcs.Task;
    }
}
