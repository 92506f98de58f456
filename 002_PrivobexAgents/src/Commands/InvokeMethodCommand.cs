/*
 * Sends a reflected method, target object and arguments to the agent, invokes the method there and
 * returns its result. RemoteMethodSerializer encodes both the request and the response payloads.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.InvokeMethod)]
    internal sealed class InvokeMethodCommand : AgentCommand<object>
    {
        public override Task<object> GetResponseAsync()
        {
            try
            {
                // Invoke runs synchronously, so its return value is wrapped in an already
                // completed task.
                return Task.FromResult(this.Method.Invoke(this.TargetObject, this.Arguments));
            }
            catch(TargetInvocationException ex)
            {
                // Rethrows the exception raised by the invoked method instead of the reflection
                // wrapper, so callers see that exception's own type.
                throw ex.InnerException;
            }
        }

        protected override void Serialize(Stream stream) => RemoteMethodSerializer.Serialize(this.Method, this.TargetObject, this.Arguments, stream);
        protected override void Deserialize(Stream stream)
        {
            var data = RemoteMethodSerializer.Deserialize(stream);
            this.Method = data.Method;
            this.TargetObject = data.TargetObject;
            this.Arguments = data.Arguments;
        }
        public override void SerializeResponse(Stream stream, object response) => RemoteMethodSerializer.SerializeResponse(stream, response);
        public override object DeserializeResponse(Stream stream) => RemoteMethodSerializer.DeserializeResponse(stream);

        public MethodBase Method { get; set; }
        public object TargetObject { get; set; }
        public object[] Arguments { get; set; }
    }
}
