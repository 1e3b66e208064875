// Stands in for the Thinktecture.Net.Sockets abstraction package (not served here): a thin adapter
// over System.Net.Sockets.Socket with the members this project calls.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Thinktecture.Net.Sockets
{
   public interface ISocket : IDisposable
   {
      AddressFamily AddressFamily { get; }
      bool IsBound { get; }
      IIPEndPoint LocalEndPoint { get; }

      void Bind(IIPEndPoint localEndPoint);
      void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value);
      void SetSocketOption(SocketOptionLevel level, SocketOptionName name, object value);
      ValueTask<SocketReceiveFromResult> ReceiveFromAsync(Memory<byte> buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken);
      ValueTask<int> SendToAsync(ReadOnlyMemory<byte> buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken);
   }

   public sealed class SocketAdapter : ISocket
   {
      private readonly Socket _socket;

      public SocketAdapter(Socket socket)
      {
         _socket = socket ?? throw new ArgumentNullException(nameof(socket));
      }

      public AddressFamily AddressFamily => _socket.AddressFamily;

      public bool IsBound => _socket.IsBound;

      public IIPEndPoint LocalEndPoint => _socket.LocalEndPoint is IPEndPoint endPoint ? new IPEndPointAdapter(endPoint) : null;

      public void Bind(IIPEndPoint localEndPoint) => _socket.Bind(localEndPoint.Unwrap());

      public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value) => _socket.SetSocketOption(level, name, value);

      public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, object value) => _socket.SetSocketOption(level, name, value);

      public ValueTask<SocketReceiveFromResult> ReceiveFromAsync(Memory<byte> buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken)
         => _socket.ReceiveFromAsync(buffer, SocketFlags.None, remoteEndPoint, cancellationToken);

      public ValueTask<int> SendToAsync(ReadOnlyMemory<byte> buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken)
         => _socket.SendToAsync(buffer, SocketFlags.None, remoteEndPoint, cancellationToken);

      public void Dispose() => _socket.Dispose();
   }
}
