using System;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Studio;

/// <summary>
/// The error the studio services throw: a code such as "AbpStudio:FileNotFound", with the values
/// the message needs put in its data.
/// </summary>
public class AbpStudioException : BusinessException
{
    public AbpStudioException(
        string? code = null,
        string? message = null,
        string? details = null,
        Exception? innerException = null,
        LogLevel logLevel = LogLevel.Warning)
        : base(code, message, details, innerException, logLevel)
    {
    }

    public new AbpStudioException WithData(string name, object value)
    {
        base.WithData(name, value);
        return this;
    }
}
