/*
 * Cancels every token issued from a shared static source, then replaces it for later tasks.
 */
namespace ViewR
{
    public class TaskManager
    {
        public static CancellationTokenSource GlobalCancellationTokenSource { get; private set; } = new();
        public static void CancelAllTasks()
        {
            GlobalCancellationTokenSource.Cancel();
            GlobalCancellationTokenSource = new();
        }
    }
}
