/*
 * Prints overall progress to the console only when the percentage rises, so a repeated or lower
 * value prints nothing.
 */
using Calvoro.PT.Core;
using System;

namespace Calvoro.PT.ConsoleApp.Services
{
    class ProgressCallbackMock : IProgressCallback
    {
        private int currentProgress = 0;
        /// <summary>
        /// Resetting to 0 lets a new operation print again from its first value, for example 10%
        /// after an earlier one reached 100%.
        /// </summary>
        public void StartProgress(string describtion)
        {
            currentProgress = 0;
        }

        public void OnProgress(int overallProgressPercent)
        {
            if (currentProgress < overallProgressPercent)
            {
                Console.WriteLine("Progress: " + overallProgressPercent.ToString() + "%");
                currentProgress = overallProgressPercent;
            }
        }

        public void OnProgressFinished()
        {
        }
    }
}
