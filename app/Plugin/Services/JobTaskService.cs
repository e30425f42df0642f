using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>Keeps the registered background tasks per layer and reports their list and running state.</summary>
    public class JobTaskService : IJobTaskServiceHandler
    {
        private readonly List<KeyValuePair<Guid, IJobTask>> tasks = new List<KeyValuePair<Guid, IJobTask>>();

        public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;
        public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;

        public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer)
        {
            if (layer == null)
                return new List<IJobTask>();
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
                if (index < 0)
                    return;
                layerGuid = tasks[index].Key;
                tasks.RemoveAt(index);
            }
            task.StateChanged -= Task_StateChanged;
            JobTaskCollectionChanged?.Invoke(this, new JobTasksChangedEventArgs(layerGuid));
            RaiseState(layerGuid);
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
            lock (tasks)
                running = tasks.Any(t => t.Key == layerGuid && t.Value.State == JobState.Running);
            JobTaskStateChanged?.Invoke(this, new JobTasksStateChangedEventArgs(layerGuid, running));
        }
    }
}
