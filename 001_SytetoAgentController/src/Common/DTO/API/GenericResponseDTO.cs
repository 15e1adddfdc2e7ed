/*
 * Outcome flag and message; StateService's Error fills it with Success false.
 */
namespace Syteto.Common.DTO.API;

public class GenericResponseDTO
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;
}
