/*
 * Holds observer subscriptions and sends each dispatched item to them. The list is guarded by
 * locking the list itself, which is also exposed as SynchronizationObject. Dispatch and Dispose
 * copy the list under the lock and then call observers outside it, so an observer may subscribe or
 * unsubscribe while being called. Each Subscribe returns a CoordinatorDisposable whose Dispose
 * removes it from the list.
 */
using System;
using System.Collections.Generic;

namespace Common
{
	public class ObserverCollection<TItem> : IObservable<TItem>, IDisposable
	{
		private List<CoordinatorDisposable<TItem>> ObserverList { get; set; }
		public ObserverCollection()
		{
			this.ObserverList = new List<CoordinatorDisposable<TItem>>();
		}

		public object SynchronizationObject { get { return this.ObserverList; } }

		public void Dispose()
		{
			List<CoordinatorDisposable<TItem>> obs = new List<CoordinatorDisposable<TItem>>();
			lock(this.ObserverList)
			{
				this.ObserverList.ForEach((CoordinatorDisposable<TItem> ob) => obs.Add(ob));
			}
			obs.ForEach((CoordinatorDisposable<TItem> ob) => ob.Dispose());
		}
		public void Dispatch(TItem item)
		{
			List<CoordinatorDisposable<TItem>> obs = new List<CoordinatorDisposable<TItem>>();
			lock(this.ObserverList)
			{
				this.ObserverList.ForEach((CoordinatorDisposable<TItem> Ob) => obs.Add(Ob));
			}
			obs.ForEach((CoordinatorDisposable<TItem> Ob) => Ob.Observer.OnNext(item));
		}
		/// <summary>
		/// Copies the list without locking, so the caller should already hold
		/// SynchronizationObject. The returned action notifies that snapshot later, after the lock
		/// is released.
		/// </summary>
		public Action GetDispatchActionToUseAfterReleasingALock(TItem item)
		{
			List<CoordinatorDisposable<TItem>> obs = new List<CoordinatorDisposable<TItem>>();
			this.ObserverList.ForEach((CoordinatorDisposable<TItem> Ob) => obs.Add(Ob));
			return (() => obs.ForEach((CoordinatorDisposable<TItem> Ob) => Ob.Observer.OnNext(item)));
		}
		public IDisposable Subscribe(IObserver<TItem> observer)
		{
			CoordinatorDisposable<TItem> sub = new CoordinatorDisposable<TItem>
			{
				Owner = this,
				Observer = observer
			};

			lock(this.ObserverList)
				this.ObserverList.Add(sub);

			return sub;
		}
		public IDisposable Subscribe(Action<TItem> onNext)
		{
			CoordinatorDisposable<TItem> sub = new CoordinatorDisposable<TItem>
			{
				Owner = this,
				Observer = new LambdaObserver<TItem>(onNext)
			};

			lock(this.ObserverList)
				this.ObserverList.Add(sub);

			return sub;
		}
		/// <summary>
		/// Removal goes by reference, so disposing a subscription twice has no further effect.
		/// </summary>
		internal void RemoveObserver(CoordinatorDisposable<TItem> observer)
		{
			lock(this.ObserverList)
				this.ObserverList.Remove(observer);
		}
	}
}
