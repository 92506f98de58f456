/*
 * An immutable description of a message to send. OutgoingMessageQueue disposes MessageData after
 * each send attempt, so once a message is posted the queue owns its stream.
 */
using System.IO;

namespace Privobex.Agents
{
    /// <summary>
    /// Outgoing message
    /// </summary>
    internal sealed class OutgoingMessage
    {
        public OutgoingMessage(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            this.AgentType = agentType;
            this.MessageTypeCode = messageTypeCode;
            this.MessageData = messageData;
        }
        /// <summary>
        /// The agent type defaults to Meta when only a code and a payload are given.
        /// </summary>
        public OutgoingMessage(int messageTypeCode, Stream messageData)
            : this(AgentType.Meta, messageTypeCode, messageData)
        {
        }

        public AgentType AgentType { get; }
        /// <summary>
        /// Agent message type code
        /// </summary>
        public int MessageTypeCode { get; }
        /// <summary>
        /// Payload stream
        /// </summary>
        public Stream MessageData { get; }
    }
}
