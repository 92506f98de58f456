/*
 * Describes one template argument: its name together with either a default value or an out flag.
 * Each constructor sets at most one of the two, and ToString renders the declaration form: out
 * name, the bare name, or name = default.
 */
using System;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Represents an argument to a <see cref="IScriptTemplate"/> object.
    /// </summary>
    [Serializable]
    public sealed class TemplateArgumentInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateArgumentInfo"/> class.
        /// </summary>
        /// <param name="name">The name of the template argument.</param>
        public TemplateArgumentInfo(RuntimeVariableName name)
            : this(name, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateArgumentInfo"/> class.
        /// </summary>
        /// <param name="name">The name of the template argument.</param>
        /// <param name="defaultValue">The default value of the template argument.</param>
        public TemplateArgumentInfo(RuntimeVariableName name, string defaultValue)
        {
            // A name is required; the default value may be null, and ToString treats null as
            // having no default.
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            this.DefaultValue = defaultValue;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateArgumentInfo"/> class.
        /// </summary>
        /// <param name="name">The name of the template argument.</param>
        /// <param name="isOut">A value indicating whether the template argument is an out parameter.</param>
        public TemplateArgumentInfo(RuntimeVariableName name, bool isOut)
        {
            // This constructor leaves DefaultValue null, so an argument built here may be an out
            // parameter but never carries a default.
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            this.IsOut = isOut;
        }
        /// <summary>
        /// Gets the name of the template argument.
        /// </summary>
        public RuntimeVariableName Name { get; }
        /// <summary>
        /// Gets the default value of the template argument.
        /// </summary>
        public string DefaultValue { get; }
        /// <summary>
        /// Gets a value indicating whether the template argument is an out parameter.
        /// </summary>
        public bool IsOut { get; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Out takes precedence, giving out x. Otherwise name x with default 5 gives x = 5, and
            // with no default gives just x. An empty-string default still prints x = followed by
            // nothing, because only null counts as absent.
            if (this.IsOut)
                return "out " + this.Name;
            else if (this.DefaultValue == null)
                return this.Name.ToString();
            else
                return this.Name + " = " + this.DefaultValue;
        }
    }
}
