/*
 * Queues an email request for another process to send. SendMailAsync packs recipients, subject,
 * body, link, sender and template details into SendMailParams, serializes it with Json.NET and
 * publishes the UTF-8 bytes to the "Mail.Send" queue through the default exchange. A connection
 * and channel are opened and closed on each call, and the queue is declared first so that
 * publishing has a queue to route to.
 */
using RabbitMQ.Client;
using Renvarel.Context;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;

namespace Renvarel.Services
{
    public class MailService
    {
        public async Task SendMailAsync(IEnumerable<MOL> toUsers, string subject, string body, string link = null, MOL fromUser = null, string templateFilename = "mail.html", Dictionary<string, string> templateParams = null)
        {
            var mail = new SendMailParams
            {
                ToUsers = toUsers,
                Body = body,
                FromUser = fromUser,
                Link = link,
                Subject = subject,
                TemplateFilename = templateFilename,
                TemplateParams = templateParams
            };

            var queueName = "Mail.Send";

            // Only the host name is set, so port, virtual host and credentials come from the
            // client library's defaults.
            var factory = new ConnectionFactory() { HostName = "rabbitmq" };

            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // Declaring an existing queue with the same settings is a no-op; declaring it with
                // different settings makes the broker reject the call.
                channel.QueueDeclare(queue: queueName,
                                    durable: false,
                                    exclusive: false,
                                    autoDelete: false,
                                    arguments: null);

                string message = JsonConvert.SerializeObject(mail);
                var messageBody = Encoding.UTF8.GetBytes(message);

                // The empty exchange name is the default exchange, which routes by queue name, so
                // routingKey must equal the declared queue.
                channel.BasicPublish(exchange: "",
                                    routingKey: queueName,
                                    mandatory: true,
                                    basicProperties: null,
                                    body: messageBody);
            }

            // Nothing above awaits, so the method runs synchronously and its task is already
            // complete on return.
            await Task.FromResult(0);
        }
    }

    public class SendMailParams
    {
        /// <summary>
        /// Same default template as the SendMailAsync parameter, for instances built without that
        /// method.
        /// </summary>
        public SendMailParams()
        {
            this.TemplateFilename = "mail.html";
        }
        public MOL FromUser { get; set; }
        public IEnumerable<MOL> ToUsers { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Link { get; set; }
        public string TemplateFilename { get; set; }
        public Dictionary<string, string> TemplateParams { get; set; }
    }
}
