/*
 * Holds a value of type T with a HasValue flag and a ValueChanged event that can be subscribed
 * from several threads, and can be bound to an ObservableValue<T> so that it follows that source.
 * Bind subscribes a private BindingState to the source's ValueChanged and OnSourceCleared to the
 * source's ValueCleared. BindingState copies the source's Value and sets HasValue, while
 * OnSourceCleared only resets HasValue. Updates arriving from the source change state silently:
 * only SetValue and RaiseChanged invoke this object's own handlers.
 */
using System;

namespace Monitoring
{
    public class BindableValue<T>
    {
        private EventHandler valueChanged;
        private bool hasValue;
        private bool isBound;
        private T currentValue;
        public BindableValue()
        {
        }
        public event EventHandler ValueChanged
        {
            add
            {
                // Subscribes without a lock: it combines the new handler with a snapshot and
                // publishes the result with CompareExchange. If another thread replaced the
                // delegate in the meantime, the returned value differs from the snapshot and the
                // loop retries on the newer list.
                EventHandler current, previous;
                current = valueChanged;
                do
                {
                    previous = current;
                    EventHandler combined = (EventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueChanged, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                EventHandler current, previous;
                current = valueChanged;
                do
                {
                    previous = current;
                    // Uses the same retry loop as add; removing a handler that is not subscribed
                    // leaves the list unchanged, because Delegate.Remove then returns the list it
                    // was given.
                    EventHandler combined = (EventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueChanged, combined, previous);
                } while ((object)current != (object)previous);
            }
        }

        public bool HasValue
        {
            get { return hasValue; }
            set { hasValue = value; }
        }

        public bool IsBound {
            get { return isBound; }
            private set
            {
                isBound = value;
            }
        }

        public T Value { get { return currentValue; } private set { currentValue = value; } }

        public virtual void RaiseChanged()
        {
            if (null != valueChanged) valueChanged(this, EventArgs.Empty);
        }

        public virtual void SetValue(T newValue)
        {
            Value = newValue;
            HasValue = true;
            if (null != valueChanged) valueChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each call adds new subscriptions and removes none, so binding twice or to several
        /// sources leaves every bound source able to overwrite Value.
        /// </summary>
        internal void Bind(ObservableValue<T> source)
        {
            BindableValue<T>.BindingState state = new BindableValue<T>.BindingState();
            state.source = source;
            state.owner = this;
            IsBound = true;
            state.source.ValueChanged += new EventHandler(state.OnSourceChanged);
            state.source.ValueCleared += new EventHandler(OnSourceCleared);
        }
        private void OnSourceCleared(object sender, EventArgs e)
        {
            // Value is kept and only the flag drops, so readers must check HasValue before
            // trusting Value.
            HasValue = false;
        }
        sealed class BindingState
        {
            public BindableValue<T> owner;
            public ObservableValue<T> source;
            public BindingState()
            {
            }
            public void OnSourceChanged(object sender, EventArgs e)
            {
                // Writes through the owner's private setters and does not invoke the owner's
                // ValueChanged handlers.
                owner.HasValue = true;
                owner.Value = source.Value;
            }
        }
    }
}
