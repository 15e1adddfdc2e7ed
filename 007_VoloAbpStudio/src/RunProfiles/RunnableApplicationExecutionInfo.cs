/*
 * Carries an application's start order and its default batch start state.
 */
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableApplicationExecutionInfo
{
    public int Order { get; set; }
    
    public RunnableApplicationBatchStartState DefaultBatchStartState { get; set; }
}
