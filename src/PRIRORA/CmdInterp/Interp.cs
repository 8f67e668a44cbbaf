using System;

namespace PRIRORA.CmdInterp
{
    /// <summary>
    /// The command interpreter: a tree of <see cref="CmdLevel"/>s and <see cref="Cmd"/>s that
    /// typed command lines are run through. One is shared through
    /// <see cref="UtilsLib.Singleton{T}"/>.
    /// </summary>
    public class Interp
    {
        #region Fields

        private readonly CmdLevel m_top = new CmdLevel("", "Top level commands.");

        #endregion

        #region Methods

        /// <summary>
        /// The top-level <see cref="CmdLevel"/> of that name, added if there is none yet.
        /// </summary>
        /// <param name="name">The level's word.</param>
        /// <param name="description">Its description, used only where it is added.</param>
        public CmdLevel FindOrAddLevel(string name, string description)
        {
            lock (m_top)
            {
                if (m_top.Find(name) is CmdLevel level)
                {
                    return level;
                }

                level = new CmdLevel(name, description);
                m_top.AddCmd(level);
                return level;
            }
        }

        /// <summary>
        /// Run a typed command line: its words are matched level by level from the top. A
        /// <see cref="Cmd"/> reached runs its action; words that end on a level print its commands;
        /// a word that names nothing prints an error and the commands of that level.
        /// </summary>
        /// <param name="commandLine">The words typed, separated by white space.</param>
        public void Execute(string commandLine)
        {
            var level = m_top;
            foreach (var word in (commandLine ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                var cmd = level.Find(word);
                if (cmd == null)
                {
                    Console.WriteLine("Unknown command \"{0}\"; the commands here are:", word);
                    level.ShowCmds();
                    return;
                }

                if (!(cmd is CmdLevel next))
                {
                    cmd.Action();
                    return;
                }

                level = next;
            }

            Console.WriteLine("{0}", level.Description);
            level.ShowCmds();
        }

        #endregion
    }
}
