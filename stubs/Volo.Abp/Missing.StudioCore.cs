// Stands in for the framework's RandomHelper (namespace Volo.Abp), which 007's port generators call:
// a random number from the shared generator.
namespace Volo.Abp;

public static class RandomHelper
{
    /// <summary>A random number that is at least minValue and less than maxValue.</summary>
    public static int GetRandom(int minValue, int maxValue)
    {
        return Random.Shared.Next(minValue, maxValue);
    }
}
