namespace RevitElementHub.Updates
{
    /// <summary>What the update service is doing, or what its last check came to.</summary>
    internal enum UpdateState
    {
        Idle,
        Checking,
        Downloading,
        /// <summary>A verified release waits for the next Revit start.</summary>
        Staged,
        UpToDate,
        Error,
        /// <summary>"Update automatically" is off.</summary>
        Disabled,
    }
}
