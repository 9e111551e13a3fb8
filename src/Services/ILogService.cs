/*
 * Sink for log messages; every controller writes its progress and errors through Log.
 */
namespace CertificateServer.Services
{
    public interface ILogService
    {
        void Log(string message);
    }
}
