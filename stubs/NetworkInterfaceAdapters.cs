// Stands in for the Thinktecture.Net.NetworkInformation abstraction package (not served here): thin
// adapters over System.Net.NetworkInformation. Cards compare equal when they have the same Id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Thinktecture.Net.NetworkInformation
{
   public interface INetworkInterfaceInformation
   {
      INetworkInterface[] GetAllNetworkInterfaces();
   }

   public interface INetworkInterface
   {
      string Id { get; }
      string Name { get; }
      OperationalStatus OperationalStatus { get; }

      IIPInterfaceProperties GetIPProperties();
   }

   public interface IIPInterfaceProperties
   {
      IEnumerable<IUnicastIPAddressInformation> UnicastAddresses { get; }

      IIPv6InterfaceProperties GetIPv6Properties();
   }

   public interface IUnicastIPAddressInformation
   {
      IIPAddress Address { get; }
   }

   public interface IIPv6InterfaceProperties
   {
      int Index { get; }
   }

   public sealed class NetworkInterfaceInformation : INetworkInterfaceInformation
   {
      public INetworkInterface[] GetAllNetworkInterfaces()
         => NetworkInterface.GetAllNetworkInterfaces().Select(nic => (INetworkInterface)new NetworkInterfaceAdapter(nic)).ToArray();
   }

   public sealed class NetworkInterfaceAdapter : INetworkInterface
   {
      private readonly NetworkInterface _nic;

      public NetworkInterfaceAdapter(NetworkInterface nic)
      {
         _nic = nic ?? throw new ArgumentNullException(nameof(nic));
      }

      public string Id => _nic.Id;

      public string Name => _nic.Name;

      public OperationalStatus OperationalStatus => _nic.OperationalStatus;

      public IIPInterfaceProperties GetIPProperties() => new IPInterfacePropertiesAdapter(_nic.GetIPProperties());

      public override bool Equals(object obj) => obj is INetworkInterface other && Id == other.Id;

      public override int GetHashCode() => Id.GetHashCode();

      public override string ToString() => Name;

      private sealed class IPInterfacePropertiesAdapter : IIPInterfaceProperties, IIPv6InterfaceProperties
      {
         private readonly IPInterfaceProperties _properties;

         public IPInterfacePropertiesAdapter(IPInterfaceProperties properties)
         {
            _properties = properties;
         }

         public IEnumerable<IUnicastIPAddressInformation> UnicastAddresses
            => _properties.UnicastAddresses.Select(a => (IUnicastIPAddressInformation)new UnicastAddress(new IPAddressAdapter(a.Address))).ToList();

         public int Index => _properties.GetIPv6Properties().Index;

         public IIPv6InterfaceProperties GetIPv6Properties() => this;
      }

      private sealed record UnicastAddress(IIPAddress Address) : IUnicastIPAddressInformation;
   }
}
