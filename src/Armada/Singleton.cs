namespace Armada
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/ff650316.aspx
    /// </summary>
    public class Singleton<T> where T : class, new() // using this class as a singleton arg is a little hacky
    {
        /// <summary>
        /// One instance per closed generic type, so Singleton&lt;A&gt; and Singleton&lt;B&gt; each
        /// hold their own.
        /// </summary>
        private static T _instance = null;

        public static T Use
        {
            get
            {
                // The instance is created on the first read of Use, not at type load.
                if (_instance == null)
                {
                    _instance = new T();
                }
                return _instance;
            }
        }

        protected Singleton()
        {
        }
    }
}
