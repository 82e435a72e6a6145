/*
 * Models notification bindings as XML-serialisable objects. Each Binding pairs a type with a URL,
 * tags and an afterburn string, and Bindings keeps a list of them plus a set of their distinct
 * types. One single-slot SemaphoreSlim guards both collections, so the list and the type set are
 * always read and changed together. The type set lets HaveNotifications answer with a hash lookup
 * instead of scanning the list. Set rebuilds both collections from scratch, while the Add
 * overloads and the Binding setter only append.
 */
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Corrade.Properties;

namespace Corrade.Notifications
{
    [XmlRoot(ElementName = "Binding")]
    public class Binding
    {
        /// <summary>
        /// Empty parameterless constructor that XmlSerializer needs in order to create the object
        /// before filling its properties.
        /// </summary>
        [UsedImplicitly]
        public Binding()
        {
        }

        public Binding(string type, string url, Tags tags, string afterburn)
        {
            Type = type;
            URL = url;
            Tags = tags;
            Afterburn = afterburn;
        }

        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "URL")]
        public string URL { get; set; }

        [XmlElement(ElementName = "Tags")]
        public Tags Tags { get; set; }

        [XmlElement(ElementName = "Afterburn")]
        public string Afterburn { get; set; }
    }

    [XmlRoot(ElementName = "Bindings")]
    public class Bindings
    {
        /// <summary>
        /// Bindings in insertion order; duplicates are kept here, unlike in _types.
        /// </summary>
        private List<Binding> _bindings = new();
        private SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Distinct Type values seen in _bindings; only Set clears it, and no method removes a
        /// single type.
        /// </summary>
        private readonly HashSet<string> _types = new();

        [XmlElement(ElementName = "Binding")]
        public Binding[] Binding
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // add bindings.
            get
            {
                _lock.Wait();
                try
                {
                    return _bindings.ToArray();
                }
                finally
                {
                    _lock.Release();
                }
            }
            // Appends rather than replaces: assigning two bindings to an object that already holds
            // three leaves five, and a null assignment is ignored.
            set
            {
                if (value is null)
                {
                    return;
                }

                _lock.Wait();
                try
                {
                    foreach (var b in value)
                    {
                        if (!_types.Contains(b.Type))
                        {
                            _types.Add(b.Type);
                        }

                        _bindings.Add(b);
                    }
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        public Bindings()
        {
        }

        public Bindings(IEnumerable<Binding> bindings)
        {
            Add(bindings);
        }

        public void Dispose()
        {
            if (_lock is not null)
            {
                _lock.Dispose();
                _lock = null;
            }
        }

        [UsedImplicitly]
        public void Add(object obj)
        {
            if (obj is not Binding binding)
            {
                return;
            }

            Add(binding);
        }

        public void Add(Binding binding)
        {
            _lock.Wait();
            try
            {
                _bindings.Add(binding);
                if (!_types.Contains(binding.Type))
                {
                    _types.Add(binding.Type);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Clears and refills both collections within one lock hold, so a reader never sees the
        /// list and type set out of step; if enumeration of the sequence throws, the lock is still
        /// released in finally.
        /// </summary>
        public void Set(IEnumerable<Binding> bindings)
        {
            _lock.Wait();
            try
            {
                _bindings.Clear();
                _types.Clear();
                foreach (var binding in bindings)
                {
                    if (!_types.Contains(binding.Type))
                    {
                        _types.Add(binding.Type);
                    }

                    _bindings.Add(binding);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        public void Add(IEnumerable<Binding> bindings)
        {
            _lock.Wait();
            try
            {
                foreach (var binding in bindings)
                {
                    if (!_types.Contains(binding.Type))
                    {
                        _types.Add(binding.Type);
                    }

                    _bindings.Add(binding);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Reads _types under the lock, so it is safe to run alongside Add or Set.
        /// </summary>
        public bool HaveNotifications(IEnumerable<string> types)
        {
            _lock.Wait();
            try
            {
                // True when at least one of the given types has a binding; an empty sequence gives
                // false.
                return _types.Overlaps(types);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Uses the default string comparer of the HashSet, so the match is exact and
        /// case-sensitive.
        /// </summary>
        public bool HaveNotifications(string type)
        {
            _lock.Wait();
            try
            {
                return _types.Contains(type);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
