using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The background tasks that work on layers (e.g. registration or pyramid updates of a tile
    /// layer). Whoever starts such a task registers it with <see cref="AddTask"/> and removes it
    /// with <see cref="RemoveTask"/> when it is no longer to be shown.
    /// </summary>
    public interface IJobTaskServiceHandler
    {
        /// <summary>The tasks of <paramref name="layer"/> (a snapshot; empty for null).</summary>
        IList<IJobTask> GetBackgroundLayerTasks(ILayer layer);

        void AddTask(Guid layerGuid, IJobTask task);
        void RemoveTask(IJobTask task);

        /// <summary>A layer's task list changed.</summary>
        event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

        /// <summary>A task of a layer changed state; says whether any task of that layer is running.</summary>
        event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;
    }

    public class JobTasksChangedEventArgs : EventArgs
    {
        public JobTasksChangedEventArgs(Guid layerGuid)
        {
            LayerGuid = layerGuid;
        }

        /// <summary>The layer whose tasks changed; <see cref="Guid.Empty"/> for all layers.</summary>
        public Guid LayerGuid { get; private set; }
    }

    public class JobTasksStateChangedEventArgs : EventArgs
    {
        public JobTasksStateChangedEventArgs(Guid layerGuid, bool tasksRunning)
        {
            LayerGuid = layerGuid;
            TasksRunning = tasksRunning;
        }

        public Guid LayerGuid { get; private set; }
        public bool TasksRunning { get; private set; }
    }
}
