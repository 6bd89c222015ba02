/*
 * Declares delegate types for checking a user name and password, resolving and connecting to an
 * endpoint, and deciding whether to retry after an error.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

internal delegate Task<bool> AuthenticateHandler(string userName, string password);

internal delegate Task<EndpointResolution> ResolveEndpointHandler(EndPoint endPoint);

internal delegate ConnectResult ConnectHandler(EndPoint endPoint, CancellationToken cancellationToken);

internal delegate bool RetryDecisionHandler(ILogWriter2 log, int attempt, Exception error);
