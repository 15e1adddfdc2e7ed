namespace LordaTec_SiePdv_Online_Orders_PublicVariables
{
    /// <summary>
    /// Values shared by the whole service, read once from settings. DebugMode turns on the full
    /// request and response logging of the order controller.
    /// </summary>
    public class PublicVariables
    {
        public bool DebugMode { get; set; }
    }
}
