using System.Threading.Tasks;

namespace Foundation.Common.Async
{
    public static class TaskServices
    {
        /// <summary>
        /// One shared completed task, so that callers can compare it by reference.
        /// </summary>
        public static readonly Task CompletedTask = Task.FromResult(true);
    }
}
