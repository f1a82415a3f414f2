// Stand-in for the Nancy package, which the package registry here does not serve:
// only the request headers that WDDiscoveryService's helpers read.
using System.Collections;
using System.Collections.Generic;

namespace Nancy
{
    public class RequestHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
    {
        private readonly IDictionary<string, IEnumerable<string>> headers;

        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            // Kept as given; Nancy copies it case-insensitively.
            this.headers = headers;
        }

        public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
