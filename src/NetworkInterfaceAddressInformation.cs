using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Evvovik.Threading;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Used for gaining local NIC addresses and monitoring any changes of them.
   /// </summary>
   public class NetworkInterfaceAddressInformation : INetworkInterfaceAddressInformation
   {
      private readonly IPeriodicTaskFactory _periodicTaskFactory;
      private readonly INetworkInterfaceInformation _nicInfo;
      private readonly ILogger _logger;
      private readonly TimeSpan _interval;
      private readonly IDisposable _disposable;
      private readonly Subject<List<NetworkInterfaceAddress>> _subject;

      /// <summary>
      /// Replaced as a whole and never changed in place. The reference check in the periodic task
      /// relies on this, and readers always see one complete snapshot.
      /// </summary>
      private Dictionary<IIPAddress, NetworkInterfaceAddress> _addresses;

      /// <summary>
      /// Gets the observable with all matching addresses of all NICs.
      /// </summary>
      /// <value>
      /// The observable with the addresses.
      /// </value>
      public IObservable<List<NetworkInterfaceAddress>> AddressesChanged => _subject.AsObservable();

      /// <summary>
      /// Gets all matching addresses of all NICs.
      /// </summary>
      /// <value>
      /// The addresses.
      /// </value>
      public List<NetworkInterfaceAddress> Addresses => _addresses.Values.ToList();


      /// <summary>
      /// Initializes a new instance of the <see cref="NetworkInterfaceAddressInformation" /> class.
      /// </summary>
      /// <param name="logger">The logger.</param>
      /// <param name="periodicTaskFactory">The periodic task factory.</param>
      /// <param name="nicInfo">The network interface information to get the available NIC and IP information.</param>
      public NetworkInterfaceAddressInformation(
         ILogger logger,
         IPeriodicTaskFactory periodicTaskFactory,
         INetworkInterfaceInformation nicInfo)
         : this(logger, periodicTaskFactory, nicInfo, TimeSpan.FromSeconds(30))
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="NetworkInterfaceAddressInformation" /> class.
      /// </summary>
      /// <param name="logger">The logger.</param>
      /// <param name="periodicTaskFactory">The periodic task factory.</param>
      /// <param name="nicInfo">The network interface information to get the available NIC and address informations.</param>
      /// <param name="interval">The timespan for periodic check of address infromations. To disable set it to 0.</param>
      public NetworkInterfaceAddressInformation(
         ILogger logger,
         IPeriodicTaskFactory periodicTaskFactory,
         INetworkInterfaceInformation nicInfo,
         TimeSpan interval)
      {
         // Zero is accepted; a negative interval is rejected.
         if (interval < TimeSpan.Zero)
            throw new ArgumentException("Interval for checking NIC addresses cannot be negative.");

         _periodicTaskFactory = periodicTaskFactory ?? throw new ArgumentNullException(nameof(periodicTaskFactory));
         _nicInfo = nicInfo ?? throw new ArgumentNullException(nameof(nicInfo));
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         _interval = interval;


         _subject = new Subject<List<NetworkInterfaceAddress>>();
         // The first snapshot is taken before the periodic check starts, so the first tick
         // compares against it.
         _addresses = GetOwnAddresses();
         logger.LogInformation("Initial IPs: {@addresses}", _addresses.Keys);
         _disposable = StartPeriodicCheck();
      }

      private IDisposable StartPeriodicCheck()
      {
         var task = _periodicTaskFactory.Create(_interval, token =>
         {
            var oldAddresses = _addresses;
            var newAddresses = GetOwnAddresses();

            // check if we have added/removed an addresse(and NIC)
            if (newAddresses.Count != oldAddresses.Count)
            {
               _addresses = newAddresses;
            }
            else
            {
               // check if the addresses are the same
               foreach (var pair in newAddresses)
               {
                  // With equal counts, it is a change when an address is new or has moved to
                  // another card (different Id), or its text differs. Example: one address moving
                  // from card A to card B keeps the count but changes the Id.
                  if (!oldAddresses.TryGetValue(pair.Key, out var addr) || addr.NetworkInterface.Id != pair.Value.NetworkInterface.Id || addr.Address.ToString() != pair.Value.Address.ToString())
                  {
                     _addresses = newAddresses;
                     break;
                  }
               }
            }

            // Only a new reference means a change, so unchanged ticks publish nothing.
            if (!ReferenceEquals(oldAddresses, _addresses))
            {
               _logger.LogInformation("IPs has been changed: {@addresses}", _addresses.Keys);
               // Subscribers get the whole new list, not the difference.
               _subject.OnNext(newAddresses.Values.ToList());
            }
         });

         task.Start();

         return task;
      }

      private Dictionary<IIPAddress, NetworkInterfaceAddress> GetOwnAddresses()
      {
         var data = new Dictionary<IIPAddress, NetworkInterfaceAddress>();

         foreach (var nic in _nicInfo.GetAllNetworkInterfaces())
         {
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
               // An address reported twice, for instance by two cards, makes Add throw
               // ArgumentException.
               data.Add(a.Address, new NetworkInterfaceAddress(nic, a.Address));
            }
         }

         return data;
      }

      /// <summary>
      /// Dispose all allocated resources.
      /// </summary>
      public void Dispose()
      {
         // Stops the periodic check before disposing the subject that its ticks publish to.
         _disposable?.Dispose();
         _subject?.Dispose();
      }
   }
}
