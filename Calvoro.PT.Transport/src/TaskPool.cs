using System;
using System.Threading;
using System.Reflection;
using log4net;


namespace Calvoro.PT.Transport
{
    public class TaskPoolException : Exception
    {
        public TaskPoolException(string msg) : base(msg)
        {
        }
    }

    public class TaskPoolNoResponseException : Exception
    {
        public TaskPoolNoResponseException(string msg) : base(msg)
        {
        }
    }

    public class TaskPoolFetchResultException : Exception
    {
        public TaskPoolFetchResultException(string msg) : base(msg)
        {
        }
    }

    /// <summary>
    /// Runs one request at a time. StartOperation takes a Monitor lock and FinishOperation releases
    /// it. Both must run on the same thread, since Monitor.Exit throws on any other thread.
    /// </summary>
    public class TaskPool<MessageType, ResultType> where MessageType : class where ResultType : class
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Action<MessageType> OperationFunc;
        private ResultType          currentOperationResult;
        private AutoResetEvent      currentOperationFinishedEvent = new AutoResetEvent(false);
        private AutoResetEvent      currentResultConsumedEvent    = new AutoResetEvent(false);

        private object              currentOperationGuard = new object();
        // NOTE: is accessed between the Read thread and main thread

        public TaskPool(Action<MessageType> operationFunc)
        {
            this.OperationFunc = operationFunc;
        }

        /// <summary>
        ///     Put the operation result back into pool. The is method is used directly during result fetching inside DispatchRawData().
        /// </summary>
        /// <param name="resultMessage"></param>
        /// <param name="timeout"></param>
        /// <exception cref="TaskPoolFetchResultException"></exception>
        public void FetchResult(ResultType resultMessage, int timeout)
        {
            //! Wait for the previous work to be done 
            if (!currentResultConsumedEvent.WaitOne(timeout))
                throw new TaskPoolFetchResultException("Failed to fetch the result");

            currentOperationResult = resultMessage;
            currentOperationFinishedEvent.Set();
        }

        /// <summary>
        ///     Get exclusive access to the pool. The GetResult() must be called to use the pool again.
        ///     Start the operation using predefined FetchOperation method.
        /// </summary>
        /// <param name="message"></param>
        public void StartOperation(MessageType message)
        {
            // Lock the pool exclusively
            Monitor.Enter(currentOperationGuard);

            if (currentOperationResult != null)
                log.Info("There is existing result!");

            currentOperationResult = null;
            // Drops the signal of a reply that came after the previous operation gave up on it.
            currentOperationFinishedEvent.Reset();
            // Frees the slot before OperationFunc runs, so a reply that arrives during the call
            // can already be stored.
            currentResultConsumedEvent.Set();

            //! Call the external operation method 
            OperationFunc(message);
        }

        /// <summary>
        ///     Wait for the result with specified timeout.
        ///     Do not call if the pool is not exclusice accessed.
        ///     Do not call without matching StartOperation().
        ///     Internaly it retrieves the result which has already been put using FetchResult() inside DispatchRawData.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        /// <exception cref="TaskPoolNoResponseException"></exception>
        public ResultType GetResult(int timeout)
        {
            // Waits for FetchResult to store a reply.
            if (!currentOperationFinishedEvent.WaitOne(timeout))
            {
                throw new TaskPoolNoResponseException("Failed to receive operation result");
            }

            // A FetchResult with null counts as no response.
            if (currentOperationResult == null)
            {
                throw new TaskPoolNoResponseException("Failed to get operation result");
            }
            
            ResultType result = currentOperationResult;
            currentOperationResult = null;
            // Lets the next FetchResult store a reply.
            currentResultConsumedEvent.Set();
            return result;
        }

        /// <summary>
        ///     Release the operation pool and make it accessible to others.
        ///     Do not forget to call after GetResult method.
        /// </summary>
        public void FinishOperation()
        {
            // Clears any leftover reply and frees the slot even when GetResult was skipped or
            // threw.
            currentOperationResult = null;
            currentResultConsumedEvent.Set();
            Monitor.Exit(currentOperationGuard);
        }
    }
}
