using System;

namespace WDHttpHelper
{
    public static class HttpHelper
    {
        /// <summary>
        /// The segments of a path, on either separator; the last one is the file name.
        /// </summary>
        public static string[] Tokenize(string value)
        {
            return value.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
