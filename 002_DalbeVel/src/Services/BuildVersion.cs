namespace DalbeVel.Services
{
    /// <summary>
    /// The service's version from its assembly version: "major.minor.build|revision".
    /// </summary>
    public class BuildVersion
    {
        public string GetBuildVersionData()
        {
            var version = typeof(BuildVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

            return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}|{Math.Max(version.Revision, 0)}";
        }
    }
}
