using System;
using System.Linq;

namespace S4RestAPI
{
    /// <summary>
    /// Extension methods to Uri
    /// </summary>
    static class UriExtensions
    {
        /// <summary>
        /// Extension method to append string building the Uri
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public static Uri Append(this Uri uri, params string[] paths)
        {
            // A null array returns the URI unchanged. A null element throws in the trim below.
            if (paths == null)
            {
                return uri;
            }

            // Exactly one slash joins each part: "a/" plus "/b" gives "a/b".
            return new Uri(paths.Aggregate(uri.AbsoluteUri, (current, path) => string.Format("{0}/{1}", current.TrimEnd('/'), path.TrimStart('/'))));
        }
    }
}
