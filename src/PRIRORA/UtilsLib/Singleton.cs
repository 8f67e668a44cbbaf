using System;

namespace PRIRORA.UtilsLib
{
    /// <summary>
    /// One shared instance of <typeparamref name="T"/> per process, made on first use.
    /// </summary>
    /// <typeparam name="T">A class with a public parameterless constructor.</typeparam>
    public static class Singleton<T>
        where T : class, new()
    {
        #region Fields

        /// <summary>
        /// The default <see cref="Lazy{T}"/> mode is thread-safe, so only one instance is made.
        /// </summary>
        private static readonly Lazy<T> s_lazy = new Lazy<T>();

        #endregion

        #region Properties

        /// <summary>
        /// The shared instance.
        /// </summary>
        public static T Instance => s_lazy.Value;

        #endregion
    }
}
