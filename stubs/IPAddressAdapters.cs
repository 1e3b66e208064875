// Stands in for the Thinktecture.Net abstraction package (not served here): thin adapters over
// System.Net.IPAddress and System.Net.IPEndPoint that compare equal when they wrap equal values.
using System;
using System.Net;
using System.Net.Sockets;

namespace Thinktecture.Net
{
   public interface IIPAddress
   {
      AddressFamily AddressFamily { get; }

      IPAddress Unwrap();
   }

   public interface IIPEndPoint
   {
      IPEndPoint Unwrap();
   }

   public sealed class IPAddressAdapter : IIPAddress
   {
      private readonly IPAddress _address;

      public IPAddressAdapter(IPAddress address)
      {
         _address = address ?? throw new ArgumentNullException(nameof(address));
      }

      public AddressFamily AddressFamily => _address.AddressFamily;

      public IPAddress Unwrap() => _address;

      public override bool Equals(object obj) => obj is IIPAddress other && _address.Equals(other.Unwrap());

      public override int GetHashCode() => _address.GetHashCode();

      public override string ToString() => _address.ToString();
   }

   public sealed class IPEndPointAdapter : IIPEndPoint
   {
      private readonly IPEndPoint _endPoint;

      public IPEndPointAdapter(IPEndPoint endPoint)
      {
         _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
      }

      public IPEndPoint Unwrap() => _endPoint;

      public override bool Equals(object obj) => obj is IIPEndPoint other && _endPoint.Equals(other.Unwrap());

      public override int GetHashCode() => _endPoint.GetHashCode();

      public override string ToString() => _endPoint.ToString();
   }
}
