/*
 * Picks a random port and retries until the port is not in existingPorts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Packages.Building.Utils;

public class RandomPortService : ITransientDependency
{
    public async Task<int> GenerateAsync(int minPort = 50000, int maxPort = 60000, List<int> existingPorts = null)
    {
        // The retry loop runs only when a list is given and it holds fewer than maxPort - minPort
        // entries; otherwise one draw is returned without checking.
        if (existingPorts == null || existingPorts.Count >= maxPort - minPort)
        {
            return RandomHelper.GetRandom(50000, 60000);
        }

        int port;
        do
        {
            port = RandomHelper.GetRandom(50000, 60000);
        } while (existingPorts.Contains(port));

        return port;
    }
}
