/*
 * Switches telling MvcPageOverrider to also copy scripts, stylesheets or the page model class.
 */
namespace Volo.Abp.Studio.Packages.Overriding
{
    public class MvcPageOverrideOptions
    {
        public bool IncludeJavascript { get; set; }
        public bool IncludeCss { get; set; }
        public bool OverridePageModel { get; set; }
    }
}
