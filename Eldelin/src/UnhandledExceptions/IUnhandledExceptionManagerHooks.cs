/*
 * Hooks to register an exception handler and to take a screenshot, reported as a string.
 */
using System;

namespace Eldelin.UnhandledExceptions {
    public interface IUnhandledExceptionManagerHooks {
        void AddHandlerHook(Callback<Exception> handler);
        string TakeScreenshot();
    }
}
