/*
 * Publishes messages to RabbitMQ queues on the host named rabbitmq, opening a fresh connection and
 * channel for each publish. One Publish overload serializes an RmqMessage to JSON, and another
 * sends raw bytes with headers. The async overload first appends a row to a database queue through
 * the queue_append procedure, then publishes this object itself as JSON. UID and QueueId are
 * overwritten by each async Publish, so the serialized object always carries the values of the
 * latest call.
 */
using Renvarel.Context;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Renvarel.Services
{
    /// <summary>
    /// JSON payload of the first Publish overload.
    /// </summary>
    public class RmqMessage
    {
        public int UID { get; set; }        
        public string Command { get; set; }
        public Guid QueueId { get; set; }
        public string Params { get; set; }
        public string JsonParams { get; set; }
    }

    public class RmqChannel
    {
        private readonly ConnectionFactory factory;
        protected readonly SharedDbContext db;

        /// <summary>
        /// Leaves ThreadName and Name null unless set through the properties; a null ThreadName is
        /// passed to queue_append as is.
        /// </summary>
        public RmqChannel(SharedDbContext dbContext)
        {
            db = dbContext;
            factory = new ConnectionFactory() { HostName = "rabbitmq" };
        }

        public RmqChannel(SharedDbContext dbContext, string threadName, string channelName)
        {
            db = dbContext;
            factory = new ConnectionFactory() { HostName = "rabbitmq" };
            this.ThreadName = threadName;
            this.Name = channelName;
        }

        public string ThreadName { get; set; }
        public string Name { get; set; }        
        public int UID { get; set; }
        public Guid QueueId { get; set; }
        public string JsonParams { get; set; }


        public void Publish(string channelName, RmqMessage msg)
        {
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                channel.QueueDeclare(queue: channelName,
                                     durable: false,
                                     exclusive: false,
                                     autoDelete: false,
                                     arguments: null);

                string message = JsonConvert.SerializeObject(msg);
                var body = Encoding.UTF8.GetBytes(message);

                channel.BasicPublish(exchange: "",
                                     routingKey: channelName,
                                     mandatory: true,
                                     basicProperties: null,
                                     body: body);
            }
        }

        /// <summary>
        /// Does not declare the queue, so channelName must already exist for the default exchange
        /// to route the body.
        /// </summary>
        public void Publish(string channelName, byte[] body, IDictionary<string, object> headers)
        {
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var properties = channel.CreateBasicProperties();
                // Headers are carried unchanged as AMQP message properties.
                properties.Headers = headers;

                channel.BasicPublish(exchange: "",
                                     routingKey: channelName,
                                     mandatory: true,
                                     basicProperties: properties,
                                     body: body);
            }
        }

        /// <summary>
        /// Обмен сообщениями с сервером событий (демоном)
        /// </summary>
        /// <param name="dbName">имя конкретной базы данных для обменного треда (если не указано - текущая defaultdb из подключения)</param>        
        /// <param name="priority">приоритет обработки сообщения (0 - обрабатывать как можно быстро)</param>
        public async Task Publish(Guid queueId, int userId, string channelName, string groupName, string commandName, string sqlCmd, int priority = 500, string dbName = null)
        {
            // Stored on the instance before publishing because the message below is this object
            // serialized.
            UID = userId;
            QueueId = queueId;
            // The {0}..{7} placeholders become database parameters, so sqlCmd and the names are
            // passed as values, not spliced into the SQL. The row is appended before publishing,
            // so a failing call publishes nothing. When dbName is null, the name returned by
            // db.GetCurrentDbName() is used.
            await db.Database.ExecuteSqlRawAsync(@"
                exec queue_append
                    @queue_id = {0},	
                    @dbname = {1},
                    @thread_id = {2},
                    @priority = {3},
                    @group_name = {4},
                    @name = {5},
                    @mol_id = {6},
                    @sql_cmd = {7},
                    @use_rmq = 1
                ", queueId, dbName ?? db.GetCurrentDbName(), ThreadName, priority, groupName, commandName, userId, sqlCmd);

            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                channel.QueueDeclare(queue: channelName,
                                     durable: false,
                                     exclusive: false,
                                     autoDelete: false,
                                     arguments: null);

                // Json.NET writes public properties only, so the message holds ThreadName, Name,
                // UID, QueueId and JsonParams. The context and factory are left out, and sqlCmd
                // and commandName travel only in the database row.
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));

                channel.BasicPublish(exchange: "",
                                     routingKey: channelName,
                                     mandatory: true,
                                     basicProperties: null,
                                     body: body);
            }
            
        }
    }
}
