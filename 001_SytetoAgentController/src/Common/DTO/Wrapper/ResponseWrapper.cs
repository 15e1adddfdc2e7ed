using System.Net;
using Syteto.Common.DTO.API;

namespace Syteto.Common.DTO.Wrapper;

/// <summary>
/// Result of a call: Result is set when StatusCode is OK, ErrorResult otherwise (it may be null).
/// </summary>
public class ResponseWrapper<T>
{
    public HttpStatusCode StatusCode { get; set; }

    public GenericResponseDTO? ErrorResult { get; set; }

    public T? Result { get; set; }
}
