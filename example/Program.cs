/*
 * Runs two discovery members in one process that share one configuration and one client factory.
 * One answers searches for the registration server service; the other searches and prints what
 * answered. Each search collects "Found" replies for MaxResponseWaitTime and then folds them by
 * sender id. A second search follows after the configuration's end point moves one port up, and
 * both members subscribe to the configuration's Changed event.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;
using Evvovik.Net;
using Evvovik.Threading;
using Thinktecture.Net.NetworkInformation;

namespace Evvovik.Discovery.Example
{
   /// <summary>
   /// Starts the library: one member plays a registration server, the other searches for it, before
   /// and after the configuration moves to the next port.
   /// </summary>
   public static class Program
   {
      public static async Task Main(string[] args)
      {
         using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
         var logger = loggerFactory.CreateLogger("Evvovik.Discovery");
         var configuration = JsonFileDiscoveryConfiguration.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "discovery.json"));

         // Declared before the members, so the using declarations dispose both members first and
         // this address information after them.
         using var addresses = new NetworkInterfaceAddressInformation(logger, new PeriodicTaskFactory(logger), new NetworkInterfaceInformation());
         var clientFactory = new MulticastClientFactory(logger, new SocketFactory(), addresses);
         using var server = new DiscoveryMember(logger, configuration, clientFactory);
         using var searcher = new DiscoveryMember(logger, configuration, clientFactory);

         var serverSettings = new DiscoveryWebApiSettings { Scheme = "https", Port = 8443, Fingerprint = "3F:A2:9C:01" };
         server.HandleRequest += async (sender, e) =>
         {
            if (e.Command.Name != "Search" || e.Payload.ServiceName != RegistrationServerEndpoint.SrsServiceName)
               return;

            // The reply goes out no sooner than MinResponseWaitTime after the search arrived.
            await Task.Delay(configuration.MinResponseWaitTime);
            // ReceiverId is the searcher's id, so other members drop this reply in OnReceived, and
            // the server drops its own echo because SenderId is its id.
            await server.MulticastMessage(new Command("Found"), serverSettings, receiverId: e.Payload.SenderId, receiverEndpoint: e.RemoteEndPoint, serviceName: RegistrationServerEndpoint.SrsServiceName);
         };

         var searcherSettings = new DiscoveryWebApiSettings { Scheme = "http", Port = 8080, Fingerprint = "none" };
         await SearchAsync(searcher, searcherSettings, configuration);
         configuration.ChangeEndpoint(new IPEndPoint(configuration.Endpoint.Address, configuration.Endpoint.Port + 1));
         await SearchAsync(searcher, searcherSettings, configuration);
      }

      private static async Task SearchAsync(DiscoveryMember searcher, DiscoveryWebApiSettings settings, IDiscoveryConfiguration configuration)
      {
         // Received is raised from one receive loop per socket on the thread pool, so replies may
         // be added from several threads at once.
         var answers = new ConcurrentQueue<DiscoveryRequestEventArgs>();
         EventHandler<DiscoveryRequestEventArgs> collect = (sender, e) =>
         {
            if (e.Command.Name == "Found")
               answers.Enqueue(e);
         };

         // Attached before the search is sent so that an early reply is not lost. Replies arriving
         // after the wait are not counted.
         searcher.HandleRequest += collect;
         await searcher.MulticastMessage(new Command("Search"), settings, RegistrationServerEndpoint.SrsServiceName);
         await Task.Delay(configuration.MaxResponseWaitTime);
         searcher.HandleRequest -= collect;

         var servers = answers.GroupBy(a => a.Payload.SenderId).Select(g => new RegistrationServerEndpoint(
            g.Key, g.First().Payload.Settings.Fingerprint, g.First().Payload.Settings.Scheme, g.First().Payload.Settings.Port,
            g.Select(a => a.RemoteEndPoint.Address).Distinct())).ToList();

         foreach (var found in servers)
            Console.WriteLine($"Registration server {found.Id}: {found.ServiceName} at {found.Scheme} port {found.Port}, fingerprint {found.Fingerprint}, addresses {string.Join(", ", found.Addresses)}");

         Console.WriteLine($"Found {servers.Count} registration server(s) on {configuration.Endpoint}.");
      }
   }
}
