/*
 * Byte-backed two-state flag whose default value 0 is Start.
 */
namespace Volo.Abp.Studio.RunProfiles;

public enum RunnableApplicationBatchStartState : byte
{
    Start,
    DontStart
}
