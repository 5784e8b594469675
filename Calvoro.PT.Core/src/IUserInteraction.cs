using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to allow the sending of Alerts and Warnings to be printed to the GUI.
    /// </summary>
    public interface IUserInteraction
    {
        /// <summary>
        /// Asks the user a question using a popup window with a yes and no button
        /// </summary>
        /// <param name="message">Text to display in the popup window</param>
        /// <param name="callerName">The caller name (don't fill it in).</param>
        /// <returns>True of Yes was clicked, otherwise false.</returns>
        Task<bool> Ask(string message, [CallerMemberName] string callerName = null);

        /// <summary>
        /// Informs the user about something using a popup window with an OK button
        /// </summary>
        /// <param name="message">Text to display in the popup window</param>
        void Inform(string message);

        /// <summary>
        /// Warns the user with a popup window with an OK button
        /// </summary>
        /// <param name="message">Text to display in the popup window</param>
        void Warn(string message);

        /// <summary>
        /// Indicates an error to the user with a popup window with an OK button
        /// </summary>
        /// <param name="message">Text to display in the popup window</param>
        void Error(string message);
    }
}
