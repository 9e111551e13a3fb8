/*
 * Relays log messages to one callback that can be replaced at any time; without one, messages are
 * discarded.
 */
using System;

namespace CertificateServer.Services
{
    public class LogService : ILogService
    {
        private Action<string> _logAction;

        public void SetLogAction(Action<string> logAction)
        {
            _logAction = logAction;
        }

        public void Log(string message)
        {
            _logAction?.Invoke(message);
        }
    }
}
