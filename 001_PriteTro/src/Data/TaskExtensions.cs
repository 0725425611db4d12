/*
 * Runs a task without the caller awaiting it, passing any exception from it to an optional
 * callback.
 */
using System;
using System.Threading.Tasks;

namespace PriteTro.Data
{
    public static class TaskExtensions
    {
        public static async void SafeFireAndForget(this Task task, bool returnToCallingContext, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(returnToCallingContext);
            }
            catch (Exception ex) when (onException != null)
            {
                onException(ex);
            }
        }
    }
}
