// Stands in for the framework's namespace Volo.Abp.AspNetCore.ExceptionHandling: turns an exception into
// the error text shown to the user; a business error given only a code shows the code and its data.
using System.Collections;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.AspNetCore.ExceptionHandling;

public class RemoteServiceErrorInfo
{
    public string Code { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public IDictionary Data { get; set; }
}

public interface IExceptionToErrorInfoConverter
{
    RemoteServiceErrorInfo Convert(Exception exception);
}

public class DefaultExceptionToErrorInfoConverter : IExceptionToErrorInfoConverter, ITransientDependency
{
    public RemoteServiceErrorInfo Convert(Exception exception)
    {
        var business = exception as BusinessException;
        var message = exception.Message;
        if (business != null && business.GivenMessage == null && business.Code != null)
        {
            var data = business.Data.Cast<DictionaryEntry>().Select(e => $"{e.Key}: {e.Value}").JoinAsString(", ");
            message = data.Length == 0 ? business.Code : $"{business.Code} ({data})";
        }

        return new RemoteServiceErrorInfo
        {
            Code = business?.Code,
            Message = message,
            Details = business?.Details,
            Data = exception.Data
        };
    }
}
