/*
 * Tests PeriodicTaskFactory with real timing. A run that throws does not stop later runs, and runs
 * stop after Dispose. A task created with a zero interval is never started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Threading;

namespace Evvovik.Discovery.Tests
{
   public class PeriodicTaskFactoryTests
   {
      private readonly PeriodicTaskFactory _factory = new PeriodicTaskFactory(NullLogger.Instance);

      [Fact]
      public async Task RunsAgainAfterAFailingRunUntilDisposed()
      {
         var runs = 0;
         var task = _factory.Create(TimeSpan.FromMilliseconds(10), token =>
         {
            // The action runs on another thread, so the count is changed with Interlocked and read
            // with Volatile.
            Interlocked.Increment(ref runs);
            throw new InvalidOperationException("A failing run.");
         });

         task.Start();
         await TestSupport.WaitUntil(() => Volatile.Read(ref runs) >= 2);
         task.Dispose();
         // The first pause lets a run already in progress finish. After it, the count must not
         // change during the next 100 ms.
         await Task.Delay(50);
         var afterDispose = Volatile.Read(ref runs);
         await Task.Delay(100);

         Assert.Equal(afterDispose, Volatile.Read(ref runs));
      }

      [Fact]
      public async Task AnIntervalOfZeroNeverRuns()
      {
         var ran = false;
         using var task = _factory.Create(TimeSpan.Zero, token => ran = true);

         task.Start();
         await Task.Delay(100);

         Assert.False(ran);
      }
   }
}
