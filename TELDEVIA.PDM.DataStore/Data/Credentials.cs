namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// What a login needs
    /// </summary>
    public class Credentials
    {
        /// <summary>
        /// Plain values as entered; nothing here checks them.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        public string Server { get; set; }
    }
}
