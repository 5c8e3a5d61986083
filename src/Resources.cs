namespace Chromedriver_VelbeBex.My.Resources
{
    /// <summary>
    /// Strongly typed access to Resources.resx, embedded as Chromedriver_VelbeBex.Resources like the
    /// Visual Basic project's My Project\Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan =
            new global::System.Resources.ResourceManager(
                "Chromedriver_VelbeBex.Resources",
                typeof(Resources).Assembly);

        internal static global::System.Drawing.Bitmap chrome_powershell_square_removebg_preview
        {
            get
            {
                return
                    ((global::System.Drawing.Bitmap)(
                        resourceMan.GetObject(
                            "chrome_powershell_square_removebg_preview")));
            }
        }
    }
}
