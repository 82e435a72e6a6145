using System;
using System.Collections;
using System.Collections.Generic;

namespace Corrade.Events;

/// <summary>
/// The grid's built-in animations the agent plays, by name: the states (standing, sitting, walking,
/// away…) an animation overrider would replace.
/// </summary>
public class AOEventArgs(IEnumerable<string> states) : EventArgs, IEnumerable<string>
{
    private readonly List<string> _states = [..states];

    public IEnumerator<string> GetEnumerator() => _states.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
