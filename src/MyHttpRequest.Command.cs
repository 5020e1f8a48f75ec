using System;

namespace GALRIVIO.JsonWebService
{
    public partial class MyHttpRequest
    {
        /// <summary>
        /// Split the request line into command, uri, version and query parameters,
        /// and the headers into names and values.
        /// </summary>
        private void interpretCommand()
        {
            Elements = commandRaw.Split(' ');
            Command = Elements[0];
            resourceReq = (Elements.Length > 1 ? Elements[1] : "").Split(new char[] { '?' }, 2);
            UriC = Uri.UnescapeDataString(resourceReq[0].StartsWith("/") ? resourceReq[0].Substring(1) : resourceReq[0]);
            VersionC = Elements.Length > 2 ? Elements[2] : "HTTP/1.0";
            Params = resourceReq.Length > 1 ? resourceReq[1].Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            SplitPairs(Params, '=', true, out paramNames, out paramValues);
            SplitPairs(Headers, ':', false, out headerNames, out headerValues);
        }

        /// <summary>
        /// Split each "name=value" (or "name: value") at its first separator.
        /// </summary>
        /// <param name="decode">Percent-decode with "+" as a space (query string), else trim (headers).</param>
        internal static void SplitPairs(string[] pairs, char separator, bool decode, out string[] names, out string[] values)
        {
            names = new string[pairs.Length];
            values = new string[pairs.Length];
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] nv = pairs[i].Split(new char[] { separator }, 2);
                string value = nv.Length > 1 ? nv[1] : "";
                names[i] = decode ? Uri.UnescapeDataString(nv[0].Replace('+', ' ')) : nv[0].Trim();
                values[i] = decode ? Uri.UnescapeDataString(value.Replace('+', ' ')) : value.Trim();
            }
        }
    }
}
