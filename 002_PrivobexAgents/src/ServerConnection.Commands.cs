using System.Collections.Concurrent;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;

namespace Privobex.Agents
{
    /// <summary>
    /// Runs commands over the connection: each request waits, by its id, for the response that
    /// CommandResponseProcessor reads from the incoming messages.
    /// </summary>
    internal sealed partial class ServerConnection : IServerConnection, IMessageReceiver
    {
        private readonly ConcurrentDictionary<Guid, PendingRequestMessage> pendingRequests = new();

        public void StartProcessingIncomingMessages() => CommandResponseProcessor.StartProcessingIncomingMessages(this, this.pendingRequests);

        public async Task<object> ExecuteCommandAsync(AgentCommand command, AgentType agentType, CancellationToken cancellationToken)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            var id = Guid.NewGuid();
            var completion = new TaskCompletionSource<object>();
            this.pendingRequests[id] = new PendingRequestMessage(command, completion);
            try
            {
                var data = new MemoryStream();
                data.Write(id.ToByteArray(), 0, 16);
                command.WriteTo(data);
                data.Position = 0;
                await this.SendMessageAsync(agentType, command.Code, data).ConfigureAwait(false);

                // A running job is also canceled on the agent, by the id of its request.
                using (cancellationToken.Register(() =>
                {
                    completion.TrySetCanceled(cancellationToken);
                    if (command is JobStartCommand)
                        _ = this.SendCommandAsync(new JobCancelCommand { JobId = id }, agentType);
                }))
                    return await completion.Task.ConfigureAwait(false);
            }
            finally
            {
                this.pendingRequests.TryRemove(id, out _);
            }
        }
        public async Task<TResponse> ExecuteCommandAsync<TResponse>(AgentCommand<TResponse> command, AgentType agentType, CancellationToken cancellationToken = default)
            => (TResponse)await this.ExecuteCommandAsync((AgentCommand)command, agentType, cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Hands data to a job that this connection started and that is still running on the agent.
        /// </summary>
        public Task SubmitJobDataAsync(JobStartCommand command, AgentType agentType, byte[] data)
        {
            var id = this.pendingRequests.FirstOrDefault(r => r.Value.RequestCommand == command).Key;
            if (id == Guid.Empty)
                throw new InvalidOperationException("The job is not running on this connection.");
            return this.SendCommandAsync(new JobSubmitDataCommand { JobId = id, Data = data }, agentType);
        }
        /// <summary>
        /// Sends a send-only command (JobCancel, JobSubmitData): its body is only its own
        /// serialization, and no response comes back.
        /// </summary>
        private Task SendCommandAsync(AgentCommand command, AgentType agentType)
        {
            var data = new MemoryStream();
            command.WriteTo(data);
            data.Position = 0;
            return this.SendMessageAsync(agentType, command.Code, data);
        }

        Task<AgentMessage> IMessageReceiver.ReceiveMessageAsync() => this.ReadMessageAsync();

        public void HandleDroppedConnection(Exception error)
        {
            this.IsConnected = false;
            foreach (var id in this.pendingRequests.Keys)
            {
                if (this.pendingRequests.TryRemove(id, out var request))
                    request.CompletionSource.QueueTrySetException(error);
            }

            this.OnDisconnected(graceful: false);
        }
    }
}
