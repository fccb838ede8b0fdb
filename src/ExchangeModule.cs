using Nancy;
using System;

namespace mideDor
{
    public partial class ExchangeModule : NancyModule, IDisposable
    {
        private ExchangeSessionManager sessionManager;

        public void Dispose()
        {
            // Clears only the module's reference; the manager's own cleanup isn't invoked here.
            sessionManager = null;
        }
    }
}
