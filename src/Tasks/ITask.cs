using System;

namespace ELVALIX.DBS.Setup.Tasks
{
    /// <summary>
    /// What a view needs of a task: its progress, starting it and cancelling it.
    /// </summary>
    public interface ITask
    {
        event Action<Progress> ProgressChanged;

        void Execute();

        void Execute(Action<Progress> progressChanged);

        void Cancel();
    }
}
