using System.ComponentModel;

namespace cymeRo.Core.Tasks
{
    /// <summary>
    /// Task status.
    /// </summary>
    enum TaskStatus
    {
        /// <summary>
        /// Task waiting in the queue.
        /// </summary>
        Enqueued,
        /// <summary>
        /// Task is being executed.
        /// </summary>
        [Description("In Progress")]
        InProgress,
        /// <summary>
        /// Task is paused.
        /// </summary>
        Paused,
        /// <summary>
        /// Task is completed successfully.
        /// </summary>
        Completed,
        /// <summary>
        /// Task is completed with an error.
        /// </summary>
        Error
    }
}
