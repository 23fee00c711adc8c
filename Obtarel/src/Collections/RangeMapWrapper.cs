/*
 * Forwards IRangeMap<T> calls to a replaceable inner map, and re-raises that map's RangeChanged
 * events as its own. While no map is set, it answers with false, null, an empty range or an empty
 * list. DummyRangeMap and DummyRangeMapView implement the same interfaces with those fixed answers
 * and keep no ranges. RangeMapExt adds a FirstOrDefault overload that matches any range.
 */
using System;
using System.Linq;

namespace Obtarel.Collections
{
    [CLSCompliant( false )]
    public class RangeMapWrapper<T> : IRangeMap<T> where T : IEquatable<T>
    {
        /// <summary>
        /// The current inner map, null until SetImpl receives a non-null map. Forwarding members
        /// read it once into a local without taking _lock.
        /// </summary>
        IRangeMap<T> _impl;

        private readonly object _lock = new object();
        /// <summary>
        /// Under _lock, unsubscribes from the previous map before subscribing to the new one. A
        /// replaced map then no longer raises this wrapper's RangeChanged, and concurrent calls do
        /// not interleave their detach and attach steps.
        /// </summary>
        public void SetImpl( IRangeMap<T> impl )
        {
            lock ( _lock )
            {
                if ( _impl != null )
                    DetachHandlers( _impl );

                if ( impl != null )
                {
                    _impl = impl;
                    AttachHandlers( _impl );
                }
            }
        }

        private void AttachHandlers( IRangeMap<T> _impl )
        {
            _impl.RangeChanged += _impl_RangeChanged;
        }

        private void DetachHandlers( IRangeMap<T> _impl )
        {
            _impl.RangeChanged -= _impl_RangeChanged;
        }

        private void _impl_RangeChanged( object sender, EventArgs<Range<uint>> e )
        {
            // Re-raises with the inner map as sender, not this wrapper. RangeChanged starts with a
            // no-op handler, so it is not null here.
            this.RangeChanged( sender, e );
        }

        public RangeMapWrapper( IRangeMap<T> impl )
        {
            SetImpl( impl );
        }
        /// <summary>
        /// Leaves the wrapper with no map: each forwarding member returns its default answer until
        /// SetImpl is called.
        /// </summary>
        public RangeMapWrapper()
        {
        }

        public event EventHandler<EventArgs<Range<uint>>> RangeChanged = ( _, __ ) => { };

        public bool Clear()
        {
            // Reading _impl once into a local keeps the null check and the call on the same map
            // even if SetImpl swaps it in between. False means either that no map was set or that
            // the inner map returned false.
            var impl = ( _impl );
            if ( impl == null )
                return false;

            return impl.Clear();
        }

        public bool ClearPartial( Predicate<IStatusRange<T>> match )
        {
            var impl = ( _impl );
            if ( impl == null )
                return false;

            return impl.ClearPartial( match );
        }

        public bool ClearPartial( Range<uint> range )
        {
            var impl = ( _impl );
            if ( impl == null )
                return false;

            return impl.ClearPartial( range );
        }

        public bool ClearPartial( Range<uint> range, Func<IStatusRange<T>, bool> removePredicate )
        {
            var impl = ( _impl );
            if ( impl == null )
                return false;

            return impl.ClearPartial( range, removePredicate );
        }

        public bool ChangeStatus( Range<uint> range, T status )
        {
            var impl = ( _impl );
            if ( impl == null )
                return false;

            return impl.ChangeStatus( range, status );
        }

        public Range<uint> TotalMapRange
        {
            get {
                var impl = ( _impl );
                if ( impl == null )
                    return new Range<uint>( 0, 0 );

                return impl.TotalMapRange;
            }
        }

        public IIndexable<IStatusRange<T>> GetRangesImage()
        {
            var impl = ( _impl );
            // With no map, an empty indexable is returned rather than null, so callers can read
            // Length directly.
            if ( impl == null )
                return IIndexableExt.Empty<IStatusRange<T>>();

            return impl.GetRangesImage();
        }

