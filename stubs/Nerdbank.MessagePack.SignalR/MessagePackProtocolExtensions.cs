// Stand-in for the Nerdbank.MessagePack.SignalR package, which no registry here serves: only the
// extension method that Program.cs calls. It hands the work on to ASP.NET Core's own MessagePack hub
// protocol (Microsoft.AspNetCore.SignalR.Protocols.MessagePack); the shape provider and the
// serializer's settings passed in are not applied by it.
using Microsoft.AspNetCore.SignalR;
using PolyType;

namespace Nerdbank.MessagePack.SignalR;

public static class MessagePackProtocolExtensions
{
	public static ISignalRServerBuilder AddMessagePackProtocol(this ISignalRServerBuilder builder,
		ITypeShapeProvider typeShapeProvider, MessagePackSerializer serializer) =>
		MessagePackProtocolDependencyInjectionExtensions.AddMessagePackProtocol(builder);
}
