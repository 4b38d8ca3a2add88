/*
 * Base for view models that raise property and collection change events, routed through an
 * optional dispatcher delegate. When _dispatcherInvokeFunc is set, both OnPropertyChanged and the
 * nested collection pass their events to it; otherwise events fire inline on the calling thread.
 * Any change inside the owned WaitingInfo is re-raised as a change of the WaitingInfo property.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CyriRio.WebSigner.Client.UI;

namespace CyriRio.WebSigner.Client
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// When set, each notification is handed to this delegate as an action; the returned task
        /// is not awaited, so raising returns before handlers run.
        /// </summary>
        protected internal Func<Action, System.Threading.Tasks.Task> _dispatcherInvokeFunc;

        private readonly WaitingInfo waitingInfo;
        private event PropertyChangedEventHandler propertyChangedEvent;

        public WaitingInfo WaitingInfo => waitingInfo;

        protected ViewModelBase()
        {
            waitingInfo = new WaitingInfo();
            ((INotifyPropertyChanged)waitingInfo).PropertyChanged += WaitingInfo_PropertyChanged;
        }

        private void WaitingInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(WaitingInfo));
        }

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add => propertyChangedEvent += value;
            remove => propertyChangedEvent -= value;
        }

        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            if (propertyChangedEvent != null)
            {
                // The args are built before dispatching so the deferred action carries the name
                // captured at this call.
                var ev = new PropertyChangedEventArgs(propertyName);
                if (_dispatcherInvokeFunc != null) _dispatcherInvokeFunc(() => this.propertyChangedEvent(this, ev));
                else this.propertyChangedEvent(this, ev);
            }
        }

        /// <summary>
        /// Collection whose change events take the same dispatcher path as the owning view model's
        /// property changes.
        /// </summary>
        protected sealed class ConcurrencyObservableCollection<T> : ObservableCollection<T>
        {
            private readonly ViewModelBase vm;

            public ConcurrencyObservableCollection(ViewModelBase viewModel)
            {
                vm = viewModel;
            }

            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                // The delegate is read at each change, so setting it after construction applies to
                // later changes.
                if (vm._dispatcherInvokeFunc != null) vm._dispatcherInvokeFunc(() => base.OnCollectionChanged(e));
                else base.OnCollectionChanged(e);
            }
        }
    }
}
