using System;

namespace quaritor.Neptune
{
    /// <summary>
    /// Hands each event to every listener added, in the order they were added.
    /// </summary>
    public class EventSubjectController<T>
    {
        private Action<T> _onEvent;

        public void AddOnEventListener(Action<T> listener)
        {
            _onEvent += listener;
        }

        public void Invoke(T value)
        {
            _onEvent?.Invoke(value);
        }

        /// <summary>
        /// subject is the type the event is about; every listener hears it.
        /// </summary>
        public void Invoke(Type subject, T value)
        {
            Invoke(value);
        }
    }
}
