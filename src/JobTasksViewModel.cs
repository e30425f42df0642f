/*
 * Keeps a list of JobTaskViewModel items for one layer's background tasks and summarises them as
 * completed, running and average-progress values. The layer either follows the selection service's
 * current layer or is fixed by the second constructor. A layer change, or a task-collection event
 * for that layer, queues UpdateTasks through Asynchronize. UpdateTasks syncs the list with the job
 * task service and then calls UpdateTasksState. Each item's PropertyChanged queues
 * UpdateTasksState again when its state or progress moves, and both updates lock the same object.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Services;
    using Rendario.Applications.Perseus.Project;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;

    public class JobTasksViewModel : ViewModelBase
    {
        private readonly ISelectionServiceHandler selectionServiceHandler;
        private readonly IJobTaskServiceHandler jobTaskServiceHandler;

        private ILayer layer;
        private ObservableCollection<JobTaskViewModel> jobTasksViewModels = new ObservableCollection<JobTaskViewModel>();

        private bool tasksCompleted;
        private bool tasksRunning;

        private double tasksProgress;

        private object lockObject = new object();

        public JobTasksViewModel(IPerseusApplication application)
        {
            selectionServiceHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();
            selectionServiceHandler.CurrentLayerChanged += new EventHandler(selectionServiceHandler_CurrentLayerChanged);

            jobTaskServiceHandler = application.ServiceContainer.GetService<IJobTaskServiceHandler>();
            jobTaskServiceHandler.JobTaskCollectionChanged += new EventHandler<JobTasksChangedEventArgs>(jobTaskServiceHandler_JobTaskCollectionChanged);

            Layer = selectionServiceHandler.CurrentLayer;
        }

        /// <summary>
        /// In this fixed-layer form no selection subscription is made, so Layer stays the one
        /// passed in.
        /// </summary>
        public JobTasksViewModel(IPerseusApplication application, ILayer layer)
        {
            jobTaskServiceHandler = application.ServiceContainer.GetService<IJobTaskServiceHandler>();
            jobTaskServiceHandler.JobTaskCollectionChanged += new EventHandler<JobTasksChangedEventArgs>(jobTaskServiceHandler_JobTaskCollectionChanged);

            Layer = layer;
        }

        private void jobTaskServiceHandler_JobTaskCollectionChanged(object sender, JobTasksChangedEventArgs e)
        {
            // An empty LayerGuid is treated as matching every layer. Otherwise the event must name
            // this Layer, and with no Layer only empty-guid events pass.
            if (e.LayerGuid == Guid.Empty || ((Layer != null) && e.LayerGuid == Layer.Guid))
            {
                Asynchronize(new Action(UpdateTasks));
            }
        }

        private void selectionServiceHandler_CurrentLayerChanged(object sender, EventArgs e)
        {
            Layer = selectionServiceHandler.CurrentLayer;
        }

        public ILayer Layer
        {
            get { return layer; }
            private set
            {
                if (layer != value)
                {
                    layer = value;
                    // Setting a different layer re-syncs the list; assigning the same reference
                    // does nothing.
                    Asynchronize(new Action(UpdateTasks));
                }
            }
        }

        private void UpdateTasks()
        {
            lock (lockObject)
            {
                // The service's list for Layer is the reference: items whose task is missing from
                // it are dropped, and tasks with no item yet get one.
                IList<IJobTask> tasks = jobTaskServiceHandler.GetBackgroundLayerTasks(Layer);

                // remove existing JobTasks that are no longer valid
                for (int i = jobTasksViewModels.Count - 1; i >= 0; i--)
                {
                    // Indices run from the end so RemoveAt never shifts an entry the loop has
                    // still to visit.
                    IJobTask jobTask = jobTasksViewModels[i].JobTask;
                    if (!tasks.Contains(jobTask))
                    {
                        // Unhooks before removal so a dropped task's changes no longer recompute
                        // the totals nor update its view model.
                        UnHookFromTask(jobTasksViewModels[i]);
                        jobTasksViewModels.RemoveAt(i);
                    }
                }

                foreach (IJobTask jobTask in tasks)
                {
                    // Matching is by task reference, so a task already shown keeps its existing
                    // view model and subscriptions.
                    if (jobTasksViewModels.FirstOrDefault(job => job.JobTask == jobTask) == null)
                    {
                        JobTaskViewModel jobTaskVM = new JobTaskViewModel(jobTask);
                        // Inserting at index 0 reverses the service order for new tasks: new tasks
                        // t1 then t2 end up as t2, t1 at the top of the list.
                        jobTasksViewModels.Insert(0, jobTaskVM);
                        HookToTask(jobTaskVM);
                    }
                }
            }
            // This runs after the lock is released; UpdateTasksState takes the same lock itself.
            UpdateTasksState();
        }

        private void UpdateTasksState()
        {
            lock (lockObject)
            {
                // Only tasks not yet completed count toward the average. Example: one Running task
                // at 0.4, another unfinished task with null progress and one Completed task give
                // totalCompleted 0.4 and total 2, so TasksProgress is 0.2, TasksCompleted false
                // and TasksRunning true.
                double totalCompleted = 0;
                bool allCompleted = true;
                int total = 0;
                bool anyRunning = false;

                foreach (JobTaskViewModel jobTask in JobTaskViewModels)
                {
                    if (jobTask.JobState != JobState.Completed)
                    {
                        totalCompleted += jobTask.Progress.GetValueOrDefault(0);
                        total++;
                        allCompleted = false;

                        anyRunning |= jobTask.JobState == JobState.Running;
                    }
                }

                TasksCompleted = allCompleted;
                TasksRunning = anyRunning;

                // With an empty list or only completed tasks, total is 0, so TasksCompleted stays
                // true and progress is reported as 0 instead of dividing by zero.
                if (total > 0)
                    TasksProgress = totalCompleted / total;
                else
                    TasksProgress = 0.0;
            }
        }


        private void HookToTask(JobTaskViewModel jobTaskVM)
        {
            jobTaskVM.PropertyChanged += new PropertyChangedEventHandler(jobTaskVM_PropertyChanged);
        }

        private void UnHookFromTask(JobTaskViewModel jobTaskVM)
        {
            // The list's own handler is removed before the item detaches from its task.
            jobTaskVM.PropertyChanged -= new PropertyChangedEventHandler(jobTaskVM_PropertyChanged);
            jobTaskVM.UnHookFromTask();
        }

        private void jobTaskVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only properties that feed the totals trigger a recompute; changes to name, activity
            // or remaining time do not.
            if (e.PropertyName == "Completed" || e.PropertyName == "Progress" || e.PropertyName == "JobState")
            {
                Asynchronize(new Action(UpdateTasksState));
            }
        }

        public ObservableCollection<JobTaskViewModel> JobTaskViewModels
        {
            get { return jobTasksViewModels; }
        }

        public bool TasksCompleted
        {
            get { return tasksCompleted; }
            set
            {
                if (tasksCompleted != value)
                {
                    tasksCompleted = value;
                    OnPropertyChanged("TasksCompleted");
                }
            }
        }

        public bool TasksRunning
        {
            get { return tasksRunning; }
            set
            {
                if (tasksRunning != value)
                {
                    tasksRunning = value;

                    OnPropertyChanged("TasksRunning");
                }
            }
        }

        public double TasksProgress
        {
            get { return tasksProgress; }
            set
            {
                if (tasksProgress != value)
                {
                    tasksProgress = value;
                    OnPropertyChanged("TasksProgress");
                }
            }
        }
    }
}
