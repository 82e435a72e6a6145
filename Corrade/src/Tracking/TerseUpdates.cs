/*
 * Queues terse movement updates and passes each one to the notification assemblies named terse
 * through a dataflow pipeline. Add stores the update by ID, posts it to a buffer block linked to
 * an action block that runs SendNotification, then raises an Add event. After the notification has
 * run, the entry is dropped from the dictionary, so the collection holds only updates still
 * waiting or in flight. A token source linked to the outer token cancels the action block, and
 * Dispose unlinks the blocks and cancels that source.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Logging;
using Corrade;

namespace Corrade.Tracking
{
    /// <summary>
    /// A structure for holding terse updates.
    /// </summary>
    public class TerseUpdate
    {
        /// <summary>
        ///     The UUID of the terse update.
        /// </summary>
        public UUID ID { get; set; }

        /// <summary>
        ///     The type of entity that was updated.
        /// </summary>
        public string? Entity { get; set; } = null;

        /// <summary>
        ///     The new position of the entity, relative from the parent.
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        ///     The new rotation of the entity.
        /// </summary>
        public Quaternion Rotation { get; set; }

        /// <summary>
        ///     The region where this thing moved
        /// </summary>
        public string? Region { get; set; } = null;
    }

    /// <summary>
    /// A data structure for managing terse updates.
    /// </summary>
    public class TerseUpdates : Tracked, IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private readonly ActionBlock<TerseUpdate> _terseUpdateActionBlock;
        /// <summary>
        /// Disposing this link stops the buffer from passing further updates on.
        /// </summary>
        private readonly IDisposable _terseUpdateActionLink;
        /// <summary>
        /// Unbounded buffer that receives every update first and feeds the action block through the
        /// link.
        /// </summary>
        private readonly BufferBlock<TerseUpdate> _terseUpdateBufferBlock;
        private readonly ConcurrentDictionary<UUID, TerseUpdate> _updates;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private CancellationTokenSource _localCancellationTokenSource;
        private Task _notifyTask;

        public TerseUpdates(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            // Linked to the outer token, so either an outer shutdown or Dispose cancels the action
            // block and any SendAsync in Add.
            _localCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellationToken = _localCancellationTokenSource.Token;

            // Setup the updates collection.
            _updates = new ConcurrentDictionary<UUID, TerseUpdate>();

            _terseUpdateBufferBlock = new BufferBlock<TerseUpdate>();
            // With default options the action block handles one update at a time, so notifications
            // go out in the order the buffer releases them.
            _terseUpdateActionBlock = new ActionBlock<TerseUpdate>(SendNotification, new ExecutionDataflowBlockOptions
            {
                CancellationToken = _cancellationToken
            });
            // PropagateCompletion passes the buffer's completion or fault on to the action block.
            _terseUpdateActionLink = _terseUpdateBufferBlock.LinkTo(_terseUpdateActionBlock, new DataflowLinkOptions { PropagateCompletion = true });
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            // Unlinking first stops buffered updates from reaching the action block before
            // cancellation.
            _terseUpdateActionLink?.Dispose();
            _localCancellationTokenSource?.Cancel();
            if (_notifyTask is not null)
            {
                _notifyTask.Wait(CancellationToken.None);
                _notifyTask.Dispose();
                _notifyTask = null;
            }
            base.Dispose(disposing);
        }

        public override Type Type => typeof(TerseUpdate);

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        private async Task Add(TerseUpdate update)
        {
            // TryAdd keeps any existing entry with the same ID, but the new update is still sent
            // on to the buffer.
            _updates.TryAdd(update.ID, update);
            // The buffer is unbounded, so this completes as soon as the update is accepted.
            await _terseUpdateBufferBlock.SendAsync(update, _cancellationToken);
            // Raised only after queuing, so by now the notification may already have run and the
            // entry may be gone from _updates.
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, update)
            );
        }

        private async Task SendNotification(TerseUpdate terse)
        {
            try
            {
                // Hands the update, as the only argument, to the notification assemblies
                // registered under terse.
                await _corrade.NotificationAssemblies.Execute(@"terse", new object[]
                {
                    terse
                });
            }
            catch (Exception)
            {
                // A failed notification must not stop later updates from being sent.
            }
            // Runs whether or not the notification threw, and raises no CollectionChanged event.
            _updates.TryRemove(terse.ID, out var _);
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override IEnumerator GetEnumerator()
        {
            // Enumerates a snapshot of the pending updates taken when Values is read.
            return _updates.Values.GetEnumerator();
        }

        public override void Add<T>(T tracked)
        {
            Add(tracked as TerseUpdate);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Clear()
        {
            // Empties the dictionary without raising CollectionChanged; updates already queued in
            // the blocks are still sent.
            _updates.Clear();
        }

        public override bool TryGet<T>(UUID ID, out T item)
        {
            if (!_updates.TryGetValue(ID, out var update))
            {
                item = default(T);
                return false;
            }
            // If T is not compatible with TerseUpdate the cast gives null, and the method still
            // returns true.
            item = update as T;
            return true;
        }

        public override void Remove<T>(UUID tracked)
        {
            if (!_updates.TryRemove(tracked, out var terseUpdate)) return;
            // The Remove event carries the removed update; an unknown ID returns with no event.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, terseUpdate));
        }
    }
}
