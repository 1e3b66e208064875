/*
 * Create only wraps the action; nothing runs until Start. Start launches a loop that waits one
 * interval, runs the action with the task's token and repeats until Dispose cancels that token.
 * For a 30-second interval, the first run comes 30 seconds after Start, not at once. A negative
 * interval disables the task as well.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Evvovik.Threading
{
   /// <summary>
   /// An interval of zero disables the task. An exception from one run is logged and the next run
   /// still happens.
   /// </summary>
   public class PeriodicTaskFactory : IPeriodicTaskFactory
   {
      private readonly ILogger _logger;

      public PeriodicTaskFactory(ILogger logger)
      {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      }

      public IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action)
      {
         // The null check happens here, so PeriodicTask itself checks nothing.
         return new PeriodicTask(_logger, interval, action ?? throw new ArgumentNullException(nameof(action)));
      }

      private sealed class PeriodicTask : IPeriodicTask
      {
         private readonly ILogger _logger;
         private readonly TimeSpan _interval;
         private readonly Action<CancellationToken> _action;
         private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

         public PeriodicTask(ILogger logger, TimeSpan interval, Action<CancellationToken> action)
         {
            _logger = logger;
            _interval = interval;
            _action = action;
         }

         public void Start()
         {
            if (_interval > TimeSpan.Zero)
               _ = RunAsync(_cancellation.Token);
         }

         private async Task RunAsync(CancellationToken token)
         {
            try
            {
               while (true)
               {
                  // Dispose wakes this delay with OperationCanceledException; a run already in
                  // progress only sees the token it was given.
                  await Task.Delay(_interval, token);

                  try
                  {
                     _action(token);
                  }
                  catch (Exception ex)
                  {
                     _logger.LogError(default(EventId), ex, "Error during a periodic task run.");
                  }
               }
            }
            catch (OperationCanceledException)
            {
               // Disposed.
            }
         }

         public void Dispose()
         {
            _cancellation.Cancel();
         }
      }
   }
}
