/*
 * CoordinatorDisposable is the subscription token that ObserverCollection returns; disposing it
 * removes it from its owner's list. LambdaObserver forwards OnNext to a delegate and ignores
 * completion and errors.
 */
using System;

namespace Common
{
   internal class CoordinatorDisposable<T> : IDisposable
   {
      public ObserverCollection<T> Owner { get; set; }
      public IObserver<T> Observer { get; set; }

      public void Dispose()
      {
         Owner.RemoveObserver(this);
      }
   }

   internal class LambdaObserver<T> : IObserver<T>
   {
      private Action<T> onNext;

      public LambdaObserver(Action<T> onNext) { this.onNext = onNext; }
      public void OnCompleted() { }
      public void OnError(Exception error) { }
      public void OnNext(T value) { onNext(value); }
   }
}
