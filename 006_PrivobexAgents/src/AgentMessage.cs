/*
 * An immutable message made of an agent type, a type code and a payload stream. The shorter
 * constructor uses Meta as the agent type.
 */
using System.IO;

namespace Privobex.Agents
{
    internal sealed class AgentMessage
    {
        public AgentMessage(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            this.AgentType = agentType;
            this.MessageTypeCode = messageTypeCode;
            this.MessageData = messageData;
        }

        public AgentMessage(int messageTypeCode, Stream messageData)
            : this(AgentType.Meta, messageTypeCode, messageData)
        {
        }

        public AgentType AgentType { get; }
        public int MessageTypeCode { get; }
        public Stream MessageData { get; }
    }
}
