namespace RalvoZo.Data {
    /// <summary>
    /// Application settings as read by Storage from application.properties.
    /// </summary>
    public class Settings {
        public string appPath;
        public string database;
        public string tariff;
        public double vatRatio;
        public string locale;
        public string cguid;
        public string company;
        public string taxCode;
        public string address;
        public string email;
        public string phone;
        public string fax;
    }
}
