/*
 * Looks up localized strings in the application's resources by key, either strictly or falling
 * back to the key itself.
 */
using System;
using System.Windows;

namespace Updater.Utils
{
    public class Language
    {
        public static string Get(string key)
        {
            return Convert.ToString(Application.Current.FindResource(key));
        }

        /// <summary>
        /// Get throws when the key is absent, but this returns the key itself, so callers still get
        /// displayable text.
        /// </summary>
        public static string TryGet(string key)
        {
            try
            {
                return Convert.ToString(Application.Current.FindResource(key));
            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                return key;
            }
        }

        /// <summary>
        /// The format key must exist, but each argument is first tried as a key and is otherwise
        /// inserted as given.
        /// </summary>
        public static string Get(string key, string arg)
        {
            return String.Format(Get(key), TryGet(arg));
        }

        public static string Get(string key, string arg1, string arg2)
        {
            return String.Format(Get(key), TryGet(arg1), TryGet(arg2));
        }

        public static string Get(string key, string arg1, string arg2, string arg3)
        {
            return String.Format(Get(key), TryGet(arg1), TryGet(arg2), TryGet(arg3));
        }

        public string Get(string key, string[] args)
        {
            return String.Format(Get(key), args);
        }

    }
}
