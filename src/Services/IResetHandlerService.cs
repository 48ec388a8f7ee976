/*
 * Offers a Reset event for subscribers and a DoReset method for requesting a reset.
 */
using System;

namespace teltetro.Services
{
    public interface IResetHandlerService
    {
        event EventHandler Reset;

        void DoReset();
    }
}
