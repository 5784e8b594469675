/*
 * Answers CoreLogic's questions and messages on the console. Only a version-check instance or a
 * call from HandleHardwareId actually prompts the user. Every other question is answered with no.
 */
using Calvoro.PT.Core;
using PTGUI;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Calvoro.PT.ConsoleApp.Services
{
    class UserInteractionMock : IUserInteraction
    {
        bool versionCheck;
        public UserInteractionMock(bool isForVersionCheck = false)
        {
            versionCheck = isForVersionCheck;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<bool> Ask(string message, [CallerMemberName] string callerName = null)
        {
            bool result = false;
            // Splits on "\n" only, so a "\r" before each break stays in the text.
            var messages = message.Split(new[] { "\n" }, StringSplitOptions.None);
            // A prompt accepts "y" or "yes" in any case after trimming. Empty input or end of
            // input gives false.
            if (this.versionCheck || callerName.Equals("HandleHardwareId"))
            {
                Console.WriteLine(string.Join(' ', messages));
                Console.Write("Yes / No : ");
                var input = Console.ReadLine()?.Trim();
                result = !string.IsNullOrEmpty(input) && (input.Equals("Y", StringComparison.OrdinalIgnoreCase) || input.Equals("yes", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Prints only the lines without "?". For example, "Overwrite?\nSize differs"
                // prints "Size differs" and returns false.
                foreach (var item in messages)
                {
                    if (!item.Contains("?"))
                    {
                        Console.WriteLine(item);
                    }
                }
            }
            return result;
        }

        public void Inform(string message)
        {
            Console.WriteLine(message);
        }

        public void Warn(string message)
        {
            Console.WriteLine(message);
        }

        public void Error(string message)
        {
            Console.WriteLine(message);
        }
    }
}
