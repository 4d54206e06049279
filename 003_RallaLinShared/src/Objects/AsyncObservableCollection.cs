/*
 * An ObservableCollection that raises its change events on the synchronization context it was
 * created on, so views bound to it can be fed from worker threads. Without a context (a plain
 * thread), events are raised on the changing thread. Raising is synchronous, so a handler has run
 * before the change method returns.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace RallaLin.Shared.Objects
{
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnPropertyChanged(e));
        }

        private void RaiseOnContext(System.Action raise)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                raise();
            }
            else
            {
                _synchronizationContext.Send(_ => raise(), null);
            }
        }
    }
}
