/*
 * Severity of a Scriban validation message; default value 0 is Error.
 */
namespace Volo.Abp.Studio.Scriban;

public enum ScribanValidationMessageType
{
    Error,
    Warning
}
