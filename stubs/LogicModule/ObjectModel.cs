// Stand-in for the logic engine's SDK and for the server that loads the node (see README.md):
// only the members that the node and the example call.
using System;
using System.Collections.Generic;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        public abstract void Execute();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsInput { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    /// <summary>
    /// The server's part for one node: one type, one persistence and one scheduler service, the
    /// node's values kept in the store file at <c>storePath</c>.
    /// </summary>
    public class NodeContext : INodeContext
    {
        private readonly Dictionary<Type, object> _services;

        public NodeContext(string storePath)
        {
            _services = new Dictionary<Type, object>
            {
                { typeof(ITypeService), new TypeService() },
                { typeof(IPersistenceService), new FilePersistenceService(storePath) },
                { typeof(ISchedulerService), new TimerSchedulerService() }
            };
        }

        public T GetService<T>()
        {
            return (T)_services[typeof(T)];
        }
    }

    /// <summary>
    /// The server's part that drives one node: sets an input or the parameter by name, runs
    /// Execute for an input and hands on the outputs set since the last run.
    /// </summary>
    public class NodeRunner
    {
        private readonly LogicNodeBase _node;

        public NodeRunner(LogicNodeBase node)
        {
            _node = node;
        }

        /// <summary>
        /// Sets the input or parameter <c>name</c> from text (numbers in invariant culture). For
        /// an input, calls Execute and returns each output set since the last run as name and
        /// text, then clears every WasSet; the parameter is only set and returns none. Throws
        /// ArgumentException for a name that is no input or parameter and FormatException for a
        /// value that doesn't parse.
        /// </summary>
        public IList<KeyValuePair<string, string>> Send(string name, string text)
        {
            var property = _node.GetType().GetProperty(name);
            bool isInput = property != null && property.IsDefined(typeof(InputAttribute), false);
            if (!isInput && (property == null || !property.IsDefined(typeof(ParameterAttribute), false)))
                throw new ArgumentException($"{name} is no input or parameter");
            ((ValueObject)property.GetValue(_node)).SetText(text);

            var outputs = new List<KeyValuePair<string, string>>();
            if (!isInput) return outputs;

            _node.Execute();
            foreach (var p in _node.GetType().GetProperties())
            {
                var value = p.GetValue(_node) as ValueObject;
                if (value == null || !value.WasSet) continue;
                if (p.IsDefined(typeof(OutputAttribute), false))
                    outputs.Add(new KeyValuePair<string, string>(p.Name, value.GetText()));
                value.WasSet = false;
            }
            return outputs;
        }
    }
}
