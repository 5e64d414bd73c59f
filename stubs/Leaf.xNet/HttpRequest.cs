// Stand-in for the Leaf.xNet HTTP library (not served by NuGet): the members that EDMCL calls,
// doing real HTTP through System.Net. Like Leaf.xNet, an answer other than 2xx throws.
using System.Net;
using System.Text;

namespace Leaf.xNet
{
    public class HttpRequest
    {
        public HttpResponse Post(string address, string str, string contentType)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                // A failed request surfaces as WebClient's WebException here, not as the
                // HttpException that Leaf.xNet throws.
                return new HttpResponse(client.UploadString(address, str));
            }
        }
    }

    public class HttpResponse
    {
        private readonly string body;

        public HttpResponse(string body)
        {
            this.body = body;
        }

        public override string ToString() => body;
    }
}
