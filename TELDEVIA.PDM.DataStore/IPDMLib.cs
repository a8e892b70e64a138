namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Operation that is being performed and is of interest for certain server calls
    /// </summary>
    public enum Operation
    {
        ToPDM = 0,
        ToCAD = 1
    }

    /// <summary>
    /// AuthentificationMode used for connecting to PDM server
    /// </summary>
    public enum AuthentificationMode
    {
        /// <summary>
        /// Undefined is zero, so a default-initialized value reads as Undefined.
        /// </summary>
        Undefined = 0,
        UsernameAndPassword = 1,
        WindowsAuthentification = 2
    }

}
