// Stand-in for NinjaTrader 8's add-on base (NinjaTrader.NinjaScript), which can't be had here. Not
// the platform's code; only the members SolsaVan calls. The platform sets State, which calls
// OnStateChange, and calls the window hooks for every window it opens or closes.
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Active, Terminated }

    public abstract class AddOnBase
    {
        private State state;

        public State State
        {
            get { return state; }
            set { state = value; OnStateChange(); }
        }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}
