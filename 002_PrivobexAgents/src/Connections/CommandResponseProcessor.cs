/*
 * Runs a background loop that reads messages from an agent connection and routes each one to a
 * pending request, found by a 16-byte Guid at the start of its payload.
 * StartProcessingIncomingMessages starts the loop on the thread pool without awaiting it. The loop
 * runs while the connection reports connected. A null message, a receive error or a processing
 * error is reported through HandleDroppedConnection and ends the loop, while
 * ObjectDisposedException ends it silently. Type 0 completes the request's completion source with
 * a result, exception or cancellation and removes the entry, and type 1 passes progress data to
 * the command and leaves the request pending.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Connections;

internal static class CommandResponseProcessor
{
    public static void StartProcessingIncomingMessages<TConnection>(TConnection connection, ConcurrentDictionary<Guid, PendingRequestMessage> pendingRequests)
        where TConnection : AgentConnection, IMessageReceiver
    {
        // The returned task is discarded, so failures surface only through HandleDroppedConnection
        // on the connection.
        _ = Task.Run(() => ProcessIncomingMessagesAsync(connection, pendingRequests));
    }
    public static async Task ProcessIncomingMessagesAsync<TConnection>(TConnection connection, ConcurrentDictionary<Guid, PendingRequestMessage> pendingRequests)
        where TConnection : AgentConnection, IMessageReceiver
    {
        // Makes the method return to its caller before the first receive, even when it is called
        // directly rather than through Task.Run.
        await Task.Yield();
        
        // IsConnected is checked only between messages; a receive already in progress ends by
        // returning null or throwing.
        while (connection.IsConnected)
        {
            AgentMessage container;
            try
            {
                container = await connection.ReceiveMessageAsync().ConfigureAwait(false);
                // A null message is treated as the remote end closing the connection.
                if(container == null)
                {
                    connection.HandleDroppedConnection(new AgentConnectionException(AgentConnectionError.ConnectionDropped, "The connection was dropped."));
                    break;
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed connection ends the loop without calling HandleDroppedConnection.
                break;
            }
            catch (Exception ex)
            {
                connection.HandleDroppedConnection(new AgentConnectionException(AgentConnectionError.ConnectionDropped, ex.Message, ex));
                break;
            }

            try
            {
                // An exception here, such as an unknown type code, drops the whole connection
                // rather than failing a single request.
                ProcessReceivedMessage(pendingRequests, container.MessageTypeCode, container.MessageData);
            }
            catch (Exception ex)
            {
                connection.HandleDroppedConnection(ex);
                break;
            }
        }
    }

    public static void ProcessReceivedMessage(ConcurrentDictionary<Guid, PendingRequestMessage> pendingRequests, int messageTypeCode, Stream messageData)
    {
        if (messageTypeCode == 0) // response
        {
            var idBytes = new byte[16];
            // Both message types start with the 16-byte request id, which is read here so the
            // stream is positioned at the status byte.
            messageData.Read(idBytes, 0, 16);
            var id = new Guid(idBytes);

            // A response whose id is not pending is read and ignored.
            if (pendingRequests.TryGetValue(id, out var request))
            {
                try
                {
                    // A zero status byte means success, and the response body follows; any other
                    // value means serialized error text follows, and 2 marks a canceled request.
                    var status = messageData.ReadByte();
                    if (status == 0)
                    {
                        object? response;
                        if (request.RequestCommand is IAgentCommandWithResponse cmdResponse)
                        {
                            try
                            {
                                // The body is passed as an OffsetStream from the current position,
                                // just past the status byte.
                                response = cmdResponse.DeserializeResponse(new OffsetStream(messageData, messageData.Position));
                                request.CompletionSource!.QueueTrySetResult(response);
                            }
                            catch (Exception ex)
                            {
                                // A body that fails to deserialize faults only this request,
                                // wrapped as MalformedResponse.
                                request.CompletionSource!.QueueTrySetException(new AgentConnectionException(AgentConnectionError.MalformedResponse, ex));
                            }
                        }
                        else
                        {
                            // Commands without a response type complete with null, and here a
                            // missing CompletionSource is tolerated.
                            request.CompletionSource?.QueueTrySetResult(null);
                        }
                    }
                    else
                    {
                        var remoteException = DeserializeException(messageData, status == 2);
                        // Status 2 makes DeserializeException build an OperationCanceledException,
                        // so the task ends canceled rather than faulted.
                        if (remoteException is OperationCanceledException)
                        {
                            request.CompletionSource!.QueueTrySetCanceled();
                        }
                        else
                        {
                            request.CompletionSource!.QueueTrySetException(remoteException);
                        }
                    }
                }
                finally
                {
                    // The entry is removed in finally, so it is gone even if completing the
                    // request throws, and a later message with the same id is ignored.
                    pendingRequests.TryRemove(id, out _);
                }
            }
        }
        else if (messageTypeCode == 1) // progress
        {
            var idBytes = new byte[16];
            messageData.Read(idBytes, 0, 16);
            var id = new Guid(idBytes);

            if (pendingRequests.TryGetValue(id, out var request))
            {
                try
                {
                    // Progress leaves the request pending, and errors from ProcessData are
                    // discarded so they never end the receive loop.
                    request.RequestCommand?.ProcessData(new OffsetStream(messageData, messageData.Position));
                }
                catch
                {
                }
            }
        }
        else
        {
            // Propagates to the loop, which reports the connection as dropped.
            throw new AgentConnectionException(AgentConnectionError.UnexpectedMessageType);
        }
    }

    /// <summary>
    /// Rebuilds the remote error as an InvalidOperationException, or an OperationCanceledException
    /// for a canceled request; optional details after the message are stored under RemoteMessage.
    /// </summary>
    private static Exception DeserializeException(Stream stream, bool canceled)
    {
        // leaveOpen is true, so disposing the reader leaves the message stream open; ReadString
        // reads a length-prefixed UTF-8 string.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        var message = reader.ReadString();
        var ex = canceled ? new OperationCanceledException(message) : (Exception)new InvalidOperationException(message);
        // Details are read only when bytes remain, which relies on the stream supporting Position
        // and Length.
        if (stream.Position < stream.Length)
        {
            var details = reader.ReadString();
            ex.Data["RemoteMessage"] = details;
        }

        return ex;
    }
}
