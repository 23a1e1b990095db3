using System;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary a member of a role: a user or group account identified by its SID.
    /// </summary>
    [DataContract]
    public class User
    {
        private String _Id;
        private Int32 _Type;
        private String _Name;
        private Boolean _IsGroup;

        /// <summary>
        /// The SID in its string form.
        /// </summary>
        [DataMember]
        public String Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

        [DataMember]
        public Int32 Type
        {
            get { return this._Type; }
            set { this._Type = value; }
        }

        [DataMember]
        public String Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }

        [DataMember]
        public Boolean IsGroup
        {
            get { return this._IsGroup; }
            set { this._IsGroup = value; }
        }

        public SecurityIdentifier PkSid
        {
            get { return new SecurityIdentifier(this._Id); }
        }

        /// <summary>
        /// Throws when pkSid is not a SID, so GetRoleUsers skips such a row.
        /// </summary>
        public User(string pkSid, int type, string name, bool isGroup)
        {
            this._Id = new SecurityIdentifier(pkSid).Value;
            this._Type = type;
            this._Name = name;
            this._IsGroup = isGroup;
        }
    }
}
