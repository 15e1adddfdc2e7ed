// Stands in for the framework's namespace Volo.Abp: the exception types that 006/007 throw and catch.
using Microsoft.Extensions.Logging;

namespace Volo.Abp;

public class AbpException : Exception
{
    public AbpException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>An error with a code (e.g. "AbpStudio:FileNotFound") and data; the message may be left out.</summary>
public class BusinessException : AbpException
{
    public string Code { get; set; }

    public string Details { get; set; }

    public LogLevel LogLevel { get; set; }

    /// <summary>The message as given, null when only a code was given.</summary>
    public string GivenMessage { get; }

    public BusinessException(
        string code = null,
        string message = null,
        string details = null,
        Exception innerException = null,
        LogLevel logLevel = LogLevel.Warning)
        : base(message ?? code ?? "A business error occurred.", innerException)
    {
        Code = code;
        Details = details;
        LogLevel = logLevel;
        GivenMessage = message;
    }

    public BusinessException WithData(string name, object value)
    {
        Data[name] = value;
        return this;
    }
}

/// <summary>A business error whose message is meant for the user.</summary>
public class UserFriendlyException : BusinessException
{
    public UserFriendlyException(
        string message,
        string code = null,
        string details = null,
        Exception innerException = null,
        LogLevel logLevel = LogLevel.Warning)
        : base(code, message, details, innerException, logLevel)
    {
    }
}
