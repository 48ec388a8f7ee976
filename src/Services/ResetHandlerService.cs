/*
 * Broadcasts a reset: DoReset raises Reset once for every subscribed handler and does nothing when
 * none is subscribed.
 */
using System;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class ResetHandlerService : Service, IResetHandlerService
    {
        public event EventHandler Reset;

        public void DoReset()
        {
            if (Reset != null)
                Reset(this, EventArgs.Empty);
        }
    }
}
