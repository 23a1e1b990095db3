using System;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary a role that stands for one user or group account, with that account's SID and name.
    /// </summary>
    [DataContract]
    public class MappedRole : Role
    {
        private String _UserId;
        private String _UserName;
        private Boolean _IsGroup;

        [DataMember]
        public String UserId
        {
            get { return this._UserId; }
            set { this._UserId = value; }
        }

        [DataMember]
        public String UserName
        {
            get { return this._UserName; }
            set { this._UserName = value; }
        }

        [DataMember]
        public Boolean IsGroup
        {
            get { return this._IsGroup; }
            set { this._IsGroup = value; }
        }

        /// <summary>
        /// Initialing MappedRole
        /// </summary>
        public MappedRole(string id, string name, string description, string userId, string userName, bool isGroup)
            : base(id, name, description)
        {
            this._UserId = userId;
            this._UserName = userName;
            this._IsGroup = isGroup;
        }
    }
}
