/*
 * Holds five Include flags, each paired with a Show flag, and every property is marked with
 * ReactiveUI.Fody's Reactive attribute. Each pair shares its suffix, such as IncludeGDPR with
 * ShowIncludeGDPR.
 */
using ReactiveUI.Fody.Helpers;

namespace Volo.Abp.Studio.Modules;

public class UpgradeToProOptions
{
    [Reactive]
    public bool IncludeAuditLoggingUI { get; set; }
    
    [Reactive]
    public bool ShowIncludeAuditLoggingUI { get; set; }
    
    [Reactive]
    public bool IncludeGDPR { get; set; }
    
    [Reactive]
    public bool ShowIncludeGDPR { get; set; }
    
    [Reactive]
    public bool IncludeLanguageManagement { get; set; }
    
    [Reactive]
    public bool ShowIncludeLanguageManagement { get; set; }
    
    [Reactive]
    public bool IncludeOpenIdddictUI { get; set; }
    
    [Reactive]
    public bool ShowIncludeOpenIdddictUI { get; set; }
    
    [Reactive]
    public bool IncludeTextTemplateManagement { get; set; }
    
    [Reactive]
    public bool ShowIncludeTextTemplateManagement { get; set; }
}
