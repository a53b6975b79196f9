// Stand-in for Windows.Foundation.IAsyncOperation<T>, AsyncInfo.Run and the await support of
// System.WindowsRuntimeSystemExtensions (WinRT, not served here): an operation over a Task.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private Task<TResult> m_task;

        public TaskAsyncOperation(Task<TResult> a_task)
        {
            m_task = a_task;
        }

        public Task<TResult> AsTask()
        {
            return m_task;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> a_taskProvider)
        {
            // The task always gets CancellationToken.None, so it is never asked to stop; in WinRT
            // the token is signalled when the operation is cancelled.
            return new TaskAsyncOperation<TResult>(a_taskProvider(CancellationToken.None));
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> a_operation)
        {
            return a_operation.AsTask().GetAwaiter();
        }
    }
}
