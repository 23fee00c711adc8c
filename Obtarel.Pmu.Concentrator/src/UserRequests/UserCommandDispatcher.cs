/*
 * Routes user commands to consumers by type and relays items from producers to listeners by type.
 * One lock guards the consumer, producer and listener lists and the started flag. Execute runs the
 * matching consumers synchronously on the caller's thread while that lock is held. Producer items
 * go the same way to listeners, on the producer's thread. Commands are dispatched only between
 * Start and Stop. Stop drops consumers and unsubscribes producers, but listeners stay registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Threading;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.UserCommands;
using log4net;

namespace Obtarel.Pmu.Concentrator.UserRequests
{
	public class UserCommandDispatcher : IUserCommandDispatcherInternal
	{
		private readonly PmuLog Log;

		public event ExceptionHandler Exception = delegate { };
		private volatile bool _started;

		private readonly TimedLock _lock = new TimedLock(typeof(UserCommandDispatcher));
		/// <summary>
		/// Each entry pairs the type given at registration with a wrapper that casts commands back
		/// to that type.
		/// </summary>
		private readonly List<Tuple<Type, IConsumer<IUserCommand>>> _consumers
			= new List<Tuple<Type, IConsumer<IUserCommand>>>();
		private readonly List<IProducerWrapper> _producers
			= new List<IProducerWrapper>();		
		/// <summary>
		/// Listeners are keyed by the type parameter they were registered with and are matched
		/// against a producer's type parameter.
		/// </summary>
		private readonly List<Tuple<Type, IListenerWrapper>> _listeners
			= new List<Tuple<Type, IListenerWrapper>>();	

		public UserCommandDispatcher(int pmuId)
		{			
			Log = new PmuLog(pmuId, LogManager.GetLogger(typeof(UserCommandDispatcher)));
		}

		/// <summary>
		/// consumers will receive events of type T
		/// </summary>
		public void AddConsumer<T>(IConsumer<T> consumer)
			where T : IUserCommand
		{
			// The same consumer added twice receives each matching command twice. Entries added
			// before Start are kept until Stop clears them.
			using (_lock.Acquire())
				_consumers.Add(new Tuple<Type, IConsumer<IUserCommand>>(typeof(T), new ConsumerWrapper<T>(consumer)));
		}

		public bool IsReady
		{
			get { return _started; }
		}

		/// <summary>
		/// Passes the given command to every consumer registered for its type.
		/// Always returns the given command.
		/// </summary>		
		public T Execute<T>(T command) where T : IUserCommand
		{			
			if (command == null)
				throw new ArgumentNullException("command");
			bool consumerFound = false;
			using (_lock.Acquire())
			{
				Log.Debug("Executing user command: ", command.ToString());
				// Before Start, or after Stop, the command is returned unchanged and no consumer
				// sees it.
				if (!IsReady)
				{
					Log.Warn("Dispatcher not ready");
					return command;
				}

				// part 1 - execution
				foreach (var consumer in _consumers.ToList())
				{					
					// A consumer registered for a base type or interface matches every command
					// deriving from it. For example, one registered for IUserCommand receives all
					// commands.
					if (TypeMatches(consumer.First, command.GetType()))
					{
						Log.Debug("Consumer: ", consumer.Second);
						// An exception thrown by a consumer leaves Execute and skips the remaining
						// consumers; the using block still releases the lock.
						consumer.Second.ConsumeItem(command);
						consumerFound = true;
					}
				}				

			}
			// The "no consumer" message is logged after the lock has been released.
			if (!consumerFound)
			{
				Log.Info("No consumers registered for user command: ", command.ToString(), 
					" (type: ", command.GetType(), "). ");
			}
			
			return command;
		}

		private static bool TypeMatches(Type listType, Type type)
		{
			return listType.Equals(type) || listType.IsAssignableFrom(type);			
		}

		public void AddProducer<T>(IProducer<T> producer)
		{
			// Creating the wrapper subscribes to the producer at once, so its items reach
			// listeners even before Start.
			using (_lock.Acquire())
				_producers.Add(new ProducerWrapper<T>(this, producer));
		}

		public void Start()
		{
			using (_lock.Acquire())
			{
				_started = true;
				Log.Info("UserCommandDispatcher started");
			}
		}

		/// <summary>
		/// Consumers have to be added again after a restart. Listeners survive Stop.
		/// </summary>
		public void Stop()
		{
			using (_lock.Acquire())
			{
				_consumers.Clear();
				_producers.ForEach(p => p.DetachHandlers());
				_producers.Clear();
				_started = false;
				Log.Info("UserCommandDispatcher stopped");
			}
		}
		#region Implementation of IUserCommandDistribution

		public void RegisterListener<T>(Action<T> callback)
		{
			using (_lock.Acquire())
				_listeners.Add(new Tuple<Type, IListenerWrapper>(typeof (T), new ListenerWrapper<T>(callback)));
		}

		public void UnregisterListener<T>(Action<T> callback)
		{
			// Removal goes by delegate equality and ignores T, so every entry holding an equal
			// callback is removed.
			using (_lock.Acquire())
				_listeners.RemoveAll(l => l.Second.IsListenerEqualTo(callback));		
		}
		#endregion

		private interface IListenerWrapper
		{
			bool IsListenerEqualTo(Object otherListener);
			void ExecuteAction(Object item );
		}
		private class ListenerWrapper<T> : IListenerWrapper
		{
			private readonly Action<T> _callback;

			public ListenerWrapper(Action<T> callback)
			{
				_callback = callback;
			}

			#region Implementation of IListenerWrapper

			public bool IsListenerEqualTo(object otherListener)
			{
				// Delegates compare equal when they share the same target and method, so an equal
				// delegate built separately still unregisters the listener.
				return _callback.Equals(otherListener);
			}

			public void ExecuteAction(object item)
			{			
				// The cast succeeds for non-null items, because a listener is only called when its
				// T is assignable from the producer's T.
				_callback((T)item);
			}

			#endregion
		}

		private interface IProducerWrapper
		{
			void DetachHandlers();
		}
		private class ProducerWrapper<T>: IProducerWrapper
		{
			private readonly UserCommandDispatcher _parent;
			private readonly IProducer<T> _producer;
			public ProducerWrapper(UserCommandDispatcher parent, IProducer<T> producer)
			{
				_parent = parent;
				_producer = producer;
				AttachHandlers();
			}

			private void AttachHandlers()
			{
				_producer.ItemProduced += Producer_ItemProduced;
			}
			public void DetachHandlers()
			{
				_producer.ItemProduced -= Producer_ItemProduced;
			}

			/// <summary>
			/// Listeners run on the producer's thread, one after another, while the parent's lock
			/// is held.
			/// </summary>
			void Producer_ItemProduced(object sender, ProducedItemEventArgs<T> e)
			{				
				// don't jump from producer thread to consumer thread - the caller has no assurance its item will be processed right away									
				using (_parent._lock.Acquire())
				{
					foreach (var listener in _parent._listeners.ToList())
					{
						// Matching uses the producer's declared T, not the runtime type of the
						// produced item.
						if (TypeMatches(listener.First, typeof(T)))
						{
							listener.Second.ExecuteAction(e.Item);	
						}
					}
				}
			}			
		}

		private class ConsumerWrapper<T>: IConsumer<IUserCommand>
		{
			private readonly IConsumer<T> _consumer;
			public ConsumerWrapper(IConsumer<T> c)
			{
				_consumer = c;
			}

			#region Implementation of IConsumer<in IUserCommand>

			public void ConsumeItem(IUserCommand item)
			{
				// Execute only passes commands whose runtime type is assignable to T, so this cast
				// holds.
				_consumer.ConsumeItem((T) (object) item);
			}

			#endregion

			#region Implementation of IStoppable

			/// <summary>
			/// Consumer wrappers hold no resources, so stopping them has nothing to release.
			/// </summary>
			public void Stop()
			{
				// do nothing
			}

			#endregion
		}
	}
}
