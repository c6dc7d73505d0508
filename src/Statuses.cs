namespace ESPU
{
    /// <summary>
    /// The steps of preparing a drive, shown on the pages through Model.Status.
    /// </summary>
    public enum Statuses
    {
        NotReady,
        Ready,
        Mounting,
        Format,
        Copy,
        CopyComplete,
        AllDone
    }
}
