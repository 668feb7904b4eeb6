namespace ZALRELIN
{
    /// <summary>
    /// A step a task reports through its StepChanged event.
    /// </summary>
    public interface IAsyncTaskStepEventArgs
    {
        string StepName { get; }

        /// <summary>
        /// The step's value: the TaskStep for a changing step, the reported value for a changed step.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// TaskCompletedStatus.None while the step is changing.
        /// </summary>
        TaskCompletedStatus Status { get; }
    }
}
