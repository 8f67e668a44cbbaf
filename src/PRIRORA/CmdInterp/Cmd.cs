using System;

namespace PRIRORA.CmdInterp
{
    /// <summary>
    /// A typed command: the word that names it, what it does, and the action that does it.
    /// </summary>
    public class Cmd
    {
        #region Constructors

        /// <summary />
        /// <param name="name">The word typed for this command, matched case-insensitively.</param>
        /// <param name="description">Shown in the list of its level's commands.</param>
        /// <param name="action">Run when the command is typed.</param>
        public Cmd(string name, string description, Action action)
        {
            Name = name;
            Description = description;
            Action = action;
        }

        #endregion

        #region Properties

        internal string Name { get; }

        internal string Description { get; }

        internal Action Action { get; }

        #endregion
    }
}
