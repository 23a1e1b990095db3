using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary Role and its properties, with the ids of the operations and tasks it is granted.
    /// </summary>
    [DataContract]
    public class Role : DefinitionBase
    {
        private List<String> _Permissions = new List<String>();

        /// <summary>
        /// Permission ids, filled by GetPolicy and GetBulkPolicies.
        /// </summary>
        [DataMember]
        public List<String> Permissions
        {
            get { return this._Permissions; }
            set { this._Permissions = value; }
        }

        /// <summary>
        /// Initialing Role
        /// </summary>
        public Role()
        {
        }

        /// <summary>
        /// Initialing Role
        /// </summary>
        public Role(string id, string name, string description) : base(id, name, description)
        {
        }
    }
}
