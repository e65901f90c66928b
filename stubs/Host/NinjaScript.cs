// A stand-in for the host platform's API, not the platform itself: the base of an add-on and
// the calls through which the host's part drives it.
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults
    }
}

namespace NinjaTrader.NinjaScript.AddOns
{
    public abstract class AddOnBase
    {
        private State state;

        public string Name { get; set; }
        public string Description { get; set; }

        // The host's part moves the add-on to a state by setting it here, and the add-on hears
        // of each change through OnStateChange.
        public State State
        {
            get { return state; }
            set
            {
                state = value;
                OnStateChange();
            }
        }

        // The host's part reports each window that it opens and closes.
        public void ReportWindowCreated(Window window)
        {
            OnWindowCreated(window);
        }

        public void ReportWindowDestroyed(Window window)
        {
            OnWindowDestroyed(window);
        }

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnWindowCreated(Window window)
        {
        }

        protected virtual void OnWindowDestroyed(Window window)
        {
        }
    }
}
