/*
 * Holds a set of tag strings without duplicates, compared case-sensitively by the default string
 * comparer, behind a one-slot semaphore that every read and write takes. The Tag array is what
 * XmlSerializer reads and writes: the getter returns a copy, and the setter merges into the
 * existing set instead of replacing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Corrade.Properties;

namespace Corrade.Notifications;

[XmlRoot(ElementName = "Tags")]
public class Tags
{
    private readonly HashSet<string> _tag = [];
    private       SemaphoreSlim      _lock = new(1, 1);

    [UsedImplicitly]
    public Tags()
    {
    }

    public Tags(IEnumerable<string> tags)
    {
        Add(tags);
    }

    [XmlElement(ElementName = "Tag")]
    public string[] Tag
    {
        get
        {
            _lock.Wait();
            try
            {
                // Copy taken under the lock, so callers such as Intersect can enumerate it while
                // other threads add tags.
                return _tag.ToArray();
            }
            finally
            {
                _lock.Release();
            }
        }
        set
        {
            // A null array leaves the set unchanged.
            if (value == null)
            {
                return;
            }

            _lock.Wait();
            try
            {
                foreach (var tag in value)
                {
                    if (_tag.Contains(tag))
                    {
                        continue;
                    }

                    _tag.Add(tag);
                }
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    public void Dispose()
    {
        // A second call finds no semaphore and returns.
        if (_lock == null) return;
        _lock.Dispose();
        _lock = null;
    }

    [UsedImplicitly]
    public void Add(object obj)
    {
        if (obj is string tag)
        {
            Add(tag);
        }
    }

    public void Add(string tag)
    {
        _lock.Wait();
        try
        {
            if (!_tag.Contains(tag))
            {
                _tag.Add(tag);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The whole sequence is added under one lock acquisition, skipping tags already present.
    /// </summary>
    public void Add(IEnumerable<string> enumTags)
    {
        _lock.Wait();
        try
        {
            foreach (var tag in enumTags)
            {
                if (_tag.Contains(tag))
                {
                    continue;
                }

                _tag.Add(tag);
            }
        }
        finally
        {
            _lock.Release();
        }
    }
}
