/*
 * Lists the kinds of target a custom command trigger can point at, stored as a byte.
 */
namespace Volo.Abp.Studio.Solutions.Commands;

public enum CustomCommandTriggerTargetType : byte
{
    HelmChartsRoot = 10,
    HelmMainChart = 11,
    HelmSubChart = 12,

    KubernetesService = 20
}
