using System.Diagnostics;

namespace PRIRORA.Severity
{
    /// <summary>
    /// A named <see cref="TraceSource"/> whose <see cref="SourceSwitch"/> decides which severities
    /// are written.
    /// </summary>
    public class SeverityTraceSource : TraceSource
    {
        #region Constructors

        /// <summary>
        /// A source that writes nothing until its switch is raised.
        /// </summary>
        /// <param name="name">Name of the source, also used by configuration.</param>
        public SeverityTraceSource(string name) : base(name)
        {
        }

        /// <summary>
        /// A source that writes events of the given level and above.
        /// </summary>
        /// <param name="name">Name of the source, also used by configuration.</param>
        /// <param name="defaultLevel">Level used when configuration gives none.</param>
        public SeverityTraceSource(string name, SourceLevels defaultLevel) : base(name, defaultLevel)
        {
        }

        #endregion
    }
}
