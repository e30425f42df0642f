using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// Tile layers waiting for one kind of work (registration, pyramid updates), worked off one at
    /// a time on a worker thread that runs while the queue holds layers. A layer is queued once.
    /// </summary>
    internal sealed class TileLayerWorkQueue
    {
        /// <summary>Failed runs in a row after which SuccessiveErrors is raised.</summary>
        public const int SuccessiveErrorLimit = 3;

        private readonly string threadName;
        private readonly Action<TileLayer> work;
        private readonly Action<TileLayer, Exception> failed;
        private readonly object sync = new object();
        private readonly Queue<TileLayer> queue = new Queue<TileLayer>();
        private Thread worker;
        private TileLayer current;
        private volatile bool stopCurrent;
        private int successiveErrors;

        /// <param name="failed">Told of each run that threw (to log it); the worker goes on with the next layer.</param>
        public TileLayerWorkQueue(string threadName, Action<TileLayer> work, Action<TileLayer, Exception> failed)
        {
            this.threadName = threadName;
            this.work = work;
            this.failed = failed;
        }

        /// <summary>True when the worker starts, false when the queue has run dry; raised under the lock so that they reach the listeners in order.</summary>
        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        /// <summary>Raised when SuccessiveErrorLimit runs in a row have failed.</summary>
        public event EventHandler SuccessiveErrors;

        /// <summary>The layer being worked on is to be left (asked through Remove).</summary>
        public bool StopRequested => stopCurrent;

        public void Add(TileLayer layer)
        {
            lock (sync)
            {
                if (queue.Contains(layer))
                    return;
                queue.Enqueue(layer);
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true, Name = threadName };
                    worker.Start();
                    IsBusyChanged?.Invoke(this, new EventArgs<bool>(true));
                }
            }
        }

        /// <summary>Takes the layer out of the queue; when the worker is working on it, asks it to stop and waits until it has left it.</summary>
        public void Remove(TileLayer layer)
        {
            lock (sync)
            {
                var rest = queue.Where(l => l != layer).ToList();
                queue.Clear();
                rest.ForEach(queue.Enqueue);
                if (current == layer)
                    stopCurrent = true;
                while (current == layer)
                    Monitor.Wait(sync);
            }
        }

        private void Work()
        {
            while (true)
            {
                TileLayer layer;
                lock (sync)
                {
                    // The layer just worked on is left: a Remove waiting for it returns.
                    current = null;
                    Monitor.PulseAll(sync);
                    if (queue.Count == 0)
                    {
                        worker = null;
                        IsBusyChanged?.Invoke(this, new EventArgs<bool>(false));
                        return;
                    }
                    layer = queue.Dequeue();
                    current = layer;
                    stopCurrent = false;
                }
                try
                {
                    work(layer);
                    successiveErrors = 0;
                }
                catch (Exception ex)
                {
                    failed(layer, ex);
                    if (++successiveErrors == SuccessiveErrorLimit)
                        SuccessiveErrors?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
