/*
 * Runs a subclass's DoWork on the thread pool, or inline when the first caller had no
 * SynchronizationContext, and reports the outcome through TaskCompleted or TaskFailed. The context
 * captured on the first Execute is static and shared by all tasks. ExecuteOnMain sends progress
 * and completion callbacks through it, blocking the worker until they have run. Cancel only sets a
 * flag that DoWork must poll, and a cancelled run ends in TaskFailed.
 */
using System;
using System.Threading;

namespace ELVALIX.DBS.Setup.Tasks
{
    public abstract class Task : ITask
    {
        private static SynchronizationContext _synchronizationContext;

        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event Action<Progress> ProgressChanged = e => { };

        protected bool CancellationPending { get; private set; }

        protected abstract void DoWork();
        protected abstract void TaskCompleted();
        protected abstract void TaskFailed();

        public void Execute()
        {
            if (_synchronizationContext == null)
            {
                _synchronizationContext = SynchronizationContext.Current;
            }

            var workItem = (Action)
                           (() =>
                            {
                                try
                                {
                                    DoWork();

                                    // An exception thrown by TaskCompleted comes back through
                                    // ExecuteOnMain into this catch, so the task then reports
                                    // TaskFailed.
                                    WorkCompleted(null);
                                }
                                catch (Exception exception)
                                {
                                    WorkCompleted(exception);
                                }
                            }
                               );

            if (_synchronizationContext == null)
            {
                // Without a context the work runs synchronously, and an exception from TaskFailed
                // reaches the caller of Execute.
                workItem.Invoke();

                return;
            }

            // On the pool, an exception that TaskFailed itself throws would end the process; it is
            // added to the log instead.
            ThreadPool
                .QueueUserWorkItem(state =>
                                   {
                                       try
                                       {
                                           workItem.Invoke();
                                       }
                                       catch (Exception exception)
                                       {
                                           Utils.LogAppend(exception.ToString());
                                       }
                                   });
        }

        /// <summary>
        /// Handlers accumulate, so repeated calls raise progress to each added handler.
        /// </summary>
        public void Execute(Action<Progress> progressChanged)
        {
            ProgressChanged += progressChanged;

            Execute();
        }

        public void Cancel()
        {
            CancellationPending = true;
        }

        /// <summary>
        /// Reports without a percentage, leaving Percent null.
        /// </summary>
        protected void ReportProgress(string info, bool canCancel)
        {
            var progress = new Progress { Info = info, CanCancel = canCancel };

            ExecuteOnMain(() => ProgressChanged(progress));
        }

        protected void ReportProgress(string info, int percent, bool canCancel)
        {
            var progress = new Progress { Info = info, Percent = percent, CanCancel = canCancel };

            ExecuteOnMain(() => ProgressChanged(progress));
        }

        private void WorkCompleted(Exception exception)
        {
            ExecuteOnMain(() =>
                              {
                                  if (exception != null || CancellationPending)
                                  {
                                      if (exception != null)
                                      {
                                          Utils.Log(exception);
                                      }

                                      TaskFailed();

                                      return;
                                  }

                                  TaskCompleted();
                              });
        }

        /// <summary>
        /// Send blocks until the action has run on the context's thread; an exception there is
        /// caught, carried back and rethrown here as ApplicationException on the calling thread.
        /// </summary>
        public static void ExecuteOnMain(Action action)
        {
            Exception exception = null;

            var sendEvent = (Action)
                            (() =>
                             {
                                 try
                                 {
                                     action();
                                 }
                                 catch (Exception e)
                                 {
                                     exception = e;
                                 }
                             });

            if (_synchronizationContext != null)
            {
                _synchronizationContext
                    .Send(state => sendEvent(), null);
            }
            else
            {
                sendEvent();
            }

            if (exception != null)
            {
                throw new ApplicationException(exception.Message, exception);
            }
        }
    }
}
