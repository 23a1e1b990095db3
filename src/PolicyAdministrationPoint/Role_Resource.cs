/*
 * Carries one resource, named by its root and extension, with the roles that hold permissions on
 * it, as a data contract so all three members travel to the service's clients.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary a resource, by root and extension, with the roles that hold permissions on it.
    /// </summary>
    [DataContract]
    public class Role_Resource
    {
        private String _Root;
        private String _Extension;
        /// <summary>
        /// Starts empty, so a newly constructed instance can take roles at once; deserialization
        /// skips field initializers, so RoleList is null when an incoming message leaves it out.
        /// </summary>
        private List<Role> _RoleList = new List<Role>();

        [DataMember]
        public String Root
        {
            get { return this._Root; }
            set { this._Root = value; }
        }

        [DataMember]
        public String Extension
        {
            get { return this._Extension; }
            set { this._Extension = value; }
        }

        [DataMember]
        public List<Role> RoleList
        {
            get { return this._RoleList; }
            set { this._RoleList = value; }
        }

        /// <summary>
        /// Initialing Role_Resource
        /// </summary>
        public Role_Resource(string root, string extension)
        {
            this._Root = root;
            this._Extension = extension;
        }
    }
}
