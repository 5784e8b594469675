namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to be used by other parts of the code to update the advancement of an operaiton
    /// </summary>
    public interface IProgressCallback
    {
        /// <summary>
        /// Reports the start of a progress
        /// </summary>
        /// <param name="describtion">A string describing the progress</param>
        void StartProgress(string describtion);

        /// <summary>
        /// Progress has been made, use this function to report to the caller
        /// </summary>
        /// <param name="overallProgressPercent">Percent from 0 to 100</param>
        void OnProgress(int overallProgressPercent);

        /// <summary>
        /// Progress was complected, call this function when finished.
        /// </summary>
        void OnProgressFinished();
    }
}
