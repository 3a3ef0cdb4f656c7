using OpenTap;
using System;

namespace Keysight.Tap.Plugins.RestApi
{
    /// <summary>
    /// Allows Closing actions to be assagned
    /// - equilavnt to a finally block in a try/catch
    /// </summary>
    public class ClosingAction
    {
        private TraceSource RestLog = HelperMethods.CreateRestDebugSource("ClosingActions");

        Action Action;
        string Name = "";
        public ClosingAction(string name, Action action)
        {
            Action = action;
            Name = name;
        }

        public void Execute()
        {
            // A null action is accepted by the constructor; Execute then does nothing and logs
            // nothing.
            if (Action != null)
            {
                RestLog.Debug($"Running '{Name}' closing action");
                Action();
            }
        }

    }
}
