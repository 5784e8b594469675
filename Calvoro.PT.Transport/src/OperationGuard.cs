/*
 * Scope guard: the constructor calls StartOperation on the pool with the message, and Dispose
 * calls FinishOperation, so a using block pairs them even when an exception is thrown.
 */
using System;

namespace Calvoro.PT.Transport
{
    public struct OperationGuard<MessageType, ResultType> : IDisposable
    {
        private readonly TaskPool<string, string> taskPool_;

        public OperationGuard(TaskPool<string, string> taskPool, string message)
        {
            taskPool_ = taskPool;
            taskPool_.StartOperation(message);
        }

        public void Dispose()
        {
            taskPool_.FinishOperation();
        }
    }
}
