/*
 * Connection settings for a RabbitMQ broker: host, virtual host and user credentials.
 */
namespace Renvarel.Services
{
    public class RmqConnection
    {
        public string HostName { get; set; }
        public string VirtualHost { get; set; }
        public string UserName { get; set; }

        public string UserPassword { get; set; }
    }
}
