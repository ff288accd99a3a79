/*
 * Declares a channel that is started and stopped synchronously.
 */
namespace Renvarel.Services
{
    public interface IRmqHostedChannel
    {
        public void Start();
        public void Stop();
    }
}
