/*
 * Keeps at most two idle helper workers on a stack, guarded by one lock, so that a later question
 * can reuse a running process. Acquire pops workers until it finds a live one for the same
 * directory and kills the others it pops. If none fits, it creates a new worker. Release keeps a
 * healthy live worker while there is room and kills it otherwise, and ShutdownAll empties the
 * stack.
 */
using System.Collections.Concurrent;

namespace RalnoTix.Windows.Services;

// Pi 工人池 —— 智灵问答的复用层。缓存空闲工人，下一次直接复用，
// 省掉冷启动开销。
internal static class PiWorkerPool
{
    // 最多缓存的空闲工人数。
    private const int MaxIdle = 2;

    internal static (PiDaemonWorker Worker, bool Reused) Acquire(string directory,
        string runtime, string script)
    {
        lock (PoolLock)
        {
            while (Idle.Count > 0)
            {
                var worker = Idle.Pop();
                if (worker.IsAlive
                    && string.Equals(worker.DirectoryPath, directory, StringComparison.OrdinalIgnoreCase))
                    return (worker, true);
                worker.Kill();
            }
        }

        // Creation happens outside the lock, so a slow process start does not block other callers.
        return (new PiDaemonWorker(directory, runtime, script), false);
    }

    internal static void Release(PiDaemonWorker worker, bool healthy)
    {
        lock (PoolLock)
        {
            if (healthy && worker.IsAlive && Idle.Count < MaxIdle)
            {
                Idle.Push(worker);
                return;
            }
        }

        worker.Kill();
    }

    // 退出时关闭全部空闲工人。
    internal static void ShutdownAll()
    {
        List<PiDaemonWorker> workers;
        lock (PoolLock)
        {
            if (Idle.Count == 0) return;

            // The workers are copied and the stack is cleared under the lock, and Kill then runs
            // outside it.
            workers = new List<PiDaemonWorker>(Idle);
            Idle.Clear();
        }

        foreach (var worker in workers)
            worker.Kill();
    }

    private static readonly object PoolLock = new object();
    private static readonly Stack<PiDaemonWorker> Idle = new Stack<PiDaemonWorker>();
}
