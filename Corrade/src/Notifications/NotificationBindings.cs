/*
 * Holds every notification binding in memory as a Notifications collection, with entries keyed by
 * group and each entry's Bindings listing type, URL, tags and afterburn, and writes the whole
 * collection to an XML state file after every change. The main constructor starts Load without
 * awaiting it. Load and Save take the same one-slot semaphore, so file reads and writes never
 * overlap. Add, Set and Update build one Binding per requested type and store it as a new group
 * entry when the store is empty or the group is absent; otherwise each merges into existing
 * entries in its own way. Remove and Purge drop bindings or whole entries, and ToEnumerable and
 * ListAll filter bindings for reading.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Notifications;

public class NotificationBindings
{
    /// <summary>
    /// One serializer instance for the Notifications type is shared by Load and Save.
    /// </summary>
    private static readonly XmlSerializer NotificationsSerializer = new(typeof(Notifications));
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Single slot, so only one of Load or Save touches the state file at a time.
    /// </summary>
    private readonly SemaphoreSlim _stateFileLock = new(1, 1);
    private readonly string _stateFile = Files.NotificationsStateFilePath;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;
    /// <summary>
    /// Starts empty, so queries made before Load finishes see no bindings; a successful Load
    /// replaces this object outright.
    /// </summary>
    private Notifications _notifications = new();
    /// <summary>
    /// Kept so Dispose can wait for the background load to complete.
    /// </summary>
    private Task _loadTask;
    private bool _disposedValue;

    /// <summary>
    /// Chains to the parameterless constructor, stores the dependencies, then starts Load without
    /// awaiting it.
    /// </summary>
    public NotificationBindings(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : this()
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _loadTask = Load(cancellationToken);
    }

    /// <summary>
    /// Leaves every dependency unset and starts no load.
    /// </summary>
    public NotificationBindings()
    {
    }

    /// <summary>
    /// True when any group entry's Bindings reports the notification; an entry whose Bindings is
    /// null counts as no match.
    /// </summary>
    public bool HaveNotification(string notification) =>
        _notifications.GetAll().Any(binding => binding.Bindings?.HaveNotifications(notification) ?? false);

    /// <summary>
    /// Merges bindings without replacing any existing ones.
    /// </summary>
    public async Task Add(string group, string url, IEnumerable<string> types, IEnumerable<string> tags,
        string afterburn)
    {
        // Accepts an array as is, materializes other sequences, and turns null into an empty
        // array, in which case no bindings are built.
        var enumTypes = types as string[] ?? types?.ToArray() ?? [];
        var enumTags  = tags as string[] ?? tags?.ToArray() ?? [];
        // One Binding per type, all sharing url and afterburn, with a fresh Tags built each time
        // the selector runs; e.g. types [alert, chat] with URL U give alert→U and chat→U.
        var b = new Bindings(enumTypes
            .Select(type => new Binding(type, url, new Tags(enumTags), afterburn)));
        var notificationBindings = _notifications.GetAll();

        // Nothing stored at all: the new bindings become the group's entry and there is nothing to
        // merge into.
        if (!notificationBindings.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        // Get compares group names ignoring case, so this can hold several entries; it is
        // materialized because it is enumerated again below.
        var enumerable = _notifications.Get(group);
        var groupNotifications = enumerable as NotificationBinding[] ?? enumerable.ToArray();
        // Check whether the group exists, otherwise just add and return.
        if (!groupNotifications.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only those group entries whose Bindings report having the requested types.
        var bindings = _notifications.Get(group, enumTypes);
        var notifications = bindings as NotificationBinding[] ?? bindings.ToArray();
        // None of the group's entries has these types yet, so every new binding is appended to
        // every entry of the group.
        if (!notifications.Any())
        {
            // Check whether group notification types exist and if not then addd binding to all group notifications.
            foreach (var notificationBinding in groupNotifications)
            {
                foreach (var binding in b.Binding)
                {
                    notificationBinding.Bindings.Add(binding);
                }
            }
        }
        else
        {
            /*/
             * Group notification types exist, check whether the new url is not already present among the notifications,
             * if not then add all bindings to the appropriate notifications.
             /*/
            foreach (var notificationBinding in notifications.Where(notification =>
                         notification.Bindings.Binding.All(binding => binding.URL != url)))
            {
                // Reached only for matching entries with no binding at this URL, so repeating Add
                // with the same URL does not duplicate bindings on those entries.
                foreach (var binding in b.Binding)
                {
                    notificationBinding.Bindings.Add(binding);
                }
            }
        }

        // save the notifications.
        await Save(_cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces, in every entry of the group, the bindings of the given types with new ones
    /// pointing at url, keeping bindings of other types.
    /// </summary>
    public async Task Set(string group, string url, IEnumerable<string> types, IEnumerable<string> tags,
        string afterburn)
    {
        var enumTypes = types as string[] ?? types?.ToArray() ?? [];
        var enumTags  = tags as string[] ?? tags?.ToArray() ?? [];
        var b = new Bindings(enumTypes
            .Select(type => new Binding(type, url, new Tags(enumTags), afterburn)));
        var notificationBindings = _notifications.GetAll();

        if (!notificationBindings.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        var enumerable = _notifications.Get(group);
        var groupNotifications = enumerable as NotificationBinding[] ?? enumerable.ToArray();
        // Check whether the group exists, otherwise just add and return.
        if (!groupNotifications.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        var bindings = _notifications.Get(group, enumTypes);
        var notifications = bindings as NotificationBinding[] ?? bindings.ToArray();
        if (!notifications.Any())
        {
            // Check whether group notification types exist and if not then addd binding to all group notifications.
            foreach (var notificationBinding in groupNotifications)
            {
                foreach (var binding in b.Binding)
                {
                    notificationBinding.Bindings.Add(binding);
                }
            }
        }
        else
        {
            /*/
             * Group notification types exist, remove all bindings and replace with the new binding and add to the
             * notifications.
             /*/
            foreach (var notificationBinding in _notifications.Get(group))
            {
                // Despite its name, this list collects the bindings that stay, those whose type is
                // not being set.
                var removeBindings = new List<Binding>();
                foreach (var binding in notificationBinding.Bindings.Binding)
                {
                    // Keep the bindings that are not listed among the specified types.
                    if (!enumTypes.Contains(binding.Type))
                    {
                        removeBindings.Add(binding);
                    }
                }

                // E.g. an entry holding alert→A and chat→B, set for types [alert] with URL C,
                // keeps chat→B here and gains alert→C below.
                notificationBinding.Bindings.Set(removeBindings);
            }

            // Appended after the filtering pass so the new bindings are not themselves filtered
            // out.
            foreach (var notificationBinding in groupNotifications)
            {
                foreach (var binding in b.Binding)
                {
                    notificationBinding.Bindings.Add(binding);
                }
            }
        }

        // save the notifications.
        await Save(_cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Repoints existing bindings of the given types at url instead of adding new ones, unless the
    /// group or the types are missing, where it adds them like Add does.
    /// </summary>
    public async Task Update(string group, string url, IEnumerable<string> types, IEnumerable<string> tags,
        string afterburn)
    {
        var enumTypes = types as string[] ?? types?.ToArray() ?? [];
        var enumTags  = tags as string[] ?? tags?.ToArray() ?? [];
        var b = new Bindings(enumTypes
            .Select(type => new Binding(type, url, new Tags(enumTags), afterburn)));
        var notificationBindings = _notifications.GetAll();

        if (!notificationBindings.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        var enumerable = _notifications.Get(group);
        var groupNotifications = enumerable as NotificationBinding[] ?? enumerable.ToArray();
        // Check whether the group exists, otherwise just add and return.
        if (!groupNotifications.Any())
        {
            _notifications.Add(new NotificationBinding(group, b));
            await Save(_cancellationToken).ConfigureAwait(false);
            return;
        }

        var bindings = _notifications.Get(group, enumTypes);
        var notifications = bindings as NotificationBinding[] ?? bindings.ToArray();
        if (!notifications.Any())
        {
            // Check whether group notification types exist and if not then addd binding to all group notifications.
            foreach (var notificationBinding in groupNotifications)
            {
                foreach (var binding in b.Binding)
                {
                    notificationBinding.Bindings.Add(binding);
                }
            }
        }
        else
        {
            // Group notification types exist, update the notification binding type to the new url.
            foreach (var notification in notifications)
            {
                foreach (var binding in notification.Bindings.Binding)
                {
                    // Check whether the binding is listed among the specified types.
                    if (!enumTypes.Contains(binding.Type))
                    {
                        continue;
                    }

                    // Tags are merged into the existing set, never replaced, and only when some
                    // were given; afterburn is left as it was. E.g. alert→A tagged [x], updated
                    // with URL B and tags [y], becomes alert→B tagged [x, y].
                    binding.URL = url;
                    if (enumTags.Length == 0)
                    {
                        continue;
                    }

                    binding.Tags.Add(enumTags);
                }
            }
        }

        // save the notifications.
        await Save(_cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Strips every binding with this exact URL from all groups and drops entries that end up with
    /// no bindings.
    /// </summary>
    public async Task Remove(string bindingURL)
    {
        var purgeNotifications = new List<NotificationBinding>();
        foreach (var notification in _notifications.GetAll())
        {
            // Collects the bindings to keep, those with a different URL.
            var removeBindings = new List<Binding>();
            foreach (var binding in notification.Bindings.Binding)
            {
                if (binding.URL == bindingURL)
                {
                    continue; // Keep not matching bindings.
                }

                removeBindings.Add(binding);
            }

            // An entry whose bindings all matched, or which had none to begin with, is deleted
            // rather than left empty.
            if (removeBindings.Count == 0)
            {
                purgeNotifications.Add(notification);
            }
            else
            {
                notification.Bindings.Set(removeBindings);
            }
        }

        // Entries are removed after the scan, by group key.
        _notifications.Remove(purgeNotifications);
        await Save(_cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops a binding of the group when any one criterion matches: its URL is listed, it shares a
    /// tag with the given tags, or its type is listed. E.g. types [alert] with no URLs or tags
    /// removes only the group's alert bindings; with all three empty nothing is dropped.
    /// </summary>
    public async Task Remove(string group, IEnumerable<string> URLs, IEnumerable<string> types,
        IEnumerable<string> tags)
    {
        var enumURLs  = URLs as string[] ?? URLs?.ToArray() ?? [];
        var enumTypes = types as string[] ?? types?.ToArray() ?? [];
        var enumTags  = tags as string[] ?? tags?.ToArray() ?? [];
        var purgeNotifications = new List<NotificationBinding>();
        foreach (var notification in _notifications.Get(group))
        {
            // Again collects the bindings to keep.
            var removeBindings = new List<Binding>();
            foreach (var binding in notification.Bindings.Binding)
            {
                if (enumURLs.Contains(binding.URL))
                {
                    continue;
                }


                /*/
                 * If some tags are specified and the binding has one of the specified tags then continue processing
                /*/
                if (enumTags.Any() && enumTags.Intersect(binding.Tags.Tag).Any())
                {
                    continue;
                }

                /*/
                 * If some types are specified and the binding is matching one of the list, then continue processing.
                /*/
                if (enumTypes.Contains(binding.Type))
                {
                    continue;
                }

                /*/
                 * Keep notifications that do not match any of the above.
                /*/
                removeBindings.Add(binding);
            }

            if (removeBindings.Count == 0)
            {
                // There are not bindings remaining, mark the notification for deletion.
                purgeNotifications.Add(notification);
            }
            else
            {
                notification.Bindings.Set(removeBindings);
            }
        }

        _notifications.Remove(purgeNotifications);
        await Save(_cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lazy iterator: the whole body, including reading the arguments, runs only when the result is
    /// enumerated, and it reads the collection as it is at that time.
    /// </summary>
    public IEnumerable<Binding> ToEnumerable(string group, IEnumerable<string> types, IEnumerable<string> tags)
    {
        var enumTypes = types as string[] ?? types?.ToArray() ?? [];
        var enumTags  = tags as string[] ?? tags?.ToArray() ?? [];

        // With no filter at all, every binding of the group is returned.
        if (enumTypes.Length == 0 && enumTags.Length == 0)
        {
            foreach (var notification in _notifications.Get(group))
            {
                foreach (var binding in notification.Bindings.Binding)
                {
                    yield return binding;
                }
            }
        }
        else
        {
            foreach (var notification in _notifications.Get(group))
            {
                foreach (var binding in notification.Bindings.Binding)
                {
                    // Both filters given: the binding needs a listed type and at least one shared
                    // tag.
                    if (enumTypes.Contains(binding.Type) && enumTags.Intersect(binding.Tags.Tag).Any())
                    {
                        yield return binding;
                        continue;
                    }

                    // Only types given: the type alone decides.
                    if (enumTags.Length == 0 && enumTypes.Contains(binding.Type))
                    {
                        yield return binding;
                        continue;
                    }

                    // Only tags given: one shared tag is enough. E.g. types [alert] with tags [x]
                    // skips an alert binding tagged only [y], since none of the three tests
                    // passes.
                    if (enumTypes.Length == 0 && enumTags.Intersect(binding.Tags.Tag).Any())
                    {
                        yield return binding;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes every entry whose group matches ignoring case, then saves even if none matched.
    /// </summary>
    public async Task Purge(string group)
    {
        var removeNotifications = new List<NotificationBinding>();
        foreach (var notationBinding in _notifications.Get(group))
        {
            removeNotifications.Add(notationBinding);
        }

        // Removed in a second pass, after Get's lazy scan has finished.
        foreach (var notification in removeNotifications)
        {
            _notifications.Remove(notification);
        }

        await Save(_cancellationToken).ConfigureAwait(false);
    }

    public IEnumerable<NotificationBinding> ListAll()
        => _notifications.GetAll();

    /// <summary>
    /// Flattens the filtered bindings into one list of strings: each type name followed by the URLs
    /// bound to it, types in order of first appearance. E.g. alert→A, chat→B, alert→C yield alert,
    /// A, C, chat, B.
    /// </summary>
    public IEnumerable<string> ListAll(string group, IEnumerable<string> types, IEnumerable<string> tags)
    {
        foreach (var notificationBinding in ToEnumerable(group, types, tags)
                     .GroupBy(binding => binding.Type))
        {
            yield return notificationBinding.Key;
            foreach (var binding in notificationBinding)
            {
                yield return binding.URL;
            }
        }
    }

    /// <summary>
    /// Reads the state file under the lock and replaces the whole collection with its contents.
    /// </summary>
    private async Task Load(CancellationToken cancellationToken)
    {
        var stateFile = new FileInfo(_stateFile);
        // Check if the state directory exists and if not, create it.
        if (!stateFile.Exists)
        {
            // Creates only the directory; the file itself stays missing until the first Save.
            Directory.CreateDirectory(stateFile.Directory.FullName);
        }

        try
        {
            // Cancellation while waiting ends the load quietly, keeping the empty collection.
            await _stateFileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // A missing or unreadable file throws here; the warning below is logged and the
            // collection is left as it was.
            using var stream = new StreamReader(_stateFile);
            _notifications = (Notifications)NotificationsSerializer.Deserialize(stream);
        }
        catch (Exception ex)
        {
            _log.Warn(new LogMessage(Strings.Unable_to_load_notifications, ex.Message));
        }
        finally
        {
            _stateFileLock.Release();
        }
    }

    /// <summary>
    /// Writes the whole collection to the state file, overwriting its previous contents.
    /// </summary>
    private async Task Save(CancellationToken cancellationToken)
    {
        try
        {
            await _stateFileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // If cancelled before the lock is taken, nothing is written and the in-memory changes
            // stay unsaved.
            return;
        }

        try
        {
            await using var stream = new StreamWriter(_stateFile);
            NotificationsSerializer.Serialize(stream, _notifications);
        }
        catch (Exception ex)
        {
            // Failures are logged rather than thrown, so the caller's awaited task completes
            // normally.
            _log.Warn(new LogMessage(Strings.Unable_to_save_notifications, ex.Message));
        }
        finally
        {
            _stateFileLock.Release();
        }
    }

    /// <summary>
    /// Runs its cleanup once; later calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                if (_loadTask is not null)
                {
                    // Blocks until the background load ends; Task.Wait with a token throws
                    // OperationCanceledException if that token is cancelled first.
                    _loadTask.Wait(_cancellationToken);
                    _loadTask.Dispose();
                    _loadTask = null;
                }
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
