namespace Seldadex.Outlook.AddIn.Interfaces
{
    /// <summary>
    /// A part of the UI that shows the service's branding; the model calls it after storing new branding.
    /// </summary>
    public interface IBrandable
    {
        void ApplyBranding();
    }
}
