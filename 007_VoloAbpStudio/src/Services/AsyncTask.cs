/*
 * Pairs a deferred async operation with a text that describes it.
 */
using System;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Services;

public class AsyncTask
{
    public Func<Task> Task { get; set; }
    public string Definition { get; set; }
}
