namespace Privobex.Agents
{
    /// <summary>
    /// Protocol versions for Privobex Agents.
    /// </summary>
    internal static class AgentProtocolVersions
    {
        /// <summary>
        /// Generation one protocol; values are spaced a thousand apart, leaving room between
        /// generations.
        /// </summary>
        public const int Agent1 = 1000;
        public const int Agent2 = 2000;
    }
}
