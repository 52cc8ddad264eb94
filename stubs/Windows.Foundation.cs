/*
 * Stand-in for the Windows Runtime's Windows.Foundation async operation types, which no served
 * package provides here. Only the members that WindowsAsync.Read calls: an operation that has
 * finished (with a result, an error or a cancel) and reports that to its Completed handler.
 */
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
        void Cancel();
        void Close();
    }

    /// <summary>
    /// An operation whose work ran when it was made; a handler set later is called at once, as
    /// the Windows Runtime does for an operation that has already finished.
    /// </summary>
    internal sealed class FinishedOperation<T> : IAsyncOperation<T>
    {
        private readonly T result;
        private readonly Exception error;
        private AsyncOperationCompletedHandler<T> completed;

        internal FinishedOperation(Func<T> work)
        {
            try { result = work(); }
            catch (Exception ex) { error = ex; }
        }

        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            set { completed = value; if (value != null) value(this, error == null ? AsyncStatus.Completed : AsyncStatus.Error); }
        }

        public T GetResults()
        {
            if (error != null) throw error;
            return result;
        }

        public void Cancel() { }

        public void Close() { }
    }
}
