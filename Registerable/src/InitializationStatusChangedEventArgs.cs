/*
 * Carries the InitializationResult passed to InitializationResult.OnInitializationStatusChanged to
 * each handler, and only its constructor sets it.
 */
using System;

namespace Registerable
{
    public class InitializationStatusChangedEventArgs : EventArgs
    {
        private InitializationResult initializationResult;

        public InitializationResult InitializationResult
        {
            get { return initializationResult; }
            private set { initializationResult = value; }
        }

        public InitializationStatusChangedEventArgs(InitializationResult initializationResult)
        {
            this.InitializationResult = initializationResult;
        }
    }
}
