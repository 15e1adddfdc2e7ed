/*
 * Carries the inputs for a solution upgrade. The root folder, the optional module path and the
 * template type are fixed at construction. The install flags have public setters and can be
 * changed afterwards.
 */
using JetBrains.Annotations;

namespace Volo.Abp.Studio.Modifying.Upgrading;

public class SolutionUpgradeContext
{
    public string RootFolder { get; private set; }

    public string ModulePath { get; private set; }

    public string TemplateType { get; }

    public bool InstallAuditLoggingUi { get; set; }

    public bool InstallGdpr { get; set; }

    public bool InstallLanguageManagement { get; set; }

    public bool InstallOpenIddictPro { get; set; }

    public bool InstallTextTemplateManagement { get; set; }

    public SolutionUpgradeContext(
        [NotNull] string rootFolder,
        [CanBeNull] string modulePath,
        [NotNull] string templateType)
    {
        RootFolder = rootFolder;
        // The annotation lets ModulePath be null. RootFolder and TemplateType are marked not null,
        // but nothing here checks them.
        ModulePath = modulePath;
        TemplateType = templateType;
    }
}
