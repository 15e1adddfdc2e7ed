/*
 * Contract that queues an AsyncTask with optional info text and task model id; every bool flag
 * defaults to false.
 */
using System;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Services;

public interface IAsyncTaskService
{
    Task AddTaskAsync(
        AsyncTask asyncTask,
        string info = null,
        Guid? taskModelId = null,
        bool isGlobal = false,
        bool executeImmediately = false,
        bool blocksSolutionRunner = false,
        bool blockSolutionExplorer = false
    );
}
