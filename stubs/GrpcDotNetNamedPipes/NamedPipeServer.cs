// Stand-in for the GrpcDotNetNamedPipes package (not served here): the service's pipe server.
// It hands the gRPC work to Grpc.Core on a Unix socket at Path.GetTempPath()/CoreFxPipe_<pipeName>,
// where .NET keeps named pipes off Windows.
using Grpc.Core;

namespace ZaltaVan.Core.External.GrpcDotNetNamedPipes;

public class NamedPipeServerOptions
{
    /// <summary>The pipe's ACL on Windows; a Unix socket takes the file's permissions instead.</summary>
    public System.IO.Pipes.PipeSecurity PipeSecurity { get; set; }
}

public class NamedPipeServer
{
    private readonly string _socketPath;
    private readonly ServerServiceDefinitionBinder _binder = new();
    private Server _server;

    public NamedPipeServer(string pipeName, NamedPipeServerOptions options)
    {
        _socketPath = NamedPipeAddress.SocketPath(pipeName);
    }

    public ServiceBinderBase ServiceBinder => _binder;

    public void Start()
    {
        // A socket file left by a process that did not stop cleanly would make the bind fail.
        File.Delete(NamedPipeAddress.SocketFile(_socketPath));
        _server = new Server
        {
            Services = { _binder.Builder.Build() },
            Ports = { new ServerPort(NamedPipeAddress.Host(_socketPath), NamedPipeAddress.Port, ServerCredentials.Insecure) }
        };
        _server.Start();
    }

    public void Kill()
    {
        _server?.KillAsync().Wait();
        _server = null;
        File.Delete(NamedPipeAddress.SocketFile(_socketPath));
    }

    private sealed class ServerServiceDefinitionBinder : ServiceBinderBase
    {
        public ServerServiceDefinition.Builder Builder { get; } = ServerServiceDefinition.CreateBuilder();

        public override void AddMethod<TRequest, TResponse>(Method<TRequest, TResponse> method, UnaryServerMethod<TRequest, TResponse> handler)
            => Builder.AddMethod(method, handler);

        public override void AddMethod<TRequest, TResponse>(Method<TRequest, TResponse> method, ClientStreamingServerMethod<TRequest, TResponse> handler)
            => Builder.AddMethod(method, handler);

        public override void AddMethod<TRequest, TResponse>(Method<TRequest, TResponse> method, ServerStreamingServerMethod<TRequest, TResponse> handler)
            => Builder.AddMethod(method, handler);

        public override void AddMethod<TRequest, TResponse>(Method<TRequest, TResponse> method, DuplexStreamingServerMethod<TRequest, TResponse> handler)
            => Builder.AddMethod(method, handler);
    }
}

internal static class NamedPipeAddress
{
    // Grpc.Core appends ":<port>" to a "unix:" host, so the server binds and the client dials the
    // same host and port.
    public const int Port = 0;

    public static string SocketPath(string pipeName) => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);

    public static string Host(string socketPath) => "unix:" + socketPath;

    public static string SocketFile(string socketPath) => socketPath + ":" + Port;
}
