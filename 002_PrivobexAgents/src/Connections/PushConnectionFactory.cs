/*
 * Opens a TCP connection to the client's agent endpoint by wrapping the BeginConnect/EndConnect
 * callback in a TaskCompletionSource. It then sends a handshake and starts reading incoming
 * messages. For protocol Agent2 or later with a non-classic agent, it also sends a connection
 * context command carrying the product, instance id and credentials. On any failure the TcpClient
 * is disposed and the exception is rethrown.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Connection factory that opens a TCP connection to the agent endpoint of the client.
    /// </summary>
    internal sealed class PushConnectionFactory : IServerConnectionFactory
    {
        public async Task<IServerConnection> OpenConnectionAsync(PrivobexAgentClientBase client, bool isolated, string? userName, System.Security.SecureString? password, CancellationToken cancellationToken = default)
        {
            var tcpClient = new TcpClient();
            try
            {
                // The TcpClient is stored as the task's AsyncState, so HandleEndConnect can
                // recover it from the callback state alone.
                var tcs = new TaskCompletionSource<ServerConnection>(tcpClient);
                tcpClient.BeginConnect(client.Endpoint.HostName, client.Endpoint.Port, this.HandleEndConnect, tcs);
                var connection = await tcs.Task.ConfigureAwait(false);
                await connection.SendHandshakeAsync(client.Endpoint).ConfigureAwait(false);
                // Incoming message processing begins after the handshake and before any command is
                // executed on the connection.
                connection.StartProcessingIncomingMessages();
                if (connection.ProtocolVersion >= AgentProtocolVersions.Agent2 && client.AgentType != AgentType.Classic)
                {
                    await connection.ExecuteCommandAsync(
                        new SetConnectionContextCommand
                        {
                            Product = client.AgentType,
                            InstanceId = client.InstanceId,
                            UserName = AH.NullIf(userName, string.Empty),
                            Password = password,
                            Isolated = isolated
                        },
                        client.AgentType,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                return connection;
            }
            catch
            {
                // Disposes the socket when connecting, the handshake or the context command fails,
                // so no open socket is left behind for a caller that never receives the
                // connection.
                tcpClient.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Disposes the whole client; the channel argument is not used.
        /// </summary>
        public void Disconnect(PrivobexAgentClientBase client, IServerConnection channel) => client.Dispose();

        private void HandleEndConnect(IAsyncResult result)
        {
            var tcs = (TaskCompletionSource<ServerConnection>)result.AsyncState!;
            var tcpClient = (TcpClient)tcs.Task.AsyncState!;
            try
            {
                tcpClient.EndConnect(result);
                tcs.TrySetResult(new ServerConnection(tcpClient.GetStream()));
            }
            catch (Exception ex)
            {
                // Dispose errors are swallowed, so the awaiting caller sees the original connect
                // exception.
                try { tcpClient.Dispose(); } catch { }
                tcs.TrySetException(ex);
            }
        }
    }
}
