namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// This enum defines the entities that are avilable to generate web case services
    /// </summary>
    public enum WebCaseGenerationType
    {
        /// <summary>
        /// No explicit values, so Native is 0 and the default of an unset field; reordering changes
        /// stored numbers.
        /// </summary>
        Native ,
        ETorritix,
    }

    /// <summary>
    /// This enumeration indicates the possible maintenance mode actions that can be performed
    /// </summary>
    public enum MaintenanceModeAction
    {
        /// <summary>
        /// DoNothing is 0, the default for an unset action.
        /// </summary>
        DoNothing,
        EnterMaintenanceMode,
        ExitMaintenanceMode,
        ExitThenEnterMaintenanceMode
    }
}
