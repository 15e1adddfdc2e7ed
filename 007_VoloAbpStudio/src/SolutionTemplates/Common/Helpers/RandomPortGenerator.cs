/*
 * Draws random port numbers, by default between 44300 and 44399, and gives each name in a list a
 * port no earlier name holds.
 */
using System.Collections.Generic;
using Volo.Abp;

namespace Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

public static class RandomPortGenerator
{
    private static int DefaultMaxPort = 44399;
    private static int DefaultMinPort = 44300;

    public static Dictionary<string, int> GeneratePortsWithName(List<string> portNames, int? minPort = null, int? maxPort = null)
    {
        var ports = new Dictionary<string, int>();

        foreach (var portName in portNames)
        {
            int? generatedPort = null;
            // Keeps redrawing with no retry limit, so the range must hold at least as many ports
            // as there are names. A repeated name makes Dictionary.Add throw.
            while (!generatedPort.HasValue || ports.ContainsValue(generatedPort.Value))
            {
                generatedPort = Generate(minPort, maxPort);
            }
            
            ports.Add(portName, generatedPort.Value);
        }

        return ports;
    }
    
    public static int Generate(int? minPort = null, int? maxPort = null)
    {
        return RandomHelper.GetRandom(minPort ?? DefaultMinPort, maxPort ?? DefaultMaxPort);
    }
}
