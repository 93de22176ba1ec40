using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Registry
{
    /// <summary>
    /// Thread-safe singleton registry for Tool Calling tools.
    /// </summary>
    public class ToolRegistry : IToolRegistry
    {
        /// <summary>
        /// Keyed by tool name with the default string comparer, so "Foo" and "foo" are different
        /// tools.
        /// </summary>
        private readonly ConcurrentDictionary<string, LLMToolDescriptor> _tools = new();

        /// <summary>
        /// Registers a new tool descriptor.
        /// </summary>
        public void Register(LLMToolDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(descriptor.Name))
                throw new ArgumentException("Tool name cannot be empty", nameof(descriptor));

            // TryAdd is atomic: of two concurrent registrations of one name, exactly one succeeds
            // and the other throws. An existing entry is never replaced.
            if (!_tools.TryAdd(descriptor.Name, descriptor))
            {
                throw new InvalidOperationException($"Tool '{descriptor.Name}' is already registered. Use Unregister first if you want to replace it.");
            }
        }

        /// <summary>
        /// Registers multiple tools at once.
        /// </summary>
        public void RegisterRange(IEnumerable<LLMToolDescriptor> descriptors)
        {
            // This is not atomic. If a descriptor fails, those before it stay registered and those
            // after it are not tried.
            foreach (var descriptor in descriptors)
            {
                Register(descriptor);
            }
        }

        /// <summary>
        /// Attempts to retrieve a tool by name.
        /// </summary>
        public bool TryGet(string name, out LLMToolDescriptor tool)
        {
            return _tools.TryGetValue(name, out tool);
        }

        /// <summary>
        /// Gets a tool by name, throwing if not found.
        /// </summary>
        public LLMToolDescriptor Get(string name)
        {
            if (!_tools.TryGetValue(name, out var tool))
            {
                // The message lists every registered name, which helps spot a misspelt tool.
                throw new KeyNotFoundException($"Tool '{name}' not found in registry. Available tools: {string.Join(", ", _tools.Keys)}");
            }
            return tool;
        }

        /// <summary>
        /// Returns all registered tools.
        /// </summary>
        public IReadOnlyCollection<LLMToolDescriptor> ListAll()
        {
            // This is a copy taken now, so later registrations do not change the returned
            // collection. The order is not defined.
            return _tools.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns a list of tools that match a predicate.
        /// </summary>
        public IReadOnlyCollection<LLMToolDescriptor> List(Func<LLMToolDescriptor, bool>? predicate = null)
        {
            // The predicate runs while enumerating the live dictionary, so concurrent changes may
            // or may not show up.
            var query = predicate != null 
                ? _tools.Values.Where(predicate) 
                : _tools.Values;
            
            return query.ToList().AsReadOnly();
        }

        /// <summary>
        /// Unregisters a tool by name (useful for testing).
        /// </summary>
        public bool Unregister(string name)
        {
            // Returns false when no tool by that name was registered.
            return _tools.TryRemove(name, out _);
        }

        /// <summary>
        /// Clears all registered tools (use with caution).
        /// </summary>
        public void Clear()
        {
            _tools.Clear();
        }

        /// <summary>
        /// Checks if a tool is registered.
        /// </summary>
        public bool Contains(string name)
        {
            return _tools.ContainsKey(name);
        }

        /// <summary>
        /// Gets the count of registered tools.
        /// </summary>
        public int Count => _tools.Count;
    }
}
