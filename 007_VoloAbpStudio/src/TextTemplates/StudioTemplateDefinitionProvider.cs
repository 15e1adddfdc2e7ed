/*
 * Registers named text templates with the ABP text templating system, each bound to a .tpl file in
 * the virtual file system and marked as inline localized, so one file serves every culture instead
 * of one file per culture. Rendering code finds a template by its name string, so each name given
 * here is the key callers must use exactly. The Kubernetes proxy and intercept groups each hold
 * chart, config and PowerShell script templates, and the four script templates render inside the
 * shared layout defined first. The remaining definitions cover override scaffolds, an analyze
 * project, and solution and gitignore files.
 */
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.TextTemplates;

public class StudioTemplateDefinitionProvider : TemplateDefinitionProvider
{
    public override void Define(ITemplateDefinitionContext context)
    {
        // Marked as a layout so that other definitions can name it as their wrapper; the four
        // script definitions below refer to it by this exact string, so renaming it means changing
        // them too.
        context.Add(new TemplateDefinition("Kubernetes.Layout", isLayout: true)
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/KubernetesLayout.tpl", isInlineLocalized: true));
        
        // Proxy chart templates carry no layout, so each renders its file content alone; the
        // virtual path must match where the embedded .tpl file is placed, or the content cannot be
        // found when it is rendered.
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.ProxyConfigmapIni.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Charts/proxy-configmap-ini.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.ProxyService.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Charts/proxy-service.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.Proxy.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Charts/proxy.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.Chart.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Charts/Chart.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.Values.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Charts/values.yaml.tpl", isInlineLocalized: true));
        
        // The lookup name does not follow the file path here: the name sits under Charts, while
        // the content is read from the Proxy/Frpc folder, and only the name matters to callers.
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Charts.Frpc.frpc.ini.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/Frpc/frpc.ini.tpl", isInlineLocalized: true));

        // Rendered output is placed inside the Kubernetes.Layout template, so the script text is
        // wrapped by whatever that layout adds around its body.
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Install.ps1", 
                layout: "Kubernetes.Layout")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/install.ps1.tpl", isInlineLocalized: true));
        
        // Callers must ask for this name exactly as spelled here, since template lookup compares
        // the whole string.
        context.Add(new TemplateDefinition("Kubernetes.Proxy.Unnstall.ps1", 
                layout: "Kubernetes.Layout")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Proxy/uninstall.ps1.tpl", isInlineLocalized: true));

        // The intercept group repeats the proxy group's structure, with its own names and its own
        // files under the Intercept folder.
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.InterceptionFrpsIni.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Charts/interception-frps-ini.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.InterceptionService.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Charts/interception-service.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.Interception.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Charts/interception.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.Chart.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Charts/Chart.yaml.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.Values.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Charts/values.yaml.tpl", isInlineLocalized: true));
        
        // As with the proxy entry, the Charts-based name and the Intercept/Frpc file path differ,
        // and lookup uses the name.
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Charts.Frpc.frpc.ini.yaml")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/Frpc/frpc.ini.tpl", isInlineLocalized: true));

        // Wrapped by the same Kubernetes.Layout as the proxy scripts, so a change to that layout
        // affects all four scripts.
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Install.ps1", 
                layout: "Kubernetes.Layout")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/install.ps1.tpl", isInlineLocalized: true));
        
        context.Add(new TemplateDefinition("Kubernetes.Intercept.Unnstall.ps1", 
                layout: "Kubernetes.Layout")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Kubernetes/Intercept/uninstall.ps1.tpl", isInlineLocalized: true));

        // Override scaffolds for MVC pages and Blazor components; they read from the Overriding
        // folder and use no layout.
        context.Add(new TemplateDefinition("MvcPageModal.csproj")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Overriding/MvcPageModal.tpl", isInlineLocalized: true));

        context.Add(new TemplateDefinition("BlazorComponent.csproj")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Overriding/BlazorComponent.tpl", isInlineLocalized: true));

        // The three Analyze templates supply a project file, program code and appsettings, each
        // from its own file under the Analyze folder.
        context.Add(new TemplateDefinition("Analyze.Analyze.csproj")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Analyze/Analyze.csproj.tpl", isInlineLocalized: true));

        context.Add(new TemplateDefinition("Analyze.Analyze.Program")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Analyze/Analyze.Program.tpl", isInlineLocalized: true));

        context.Add(new TemplateDefinition("Analyze.Analyze.Appsettings")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Analyze/Analyze.Appsettings.tpl", isInlineLocalized: true));

        // The solution and gitignore templates read from separate Dotnet subfolders; as with the
        // rest, callers must use these names exactly.
        context.Add(new TemplateDefinition("Dotnet.Solution.Empty.sln")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Dotnet/Solution/Empty.tpl", isInlineLocalized: true));

        context.Add(new TemplateDefinition("Dotnet.GitIgnore.EmptyModule.sln")
            .WithVirtualFilePath("/Volo/Abp/Studio/TextTemplates/Dotnet/GitIgnore/EmptyModule.tpl", isInlineLocalized: true));
    }
}
