namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// The declared order fixes the underlying values, from Info = 0 to Error = 3.
    /// </summary>
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
