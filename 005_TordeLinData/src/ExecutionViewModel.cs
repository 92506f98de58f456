/*
 * Wraps one execution record and turns its fields into display strings: the id, the local start
 * time, a readable state, an action phrase, and the execution log, which is fetched from the
 * engine only when read.
 */
using System;
using System.IO;
using Privobex.Romp;

namespace TordeLin.Data
{
    public sealed class ExecutionViewModel
    {
        private readonly RompExecutionData data;

        public ExecutionViewModel(RompExecutionData data)
        {
            this.data = data;
        }

        public int Id { get { return this.data.ExecutionId; } }
        /// <summary>
        /// Converts the start time to local time, then formats it with the current culture's
        /// default date format.
        /// </summary>
        public string Date { get { return this.data.StartDate.ToLocalTime().LocalDateTime.ToString(); } }
        public string State { get { return GetState(this.data.StatusCode); } }
        public string Product { get { return this.data.Product; } }
        public string Action
        {
            get
            {
                // An unknown product gives just "Unknown" instead of joining the action and
                // product.
                if (this.data.Product == "Unknown")
                    return "Unknown";
                else
                    return this.data.Action + " " + this.data.Product;

            }
        }
        public string Text
        {
            get
            {
                // Each read of Text has the engine write the log for this Id into a new writer, so
                // nothing is cached.
                using (var writer = new StringWriter())
                {
                    RompDeploymentEngine.WriteExecutionLog(this.Id, writer);
                    return writer.ToString();
                }
            }
        }
        /// <summary>
        /// Maps the status codes S, W and E to labels, and any other value, null included, falls to
        /// "Unknown".
        /// </summary>
        private static string GetState(string s)
        {
            switch (s)
            {
                case "S": return "OK";
                case "W": return "Warning";
                case "E": return "Error";
                default: return "Unknown";
            }
        }
    }
}
