// Stand-in for the GrpcDotNetNamedPipes package (not served here): the caller's side of the pipe,
// a CallInvoker over Grpc.Core on the Unix socket that NamedPipeServer listens on.
using Grpc.Core;

namespace ZaltaVan.Core.External.GrpcDotNetNamedPipes;

public class NamedPipeChannel : CallInvoker
{
    private readonly CallInvoker _invoker;

    /// <summary>serverName is "." for this machine, the only one a Unix socket reaches.</summary>
    public NamedPipeChannel(string serverName, string pipeName)
    {
        var channel = new Channel(NamedPipeAddress.Host(NamedPipeAddress.SocketPath(pipeName)), NamedPipeAddress.Port,
            ChannelCredentials.Insecure);
        _invoker = new DefaultCallInvoker(channel);
    }

    public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        => _invoker.BlockingUnaryCall(method, host, options, request);

    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        => _invoker.AsyncUnaryCall(method, host, options, request);

    public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        => _invoker.AsyncServerStreamingCall(method, host, options, request);

    public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
        => _invoker.AsyncClientStreamingCall(method, host, options);

    public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
        => _invoker.AsyncDuplexStreamingCall(method, host, options);
}
