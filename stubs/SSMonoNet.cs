// Stand-in for SSMono.Net, the processor's networking library: the status codes this project names.
namespace SSMono.Net
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }
}