        public void MergeRangesFrom( IRangeMapView<T> otherMapView )
        {
            var impl = ( _impl );
            // With no map, the merge is dropped without any signal to the caller.
            if ( impl == null )
                return;

            impl.MergeRangesFrom( otherMapView );
        }

        public IStatusRange<T> FirstOrDefault( Func<IStatusRange<T>, bool> predicate )
        {
            var impl = ( _impl );
            // The lookups return null when no map is set, so callers must handle null the same way
            // as for "not found".
            if ( impl == null )
                return null;

            return impl.FirstOrDefault( predicate );
        }

        public IStatusRange<T> GetStatus( uint position )
        {
            var impl = ( _impl );
            if ( impl == null )
                return null;

            return impl.GetStatus( position );
        }

        public IStatusRange<T> FirstWithMax<Tresult>( Func<IStatusRange<T>, Tresult> projection ) where Tresult : IComparable<Tresult>
        {
            var impl = ( _impl );
            if ( impl == null )
                return null;

            return impl.FirstWithMax( projection );
        }

        public bool ContainsItems
        {
            get
            {
                var impl = ( _impl );
                if ( impl == null )
                    return false;

                return impl.ContainsItems;
            }
        }
    }

    /// <summary>
    /// Answers every change request with false and every lookup with null, keeping no ranges.
    /// </summary>
    [CLSCompliant( false )]
    public class DummyRangeMap<T> : DummyRangeMapView<T>, IRangeMap<T> where T : IEquatable<T>
    {
        public bool Clear()
        {
            return false;
        }

        public bool ClearPartial( Predicate<IStatusRange<T>> match )
        {
            return false;
        }

        public bool ClearPartial( Range<uint> range )
        {
            return false;
        }

        public bool ClearPartial( Range<uint> range, Func<IStatusRange<T>, bool> removePredicate )
        {
            return false;
        }

        public bool ChangeStatus( Range<uint> range, T status )
        {
            return false;
        }
        public IStatusRange<T> GetStatus( uint position )
        {
            return null;
        }

        public IStatusRange<T> FirstOrDefault( Func<IStatusRange<T>, bool> predicate )
        {
            return null;
        }

        public IStatusRange<T> FirstWithMax<Tresult>( Func<IStatusRange<T>, Tresult> projection ) where Tresult : IComparable<Tresult>
        {
            return null;
        }
    }

    [CLSCompliant( false )]
    public class DummyRangeMapView<T> : IRangeMapView<T> where T : IEquatable<T>
    {
        public Range<uint> TotalMapRange
        {
            get { return new Range<uint>( 0, 0 ); }
        }

        public IIndexable<IStatusRange<T>> GetRangesImage()
        {
            return IIndexableExt.Empty<IStatusRange<T>>();
        }

        public void MergeRangesFrom( IRangeMapView<T> otherMapView )
        {
        }

        public bool ContainsItems
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Raises RangeChanged with this view as sender. The null-conditional call skips raising
        /// when no handler is attached, because this event starts out null, unlike the wrapper's.
        /// </summary>
        protected virtual void OnRangeChanged( Range<uint> r )
        {
            RangeChanged?.Invoke( this, new EventArgs<Range<uint>>( r ) );
        }

        public event EventHandler<EventArgs<Range<uint>>> RangeChanged;
    }

    public static class RangeMapExt
    {
        [CLSCompliant( false )]
        public static IStatusRange<T> FirstOrDefault<T>( this IRangeMap<T> @this )
        {
            // Passes a predicate that accepts every range, so the result is whatever the map's own
            // FirstOrDefault returns first, or null from the wrapper and dummy maps when they hold
            // nothing.
            return @this.FirstOrDefault( s => true );
        }
    }
}
