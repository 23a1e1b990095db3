/*
 * Holds one user or group entry (ID, name, domain, full name and a group flag) as a plain data
 * object that both XML and data contract serializers can read and write. Each property reads and
 * writes its backing field directly, with no checks. The four-argument constructor passes an empty
 * domain on to the five-argument one, which sets every field.
 */
using System;
using System.Xml.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary group and its properties.
    /// </summary>
    [XmlRoot("UserGroup")]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class UserGroup
    {
        private String _ID;
        private String _Name;
        private String _Domain;
        private Boolean _isGroup;
        /// <summary>
        /// Starts as an empty string, but both constructors overwrite it with the fullName
        /// argument, even when that is null.
        /// </summary>
        private string _fullName = string.Empty;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public String FullName
        {
            get { return this._fullName; }
            set { this._fullName = value; }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Boolean IsGroup
        {
            get { return this._isGroup; }
            set { this._isGroup = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public String ID
        {
            get { return this._ID; }
            set { this._ID = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public String Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public String Domain
        {
            get { return this._Domain; }
            set { this._Domain = value; }
        }

        /// <summary>
        /// Initialing UserGroup
        /// </summary>
        public UserGroup(string ID, string Name, bool isGroup, string fullName)
            : this(ID, Name, isGroup, fullName, String.Empty)
        {
        }

        /// <summary>
        /// Copies each argument into its field unchanged, so null or empty values are stored as
        /// given.
        /// </summary>
        public UserGroup(string ID, string Name, bool isGroup, string fullName, string domain)
        {
            this._ID = ID;
            this._Name = Name;
            this._isGroup = isGroup;
            this._fullName = fullName;
            this._Domain = domain;

        }
    }
}
