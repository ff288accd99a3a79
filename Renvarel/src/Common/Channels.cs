using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Renvarel.Common
{


    public static class Channels
    {
        /// <summary>
        /// Distributes items from ch round-robin over n unbounded readers; n must be at least 1, or
        /// the modulo and array size fail.
        /// </summary>
        public static IList<ChannelReader<T>> Split<T>(ChannelReader<T> ch, int n)
        {
            // создаём выходные каналы-буферы
            Channel<T>[] outputs = new Channel<T>[n];
            for (int i = 0; i < n; i++)
            {
                outputs[i] = Channel.CreateUnbounded<T>();
            }

            // запускаем таск, который будет читать ch и распихивать по буферам
            _ = Task.Run(async () =>
            {
                int index = 0;
                Exception error = null;
                try
                {
                    // Items go out in order: with n = 3 the 1st, 4th, 7th... land in reader 0.
                    await foreach (var item in ch.ReadAllAsync())
                    {
                        // пишем в очередной буфер
                        await outputs[index].Writer.WriteAsync(item);
                        // смещаемся на следующий буфер (по кругу)
                        index = (index + 1) % n;
                    }
                }
                catch (Exception ex) { error = ex; }
                // когда ch завершён - завершаем и все выходные каналы, с ошибкой ch, если она была
                foreach (var i in outputs) i.Writer.Complete(error);
            });

            // возвращаем выходные буферы с доступом только на чтение
            return outputs.Select(i => i.Reader).ToArray();
        }


        /// <summary>
        /// The output finishes only after every input completes; a faulted input completes it
        /// with that error. Fan-in: order across inputs is not preserved, only within each input.
        /// </summary>
        public static ChannelReader<T> Merge<T>(IList<ChannelReader<T>> inputs)
        {
            // выходной буфер
            var output = Channel.CreateUnbounded<T>();

            // запускаем таск, который прочитает все входные буферы параллельно
            _ = Task.Run(async () =>
            {
                // Each input is pumped concurrently into the shared output; the output completes
                // only once every input has completed.
                async Task PumpInput(ChannelReader<T> input)
                {
                    // читаем элементы из входного буфера и пишем в выходной
                    await foreach (var item in input.ReadAllAsync())
                        await output.Writer.WriteAsync(item);
                }

                Exception error = null;
                try
                {
                    // запускаем параллельные задачи чтения со всех входных буферов 
                    // и ждём их завершения
                    await Task.WhenAll(inputs.Select(i => PumpInput(i)));
                }
                catch (Exception ex) { error = ex; }
                // по завершении всех задач - помечаем выходной буфер как завершённый
                output.Writer.Complete(error);
            });

            // возвращаем выходной буфер с доступом только на чтение
            return output;
        }
    }
}
