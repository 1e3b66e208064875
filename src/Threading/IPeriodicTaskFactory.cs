using System;
using System.Threading;

namespace Evvovik.Threading
{
   /// <summary>
   /// Makes tasks that run an action every interval once started.
   /// </summary>
   public interface IPeriodicTaskFactory
   {
      IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action);
   }

   /// <summary>
   /// Dispose stops the runs.
   /// </summary>
   public interface IPeriodicTask : IDisposable
   {
      void Start();
   }
}
