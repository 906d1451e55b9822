/*
 * Settings object holding the RabbitMQ host, credentials, virtual host and the three queue names
 * that InitConnections copies into each bus's options.
 */
namespace Talneren.SMSSender.Creatio
{
    public class RabbitOptions
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// "/" is RabbitMQ's default virtual host.
        /// </summary>
        public string VirtualHost { get; set; } = "/";
        public string ExchangeName { get; set; } = "talneren.loyalty";
        public string QueueName_Sms { get; set; }
        public string QueueName_SmsStatusUpdated { get; set; }
        public string QueueName_SmppConnectionStateUpdated { get; set; }
        public int RetryCount { get; set; } = 5;
        public int Port { get; set; }
        public bool StrictConsumeOrder { get; set; } = true;
    }

}
