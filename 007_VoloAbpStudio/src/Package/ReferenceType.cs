/*
 * Enumerates two reference kinds, numbered explicitly from 1, so the default value 0 matches
 * neither member.
 */
namespace Volo.Abp.Studio.Package;

public enum ReferenceType
{
    Project = 1,
    Package = 2
}
