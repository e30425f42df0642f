/*
 * Tracks background tasks as (layer Guid, task) pairs and raises a list event and a running-state
 * event for a layer whenever one of its tasks is added, removed or changes state. Tasks come from
 * callers of AddTask and RemoveTask and, when a job director is given, from FollowDirector, which
 * compares the director's live tile-layer jobs with the ones it added before and sends the
 * difference through those same two methods. The pair list and the director set each have their
 * own lock, and events are raised after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Keeps the background tasks per layer and reports their list and running state. Besides the
    /// tasks registered with <see cref="AddTask"/>, the queued and running jobs of the given job
    /// director that work on a tile layer and report as tasks (<see cref="ITileLayerJob"/> and
    /// <see cref="IJobTask"/>) are that layer's tasks until they leave the director.
    /// </summary>
    public class JobTaskService : IJobTaskServiceHandler
    {
        /// <summary>
        /// Kept in insertion order; a task appears at most once, because AddTask ignores a task
        /// already present under any layer.
        /// </summary>
        private readonly List<KeyValuePair<Guid, IJobTask>> tasks = new List<KeyValuePair<Guid, IJobTask>>();
        /// <summary>
        /// Holds only the tasks FollowDirector added itself, so it never removes tasks registered
        /// directly through AddTask.
        /// </summary>
        private readonly HashSet<IJobTask> directorTasks = new HashSet<IJobTask>();
        private readonly IJobDirector director;

        public JobTaskService()
        {
        }

        public JobTaskService(IJobDirector director)
        {
            this.director = director;
            director.QueuedJobsChanged += (s, e) => FollowDirector();
            director.CurrentJobChanged += (s, e) => FollowDirector();
            director.JobCompleted += (s, e) => FollowDirector();
            // Picks up jobs that were already queued or running before these subscriptions
            // existed.
            FollowDirector();
        }

        public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;
        public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;

        public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer)
        {
            if (layer == null)
                return new List<IJobTask>();
            // The result is a copied list, so callers can enumerate it while tasks are being added
            // or removed.
            lock (tasks)
                return tasks.Where(t => t.Key == layer.Guid).Select(t => t.Value).ToList();
        }

        public void AddTask(Guid layerGuid, IJobTask task)
        {
            lock (tasks)
            {
                if (tasks.Any(t => t.Value == task))
                    return;
                tasks.Add(new KeyValuePair<Guid, IJobTask>(layerGuid, task));
            }
            task.StateChanged += Task_StateChanged;
            JobTaskCollectionChanged?.Invoke(this, new JobTasksChangedEventArgs(layerGuid));
            RaiseState(layerGuid);
        }

        public void RemoveTask(IJobTask task)
        {
            Guid layerGuid;
            lock (tasks)
            {
                int index = tasks.FindIndex(t => t.Value == task);
                // An unknown task, including one already removed, is ignored and raises no events.
                if (index < 0)
                    return;
                layerGuid = tasks[index].Key;
                tasks.RemoveAt(index);
            }
            task.StateChanged -= Task_StateChanged;
            JobTaskCollectionChanged?.Invoke(this, new JobTasksChangedEventArgs(layerGuid));
            RaiseState(layerGuid);
        }

        private void FollowDirector()
        {
            var jobs = new List<IJob>(director.QueuedJobs);
            // The current job counts only until it ends: once it reports Completed or Failed it
            // drops out, and unless it is still queued it ends up in gone below.
            if (director.CurrentJob != null && director.CurrentJob.State != JobState.Completed && director.CurrentJob.State != JobState.Failed)
                jobs.Add(director.CurrentJob);
            var present = jobs.OfType<ITileLayerJob>().Where(j => j is IJobTask).ToList();
            List<IJobTask> gone;
            lock (directorTasks)
            {
                gone = directorTasks.Where(t => !present.Contains(t as ITileLayerJob)).ToList();
                foreach (var task in gone)
                    directorTasks.Remove(task);
                // After this, present holds only jobs seen for the first time, e.g. known {A} and
                // director holding A and B: gone is empty and only B is added.
                present.RemoveAll(j => directorTasks.Contains((IJobTask)j));
                foreach (var job in present)
                    directorTasks.Add((IJobTask)job);
            }
            foreach (var task in gone)
                RemoveTask(task);
            // This runs outside the directorTasks lock; AddTask and RemoveTask take the task lock
            // and raise the events themselves.
            foreach (var job in present)
                AddTask(job.TileLayerGuid, (IJobTask)job);
        }

        private void Task_StateChanged(object sender, EventArgs e)
        {
            Guid? layerGuid;
            lock (tasks)
                layerGuid = tasks.Where(t => t.Value == sender).Select(t => (Guid?)t.Key).FirstOrDefault();
            if (layerGuid.HasValue)
                RaiseState(layerGuid.Value);
        }

        private void RaiseState(Guid layerGuid)
        {
            bool running;
            // The event is raised on every call, even when the running flag has not changed.
            lock (tasks)
                running = tasks.Any(t => t.Key == layerGuid && t.Value.State == JobState.Running);
            JobTaskStateChanged?.Invoke(this, new JobTasksStateChangedEventArgs(layerGuid, running));
        }
    }
}
