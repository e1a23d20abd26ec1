using System;
using System.Threading.Tasks;

namespace quaritor.Mediation.CommandPattern
{
    public static class CommandLib
    {

        /// <summary>
        /// Takes a CommandSync and tries to invoke it
        /// </summary>
        /// <param name="command">The command to invoke synchronously</param>
        /// <returns></returns>
        public static CommandResponse InvokeSync(CommandSync command)
        {
            // Responses start as successful, so only a thrown exception marks failure.
            CommandResponse response = new CommandResponse();
            try
            {
                command.CommandAction.Invoke();
            }
            catch (Exception e)
            {
                response.Success = false;
                // Message and stack trace are joined with a newline so the error notifier gets
                // both.
                response.ErrorMessage = e.Message + "\n"+ e.StackTrace;
            }

            return response;
        }
        
        /// <summary>
        /// Takes a CommandAsync and tries to invoke it
        /// </summary>
        /// <param name="command">The command to invoke asynchronously</param>
        /// <returns></returns>
        public static async Task<CommandResponse> InvokeAsync(CommandAsync command)
        {
            CommandResponse response = new CommandResponse();
            try
            {
                // Awaiting the task means exceptions from the async body are caught here too, not
                // only synchronous throws.
                await command.CommandAction.Invoke();
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message + "\n"+ e.StackTrace;
            }

            return response;
        }
    }
}
