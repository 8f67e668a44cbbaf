using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIRORA.CmdInterp
{
    /// <summary>
    /// A word that leads to further commands, such as "Network" in "Network Clients Show".
    /// </summary>
    public class CmdLevel : Cmd
    {
        #region Fields

        private readonly List<Cmd> m_cmds = new List<Cmd>();

        #endregion

        #region Constructors

        /// <summary />
        /// <param name="name">The word typed for this level, matched case-insensitively.</param>
        /// <param name="description">Shown in the list of its parent level's commands.</param>
        public CmdLevel(string name, string description) : base(name, description, null)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Add a command or a level below this level.
        /// </summary>
        public void AddCmd(Cmd cmd)
        {
            lock (m_cmds)
            {
                m_cmds.Add(cmd);
            }
        }

        /// <summary>
        /// The command of this level named by <paramref name="word"/>, or null.
        /// </summary>
        internal Cmd Find(string word)
        {
            lock (m_cmds)
            {
                return m_cmds.FirstOrDefault(cmd => string.Equals(cmd.Name, word, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Print this level's commands with their descriptions.
        /// </summary>
        internal void ShowCmds()
        {
            lock (m_cmds)
            {
                foreach (var cmd in m_cmds)
                {
                    Console.WriteLine("    {0} - {1}", cmd.Name, cmd.Description);
                }
            }
        }

        #endregion
    }
}
