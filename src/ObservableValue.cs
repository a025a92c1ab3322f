/*
 * Holds an optional value of type T and notifies subscribers through three events that can be
 * subscribed from several threads: ValueChanged, ValueCleared and PropertyChanged from
 * INotifyPropertyChanged. SetValue records in HasChanged whether the new value differs from the
 * one held. It stores the value and raises PropertyChanged only on a change, but raises
 * ValueChanged on every call. Clear drops the value and raises only ValueCleared.
 * BindableValue<T>.Bind relies on ValueChanged and ValueCleared to copy values and to track
 * emptiness.
 */
using System;
using System.ComponentModel;

namespace Monitoring
{
    public class ObservableValue<T> : INotifyPropertyChanged
    {
        private EventHandler valueChanged;
        private EventHandler valueCleared;
        private PropertyChangedEventHandler propertyChanged;
        private bool hasValue;
        private T currentValue;
        /// <summary>
        /// Reflects only the most recent SetValue; Clear leaves it as it was.
        /// </summary>
        private bool hasChanged;
        public ObservableValue()
        {
        }
        public event EventHandler ValueChanged
        {
            add
            {
                // Subscribes without a lock: it combines the handler with a snapshot and publishes
                // the result via CompareExchange. If another thread changed the field in between,
                // the loop retries on the newer delegate, so no concurrent subscription is lost.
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
                    EventHandler combined = (EventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueChanged, combined, previous);
                } while ((object)current != (object)previous);
            }
        }

        public event EventHandler ValueCleared
        {
            add
            {
                // Uses the same compare-and-retry pattern as ValueChanged, applied to the
                // cleared-handler field.
                EventHandler current, previous;
                current = valueCleared;
                do
                {
                    previous = current;
                    EventHandler combined = (EventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueCleared, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                EventHandler current, previous;
                current = valueCleared;
                do
                {
                    previous = current;
                    EventHandler combined = (EventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueCleared, combined, previous);
                } while ((object)current != (object)previous);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Uses the same compare-and-retry pattern, typed for PropertyChangedEventHandler.
                PropertyChangedEventHandler current, previous;
                current = propertyChanged;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref propertyChanged, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                PropertyChangedEventHandler current, previous;
                current = propertyChanged;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref propertyChanged, combined, previous);
                } while ((object)current != (object)previous);
            }
        }
        public bool HasValue
        {
            get { return hasValue; }
            // The setter is public: setting false directly, without Clear, keeps the old Value but
            // makes the next SetValue count as a change.
            set { hasValue = value; }
        }
        public T Value
        {
            get { return currentValue; }
            private set { currentValue = value; }
        }
        public bool HasChanged
        {
            get { return hasChanged; }
            private set { hasChanged = value; }
        }
        public virtual void SetValue(T newValue)
        {
            // Object.Equals lets reference types use their own Equals override and compares nulls
            // without throwing. Any value set where none was held counts as a change, even default(T).
            HasChanged = !HasValue || !Object.Equals(newValue, Value);
            if (HasChanged)
            {
                Value = newValue;
                HasValue = true;
                if (null != propertyChanged) propertyChanged(this, new PropertyChangedEventArgs(StringResources.ReadString(1)));
            }
            // Raised even when HasChanged is false, so a bound BindableValue sees every SetValue.
            // For example, setting 5 twice fires ValueChanged twice but PropertyChanged once.
            if (null != valueChanged) valueChanged(this, EventArgs.Empty);
        }
        public void Clear()
        {
            HasValue = false;
            // With HasValue false, a later SetValue of any value counts as a change.
            Value = default(T);
            // ValueChanged and PropertyChanged are not raised here, so subscribers that must
            // notice emptiness have to listen to ValueCleared.
            if (null != valueCleared) valueCleared(this, EventArgs.Empty);
        }
    }
}
