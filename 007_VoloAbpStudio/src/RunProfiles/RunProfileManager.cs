/*
 * Checks folder and application operations on a run profile against the copy loaded from
 * IRunProfileStore, then hands the file changes to RunProfileFileManager. Folder paths are
 * '/'-separated names that FolderExists walks from the root of the profile's folder tree. Requests
 * that change nothing return early, and most missing folders throw FolderNotFound, though
 * DeleteFolderAsync just returns. Each method loads the profile once, so its checks see the state
 * before any of its own writes.
 */
using Volo.Abp.Studio.Helpers;

namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileManager : StudioDomainServiceBase, IRunProfileManager
{
    private readonly RunProfileFileManager _runProfileFileManager;
    private readonly IRunProfileStore _profileStore;

    public RunProfileManager(RunProfileFileManager runProfileFileManager, IRunProfileStore profileStore)
    {
        _runProfileFileManager = runProfileFileManager;
        _profileStore = profileStore;
    }

    public async Task CreateFolderAsync(string profilePath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        if (!PathValidationHelper.IsValidFolderName(folderPath))
        {
            throw new AbpStudioException("AbpStudio:InvalidFolderName")
                .WithData("Name", folderPath);
        }

        var profile = await _profileStore.GetAsync(profilePath);
        // Input is trimmed and trailing slashes dropped, so " a/b/ " splits into ["a","b"]; an
        // empty segment, as in "a//b" or "/a", throws below.
        var folderNames = folderPath.Trim().TrimEnd('/').TrimEnd().Split('/');
        if (folderNames.Any(string.IsNullOrWhiteSpace))
        {
            throw new AbpStudioException("AbpStudio:IncorrectFolderName")
                .WithData("Name", folderPath);
        }

        // Each prefix is checked against the profile loaded once: for "a/b/c" with only "a"
        // existing, "a/b" and then "a/b/c" are created, parent before child.
        for (var index = 0; index < folderNames.Length; index++)
        {
            var currentFolders = folderNames.Take(index + 1).ToList();
            if (!FolderExists(profile, currentFolders))
            {
                var folderPathToCreate = string.Join('/', currentFolders);
                if (!folderPathToCreate.IsNullOrEmpty())
                {
                    await _runProfileFileManager.CreateFolderAsync(profilePath, folderPathToCreate);
                }
            }
        }
    }

    public async Task RenameFolderAsync(string profilePath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        if (!PathValidationHelper.IsValidFolderName(name))
        {
            throw new AbpStudioException("AbpStudio:InvalidFolderName")
                .WithData("Name", name);
        }

        var profile = await _profileStore.GetAsync(profilePath);
        // No trimming here, unlike creation. The same-name check runs before the existence check,
        // so renaming any path to its current last segment returns silently.
        var oldFolderNames = folderPath.Split('/');
        if (oldFolderNames.Last() == name)
        {
            return;
        }

        if (!FolderExists(profile, oldFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        if (name.Contains('/'))
        {
            throw new AbpStudioException("AbpStudio:IncorrectFolderName")
                .WithData("Name", name);
        }

        // The folder is renamed first, then applications are moved to the new path: "a/b" renamed
        // to "c" moves them from "a/b" to "a/c".
        await _runProfileFileManager.RenameFolderAsync(profilePath, folderPath, name);

        var newFolders = oldFolderNames.SkipLast(1).ToList();
        newFolders.Add(name);
        var newFolderPath = string.Join('/', newFolders);

        await _runProfileFileManager.MoveApplicationsToFolderAsync(profilePath, folderPath, newFolderPath);
    }

    public async Task DeleteFolderAsync(string profilePath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var profile = await _profileStore.GetAsync(profilePath);
        var folderNames = folderPath.Split('/');

        // A missing folder is not an error here.
        if (!FolderExists(profile, folderNames))
        {
            return;
        }

        await _runProfileFileManager.DeleteFolderAsync(profilePath, folderPath);

        // Applications in the folder or any subfolder are removed from the profile, not moved;
        // EnsureEndsWith('/') keeps "ab" from matching folder "a" while "a/x" still does.
        var folderApplications = profile.Applications
            .Where(x =>
                !string.IsNullOrWhiteSpace(x.Value.Folder) &&
                (x.Value.Folder == folderPath || x.Value.Folder.StartsWith(folderPath.EnsureEndsWith('/'))))
            .Select(x => x.Value.Name)
            .ToList();
        foreach (var applicationName in folderApplications)
        {
            await _runProfileFileManager.RemoveApplicationAsync(profilePath, applicationName);
        }
    }

    public async Task MoveFolderAsync(string profilePath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var profile = await _profileStore.GetAsync(profilePath);
        var folderNames = folderPath.Split('/');

        if (!FolderExists(profile, folderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        // A null or empty target means the root; a top-level folder is already there, so nothing
        // happens.
        if (string.IsNullOrEmpty(toFolderPath))
        {
            if (folderNames.Length == 1)
            {
                return;
            }

            await _runProfileFileManager.MoveFolderAsync(profilePath, folderPath, toFolderPath);

            return;
        }

        var toFolderNames = string.IsNullOrEmpty(toFolderPath) ? [] : toFolderPath.Split('/');
        if (!FolderExists(profile, toFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        // Moving a folder into itself or its own descendant, such as "a" into "a/b", throws.
        if (toFolderPath == folderPath || toFolderPath.StartsWith(folderPath.EnsureEndsWith('/')))
        {
            throw new AbpStudioException("AbpStudio:ModuleNameRequiredForImportInfo");
        }

        // If the target is already the parent, for example "a/b" moved to "a", nothing is written.
        var parentFolderPath = folderNames.Length == 1 ? "" : string.Join('/', folderNames.Take(folderNames.Length - 1));
        if (parentFolderPath.Equals(toFolderPath))
        {
            return;
        }

        await _runProfileFileManager.MoveFolderAsync(profilePath, folderPath, toFolderPath);
    }

    public async Task MoveApplicationAsync(string profilePath, string applicationName, string? folderPath = null)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(applicationName, nameof(applicationName));

        var profile = await _profileStore.GetAsync(profilePath);

        // A blank target skips the existence check and stands for the root.
        if (!string.IsNullOrWhiteSpace(folderPath) && !FolderExists(profile, folderPath.Split('/')))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        if (!profile.Applications.ContainsKey(applicationName))
        {
            throw new AbpStudioException("AbpStudio:ApplicationNotFoundInTheProfile");
        }

        // The comparison ignores case, so an application in "A" is treated as already in "a"; null
        // matches null.
        if (string.Equals(profile.Applications[applicationName].Folder, folderPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await _runProfileFileManager.MoveApplicationToFolderAsync(profilePath, applicationName, folderPath);
    }

    /// <summary>
    /// Walks one level per name from the root, matching names case-sensitively; an empty sequence
    /// means the root and returns true.
    /// </summary>
    private bool FolderExists(RunProfileInfo profileInfo, IEnumerable<string> folderPath)
    {
        var currentFolderInfo = profileInfo.Folders;
        foreach (var subFolderName in folderPath)
        {
            if (!currentFolderInfo.Items.ContainsKey(subFolderName))
            {
                return false;
            }

            currentFolderInfo = currentFolderInfo.Items[subFolderName];
        }

        return true;
    }
}
