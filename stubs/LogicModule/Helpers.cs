// Stand-in for the logic engine's SDK and the server's services (see README.md): the node's store,
// kept in one text file, and the scheduler that runs an action later on a timer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LogicModule.ObjectModel;

namespace LogicModule.Nodes.Helpers
{
    /// <summary>Thrown when the node's store can't be read or written.</summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public interface IPersistenceService
    {
        /// <summary>The value stored under <c>key</c>, or null when nothing is.</summary>
        string GetValue(LogicNodeBase node, string key);
        void SetValue(LogicNodeBase node, string key, string value);
        void DeleteValue(LogicNodeBase node, string key);
    }

    /// <summary>
    /// Keeps one node's values in a text file, one <c>key=value</c> line each (the first '='
    /// splits): read when created, rewritten on every change. A missing file stores nothing yet.
    /// </summary>
    public class FilePersistenceService : IPersistenceService
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly object _lock = new object();

        public FilePersistenceService(string path)
        {
            _path = path;
            try
            {
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        _values[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new CommunicationException($"The store {path} can't be read", e);
            }
        }

        public string GetValue(LogicNodeBase node, string key)
        {
            lock (_lock)
            {
                string value;
                return _values.TryGetValue(key, out value) ? value : null;
            }
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            lock (_lock)
            {
                _values[key] = value;
                Save();
            }
        }

        public void DeleteValue(LogicNodeBase node, string key)
        {
            lock (_lock)
            {
                _values.Remove(key);
                Save();
            }
        }

        private void Save()
        {
            try
            {
                File.WriteAllLines(_path, _values.Select(pair => pair.Key + "=" + pair.Value));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new CommunicationException($"The store {_path} can't be written", e);
            }
        }
    }

    /// <summary>Keeps the timer of a scheduled action alive until it has run.</summary>
    public class SchedulerToken
    {
        internal SchedulerToken(Timer timer)
        {
            Timer = timer;
        }

        internal Timer Timer { get; }
    }

    public interface ISchedulerService
    {
        /// <summary>Runs <c>action</c> once after <c>delay</c>, on a timer thread.</summary>
        SchedulerToken InvokeIn(TimeSpan delay, Action action);
    }

    public class TimerSchedulerService : ISchedulerService
    {
        public SchedulerToken InvokeIn(TimeSpan delay, Action action)
        {
            return new SchedulerToken(new Timer(state => action(), null, delay, Timeout.InfiniteTimeSpan));
        }
    }
}
