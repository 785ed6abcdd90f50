/*
 * SignalR hub that declares no methods of its own and serves as a connection endpoint.
 */
using Microsoft.AspNetCore.SignalR;

namespace Server.Hubs;

public class ApiHub : Hub;
