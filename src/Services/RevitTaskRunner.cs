using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace RevitElementHub.Services
{
    /// <summary>
    /// Runs work for a modeless window inside Revit's API context: each job is queued and run one
    /// at a time through an ExternalEvent, then its done callback gets null or the exception.
    /// </summary>
    public sealed class RevitTaskRunner : IDisposable
    {
        readonly Queue<(string Label, Action<UIApplication> Work, Action<Exception> Done)> _queue = new();
        readonly ExternalEvent _event;
        bool _raised;
        bool _busy;

        public string Name { get; }

        public bool IsBusy => _busy;

        public event EventHandler BusyChanged;

        public RevitTaskRunner(string name)
        {
            Name = name;
            _event = ExternalEvent.Create(new Handler(this));
        }

        public void Run(string label, Action<UIApplication> work, Action<Exception> done = null)
        {
            lock (_queue)
            {
                _queue.Enqueue((label, work, done));
                // A raised event takes the next job when it runs; one raise at a time.
                if (_raised) return;
                _raised = true;
            }
            SetBusy(true);
            _event.Raise();
        }

        void Next(UIApplication app)
        {
            (string Label, Action<UIApplication> Work, Action<Exception> Done) job;
            lock (_queue)
            {
                if (_queue.Count == 0) { _raised = false; job = default; }
                else job = _queue.Dequeue();
            }
            if (job.Work == null) { SetBusy(false); return; }
            Exception error = null;
            try { job.Work(app); }
            catch (Exception ex) { error = ex; }
            job.Done?.Invoke(error);
            bool more;
            lock (_queue) more = _raised = _queue.Count > 0;
            if (more) _event.Raise();
            else SetBusy(false);
        }

        void SetBusy(bool busy)
        {
            if (_busy == busy) return;
            _busy = busy;
            BusyChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            lock (_queue) _queue.Clear();
            _event.Dispose();
        }

        sealed class Handler : IExternalEventHandler
        {
            readonly RevitTaskRunner _runner;
            public Handler(RevitTaskRunner runner) { _runner = runner; }
            public void Execute(UIApplication app) => _runner.Next(app);
            public string GetName() => "Parapet " + _runner.Name;
        }
    }
}
